/*
 * Applies a patron user's password hash that was changed in the cloud account to the matching
 * local user. It checks that the email and the Argon2-encoded hash are valid. It then looks the
 * user up by tenant and normalized email inside the command's transaction. The write is skipped
 * when the user is missing, when the hash is identical, or when the local change is newer.
 * Otherwise it writes the hash, clears must_change_password and records the change time. It also
 * emits a patron user event in the same transaction. Every skip is reported as an Applied outcome
 * with applied=false and a reason, so none of them is retried.
 */
using System.Data;
using System.Linq;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Patron;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <c>PatronUserPasswordChanged</c> — patron kullanıcısının parolası buluttaki
/// hesapta değişince buluttan gelen komut. Parola hash'i aynıysa ya da kasadaki
/// parola buluttakinden sonra değişmişse atlanır; bu kasada kullanıcı yoksa
/// başarısızlık değil, atlanır.
/// </summary>
public sealed class PatronUserPasswordChangedHandler : ICommandHandler
{
    public const string Type = "PatronUserPasswordChanged";

    /// <summary>
    /// Used to render the timestamp column as text and is also passed to the event emitter.
    /// </summary>
    private readonly SqlDialect _dialect;
    private readonly ILogger<PatronUserPasswordChangedHandler> _log;

    public PatronUserPasswordChangedHandler(SqlDialect dialect, ILogger<PatronUserPasswordChangedHandler> log)
    {
        _dialect = dialect;
        _log = log;
    }

    public string CommandType => Type;

    /// <summary>
    /// No row-version check is made, because conflicts are settled by comparing change timestamps
    /// instead.
    /// </summary>
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // The email is trimmed and lowercased before it is compared with email_normalized. The
        // only format check is the presence of '@'.
        string? email = CommandPayload.Str(ctx.Payload, "email")?.Trim().ToLowerInvariant();
        var hash = CommandPayload.Str(ctx.Payload, "passwordHash")?.Trim();
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "email eksik ya da geçersiz.", retryable: false);
        // The check is an ordinal prefix test. "$argon2id$..." passes, while a hash such as
        // "$2b$..." is rejected as an invalid payload.
        if (string.IsNullOrEmpty(hash) || !hash.StartsWith("$argon2", StringComparison.Ordinal))
            return CommandOutcome.Failed("INVALID_PAYLOAD", "passwordHash Argon2 kodlu dize olmalı.", retryable: false);

        // A missing or unparsable timestamp gives null. That turns off the newer-wins check below,
        // and the update then stamps ctx.Now.
        DateTimeOffset? changedAt = ParseUtc(CommandPayload.Str(ctx.Payload, "changedAtUtc"));

        // PAAT is a placeholder that is replaced with the dialect's text rendering of
        // password_changed_at, so the value arrives as a string for ParseUtc.
        const string Q = """
SELECT id AS "Id", password_hash AS "PasswordHash", PAAT AS "PasswordChangedAt" FROM patron_users WHERE tenant_id=@TenantId AND email_normalized=@Email
""";
        // A nullable tuple is used so that a missing user comes back as null rather than a default
        // tuple.
        var row = await ctx.Connection.QuerySingleOrDefaultAsync<(string Id, string PasswordHash, string? PasswordChangedAt)?>(
            new CommandDefinition(Q.Replace("PAAT", _dialect.TimestampAsText("password_changed_at")),
            new { ctx.Scope.TenantId, Email = email },
            ctx.Tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (row is null)
        {
            _log.LogWarning("PatronUserPasswordChanged: bu kasada patron kullanıcısı yok (komut {CommandId}); atlandı.",
                ctx.Command.CommandId);
            return CommandOutcome.Applied(new { applied = false, reason = "PATRON_USER_NOT_FOUND" },
                aggregateVersion: null);
        }
        // An ordinal match of the hash means no write and no event is emitted.
        if (string.Equals(row.Value.PasswordHash, hash, StringComparison.Ordinal))
            return CommandOutcome.Applied(new { applied = false, reason = "UNCHANGED", userId = row.Value.Id },
                aggregateVersion: null);

        // Parola yerelde buluttaki değişiklikten sonra değişmişse onu ezme:
        // her iki zaman da mevcutsa yeni olan kazanır.
        if (changedAt is not null && ParseUtc(row.Value.PasswordChangedAt) is { } localChangedAt && localChangedAt > changedAt)
        {
            _log.LogInformation(
                "PatronUserPasswordChanged: kasadaki parola buluttakinden sonra değişmiş (komut {CommandId}); atlandı.",
                ctx.Command.CommandId);
            // For example, a cloud time of 10:00Z and a local time of 10:05Z lead to a skip here.
            // Equal times fall through to the update.
            return CommandOutcome.Applied(
                new { applied = false, reason = "LOCAL_NEWER", userId = row.Value.Id }, aggregateVersion: null);
        }

        // When the payload has no timestamp, password_changed_at becomes ctx.Now, so this local
        // time is what later commands will be compared against.
        await ctx.Connection.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_users SET password_hash=@Hash, must_change_password=0, updated_at=@Now, password_changed_at=@ChangedAt WHERE id=@Id",
            new { Hash = hash, Now = ctx.Now, ChangedAt = changedAt ?? ctx.Now, row.Value.Id },
            ctx.Tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Olay buluttan gelen değişiklik olarak yayılır.
        await PatronUserEvents.EmitAsync(ctx.Connection, ctx.Tx, _dialect, row.Value.Id,
            previousEmail: null, ct);
        _log.LogInformation("PatronUserPasswordChanged: patron kullanıcısının şifresi buluttan güncellendi (komut {CommandId}).",
            ctx.Command.CommandId);
        // The user id is returned only with the identical-hash, local-newer and applied outcomes.
        // The not-found outcome carries no user id.
        return CommandOutcome.Applied(new { applied = true, userId = row.Value.Id }, aggregateVersion: null);
    }

    /// <summary>
    /// Null or unparsable text returns null. Text without an offset is taken as UTC, and text with
    /// an offset is converted; for example, 12:00+03:00 becomes 09:00Z.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? text)
        => DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var v) ? v.ToUniversalTime() : null;
}
