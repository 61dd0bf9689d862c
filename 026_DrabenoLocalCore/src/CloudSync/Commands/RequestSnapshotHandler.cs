/*
 * Handles a snapshot request command: it records chosen snapshot sections as requested and, when
 * resend is on, requeues outbox events of matching types. Section names from the payload are
 * matched case-insensitively against BootstrapEnqueuer.SnapshotSectionNames. An empty list selects
 * every section, and any unknown name fails the whole command without retry. After the request and
 * the optional requeue, the handler reads section status and reports only the chosen sections,
 * together with the requeue counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.CloudSync;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed class RequestSnapshotHandler : ICommandHandler
{
	public const string UnknownSection = "UNKNOWN_SECTION";

	private readonly BootstrapEnqueuer _enqueuer;

	private readonly OutboxSyncRepository _outbox;

	private readonly SyncReconcileRepository _reconcile;

	private readonly ILogger<RequestSnapshotHandler> _log;

	/// <summary>
	/// Comes from the constructor, which defaults to "RequestSnapshot", so the same handler class
	/// can answer to another command type name.
	/// </summary>
	public string CommandType { get; }

	public bool RequiresExpectedVersion => false;

	public bool RequiresSerializableTransaction => false;

	public RequestSnapshotHandler(BootstrapEnqueuer enqueuer, OutboxSyncRepository outbox, SyncReconcileRepository reconcile, ILogger<RequestSnapshotHandler> log, string commandType = "RequestSnapshot")
	{
		_enqueuer = enqueuer;
		_outbox = outbox;
		_reconcile = reconcile;
		_log = log;
		CommandType = commandType;
	}

	public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
	{
		IReadOnlyList<string> requested = CommandPayload.StrList(ctx.Payload, "sections", null);
		// Each requested name is trimmed and replaced by its listed spelling, or by null when
		// nothing matches case-insensitively, so the check below can spot unknowns.
		string[] resolved = ((requested.Count == 0) ? BootstrapEnqueuer.SnapshotSectionNames.ToArray() : (from r in requested
			select BootstrapEnqueuer.SnapshotSectionNames.FirstOrDefault((string s) => string.Equals(s, r.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray());
		if (resolved.Any((string s) => s == null))
		{
			// Recomputes the unmatched raw names so the error can list them next to every valid
			// section.
			IEnumerable<string> unknown = requested.Where((string r) => !BootstrapEnqueuer.SnapshotSectionNames.Any((string s) => string.Equals(s, r.Trim(), StringComparison.OrdinalIgnoreCase)));
			return CommandOutcome.Failed("UNKNOWN_SECTION", "Bilinmeyen snapshot bölümü: " + string.Join(", ", unknown) + ". Geçerli bölümler: " + string.Join(", ", BootstrapEnqueuer.SnapshotSectionNames) + ".", retryable: false);
		}
		// Duplicates are dropped after canonical spelling is applied, so "x" and " X " count once.
		List<string> distinct = (from s in resolved
			select s).Distinct(StringComparer.Ordinal).ToList();
		// Resend defaults to true whenever CommandPayload.Bool yields null.
		bool resend = CommandPayload.Bool(ctx.Payload, "resend") ?? true;
		// The sections are recorded as requested before, and independently of, any requeue below.
		await _enqueuer.RequestSnapshotSectionsAsync(distinct, ctx.Command.CommandId, ctx.Now, ct).ConfigureAwait(continueOnCapturedContext: false);
		long requeued = 0L;
		long alreadyQueued = 0L;
		long skippedDead = 0L;
		if (resend)
		{
			long max = await _reconcile.MaxSeqAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			// A max of 0 means the sequence has nothing to requeue, so the counters stay 0.
			// Only event types mapped to the chosen sections (section → bootstrap tables → entity
			// types → event types) are requeued across the full range 0..max. Sections without a
			// mapping add none; with none at all nothing is requeued.
			List<string> eventTypes = distinct
				.SelectMany((string s) => BootstrapEnqueuer.SnapshotSectionTables.TryGetValue(s, out var t) ? t : Array.Empty<string>())
				.SelectMany((string t) => BootstrapEnqueuer.SnapshotSectionMap.TryGetValue(t, out var e) ? e : Array.Empty<string>())
				.SelectMany((string e) => BootstrapEnqueuer.SnapshotEventTypes.TryGetValue(e, out var et) ? et : Array.Empty<string>())
				.Distinct(StringComparer.Ordinal).ToList();
			if (max > 0 && eventTypes.Count > 0)
			{
				ResendRangeResult r = await _outbox.RequeueRangeAsync(new SeqRange[1]
				{
					new SeqRange(0L, max)
				}, eventTypes, ct).ConfigureAwait(continueOnCapturedContext: false);
				requeued = r.Requeued;
				alreadyQueued = r.AlreadyQueued;
				skippedDead = r.SkippedDead;
			}
		}
		// Status is read after both steps and filtered to the chosen sections; a chosen section
		// absent from this list is simply missing from the result.
		IReadOnlyList<SnapshotSectionStatus> after = await _enqueuer.GetSnapshotStatusAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		_log.LogInformation("RequestSnapshot {Id}: {Count} bölüm talep edildi ({Sections}); yeniden kuyruklanan {Requeued}, zaten kuyrukta {Queued}, atlanan dead {Dead}. Enqueue'yu BootstrapService chunk chunk yapar.", ctx.Command.CommandId, distinct.Count, string.Join(",", distinct), requeued, alreadyQueued, skippedDead);
		List<SnapshotSectionStatus> chosen = (from s in after
			where distinct.Contains<string>(s.Section, StringComparer.Ordinal)
			select s).ToList();
		// Several values appear under two keys each: totalEvents and rowCount both hold
		// EventCount, requestedAt and startedAt both hold RequestedAt, cutoverAt and completedAt
		// both hold CompletedAt.
		Dictionary<string, object> sectionStatus = new Dictionary<string, object>(StringComparer.Ordinal);
		foreach (SnapshotSectionStatus s2 in chosen)
		{
			sectionStatus[s2.Section] = new
			{
				state = s2.State,
				totalEvents = s2.EventCount,
				rowCount = s2.EventCount,
				requestedAt = s2.RequestedAt,
				startedAt = s2.RequestedAt,
				cutoverAt = s2.CompletedAt,
				completedAt = s2.CompletedAt
			};
		}
		// The three counters stay 0 when resend is false, max is 0, or no event type mapped.
		return CommandOutcome.Applied(new
		{
			sectionStatus = sectionStatus,
			sections = chosen.Select((SnapshotSectionStatus s) => new
			{
				s.Section,
				s.State,
				s.EventCount,
				s.RequestedAt,
				s.CompletedAt
			}).ToList(),
			resend = resend,
			requeued = requeued,
			alreadyQueued = alreadyQueued,
			skippedDead = skippedDead
		});
	}
}
