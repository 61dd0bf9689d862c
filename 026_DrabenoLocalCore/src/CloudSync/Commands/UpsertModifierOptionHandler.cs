/*
 * Handles UpsertModifierOption by reading a modifier option from the payload and passing it to
 * ModifierCommandCore.UpsertOptionAsync on the command's connection and transaction. The group id
 * must be a valid ULID. An option id, when given, must also be a valid ULID and must come with an
 * expected version. The core result is mapped to an outcome carrying id, group id, created flag
 * and row version.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Warehouses;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed class UpsertModifierOptionHandler : ICommandHandler
{
	private readonly SqlDialect _dialect;

	public UpsertModifierOptionHandler(SqlDialect dialect)
	{
		_dialect = dialect;
	}

	public string CommandType
	{
		get
		{
			return "UpsertModifierOption";
		}
	}

	/// <summary>
	/// Returns false because HandleAsync itself demands an expected version, and only when an
	/// option id is present.
	/// </summary>
	public bool RequiresExpectedVersion
	{
		get
		{
			return false;
		}
	}

	public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
	{
		JsonElement payload = ctx.Payload;
		string groupId = CommandPayload.Str(payload, "groupId")?.Trim();
		if (!Ulid.IsValid(groupId))
		{
			return CommandOutcome.Failed("INVALID_PAYLOAD", "Grup kimliği geçerli bir ULID olmalı.", retryable: false);
		}
		// An option id from the aggregate takes precedence over the payload's optionId field.
		string optionId = (ctx.AggregateId("optionId") ?? CommandPayload.Str(payload, "optionId")?.Trim());
		// An option id equal to the group id is discarded and handled as if none were given.
		if (optionId == groupId)
		{
			optionId = null;
		}
		if (optionId is not null && optionId.Length > 0 && !Drabeno.LocalCore.Domain.Ulid.IsValid(optionId))
		{
			return CommandOutcome.Failed("INVALID_PAYLOAD", "Opsiyon kimliği geçerli bir ULID olmalı.", retryable: false);
		}
		if (optionId is not null && optionId.Length > 0 && !ctx.ExpectedVersion.HasValue)
		{
			return CommandOutcome.Failed("MISSING_EXPECTED_VERSION", "expectedVersion zorunlu (05 §5 #4).", retryable: false);
		}
		List<ModifierRecipeEffectInput> list = null;
		// When recipeEffects is absent the core receives null; when it is present but holds no
		// objects, the core receives an empty list.
		if (CommandPayload.TryProp(payload, "recipeEffects", out var _))
		{
			list = new List<ModifierRecipeEffectInput>();
			foreach (JsonElement item in CommandPayload.Objects(payload, "recipeEffects"))
			{
				// A missing quantity becomes 0; component id and unit are trimmed when present.
				list.Add(new ModifierRecipeEffectInput(CommandPayload.Str(item, "componentProductId")?.Trim(), CommandPayload.Long(item, "quantity") ?? 0, CommandPayload.Str(item, "unit")?.Trim()));
			}
		}
		// priceDeltaMinor is preferred, and priceDelta is read only when it yields null.
		ModifierOptionUpsertInput input = new ModifierOptionUpsertInput(CommandPayload.Str(payload, "name"), CommandPayload.Long(payload, "priceDeltaMinor") ?? CommandPayload.Long(payload, "priceDelta"), CommandPayload.Bool(payload, "isDefault"), CommandPayload.Int(payload, "sortOrder"), CommandPayload.Bool(payload, "isActive"), list);
		InventoryCoreResult<ModifierUpsertOutcome> result = await ModifierCommandCore.UpsertOptionAsync(ctx.Connection, ctx.Tx, _dialect, ctx.Scope, groupId, optionId, input, ctx.ExpectedVersion, ctx.Now, ct).ConfigureAwait(continueOnCapturedContext: false);
		return RecipeCommandMapping.Map(result, (ModifierUpsertOutcome v) => new
		{
			id = v.Id,
			groupId = v.GroupId,
			created = v.Created
		}, (ModifierUpsertOutcome v) => v.RowVersion);
	}
}
