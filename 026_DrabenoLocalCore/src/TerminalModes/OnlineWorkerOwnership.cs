using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Online;

namespace Drabeno.LocalCore.TerminalModes;

/// Online sipariş işçilerinin bu kasada çalışıp çalışmayacağına karar verir;
/// terminal modunu değiştirmez. Şubede etkin bir Online PC varsa işçiler
/// yalnız onda çalışır; yoksa (PostgreSQL'de) şube başına paylaşılan önderlik
/// hangi kasanın devralacağını belirler.
public sealed class OnlineWorkerOwnership
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    private readonly IDbConnectionFactory _factory;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<OnlineWorkerOwnership> _log;
    // null = PostgreSQL değil ya da bağlantı izleyicisi yok — Online PC yoksa
    // bu kasa işçileri çalıştırır.
    private readonly Func<string, SharedWorkerLeadership>? _leaseFactory;
    private SharedWorkerLeadership? _lease;
    private readonly object _gate = new();
    private (bool Owner, DateTimeOffset At)? _cached;

    internal const string LeaseNamePrefix = "online-workers:";

    /// Önderlik önceliği: ağ geçidi açık olan ve veritabanı yerel olan kasa öne geçer.
    internal static int LeasePriority(bool gatewayEnabledHere, bool databaseIsLocal)
        => (gatewayEnabledHere ? 2 : 0) + (databaseIsLocal ? 1 : 0);

    public OnlineWorkerOwnership(
        IDbConnectionFactory factory,
        IConfiguration config,
        TimeProvider clock,
        ILogger<OnlineWorkerOwnership> log,
        SqlDialect? dialect = null,
        DatabaseLinkMonitor? link = null,
        OnlineGatewayOptions? gateway = null)
    {
        _factory = factory;
        _config = config;
        _clock = clock;
        _log = log;
        // Shared leadership exists only on PostgreSQL with a link monitor. In every other case, a
        // branch without an Online PC runs the workers on each terminal.
        if (dialect is not null && link is not null && ReferenceEquals(dialect, SqlDialect.Postgres))
        {
            // A null endpoint counts as a local database.
            var local = link.Endpoint is not { IsRemote: true };
            var tableFactory = factory;
            _leaseFactory = branchId => new SharedWorkerLeadership(
                tableFactory, dialect, config["Terminal:Id"], local, clock, log,
                LeaseNamePrefix + branchId, LeasePriority(gateway?.Enabled == true, local),
                "Online sipariş işçileri (şubede Online PC tanımlı değil)");
        }
    }

    public async Task<bool> IsOwnerAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            // Results are reused for 30 seconds. The lock guards only the cache, so concurrent
            // callers after expiry may each resolve.
            if (_cached is { } c && now - c.At < CacheTtl) return c.Owner;
        }
        bool owner;
        try { owner = await ResolveAsync(ct); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Sahiplik okunamazsa güvenli taraf işçileri çalıştırmaktır.
            _log.LogWarning(exception, "Online PC sahipliği okunamadı; bu kasa online işçileri çalıştırmaya devam ediyor.");
            // A failed read is not cached, so the next call tries again.
            return true;
        }
        lock (_gate)
        {
            // Logs only when ownership flips, not on the first resolution.
            if (_cached is { } prev && prev.Owner != owner)
                _log.LogInformation(owner
                    ? "Online sipariş işçileri bu kasada BAŞLADI (Online PC bu kasa ya da şubede Online PC yokken sıra bu kasada)."
                    : "Online sipariş işçileri bu kasada DURDU — siparişleri Online PC ya da (tanımlı değilse) ana kasa işler.");
            _cached = (owner, now);
        }
        return owner;
    }

    private async Task<bool> ResolveAsync(CancellationToken ct)
    {
        var terminalId = _config["Terminal:Id"];
        // Terminal kimliği yoksa bu kasa işçileri çalıştırır.
        if (string.IsNullOrWhiteSpace(terminalId)) return true;

        // Aynı şubede etkin bir Online PC varsa işçiler yalnız onda çalışır.
        using var conn = _factory.Create();
        conn.Open();
        var online = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT o.id FROM terminals o\r\n" +
            "  JOIN terminals me ON me.branch_id = o.branch_id AND me.tenant_id = o.tenant_id\r\n" +
            " WHERE me.id=@TerminalId AND o.terminal_kind=@Online AND o.is_active=1 AND o.deleted_at IS NULL",
            new { TerminalId = terminalId, Online = "ONLINE" }, cancellationToken: ct))).ToList();
        // When Online PCs exist, every active one in the branch is an owner, and no other terminal
        // is.
        if (online.Count > 0) return online.Contains(terminalId, StringComparer.Ordinal);

        // Şubede Online PC yok: şube başına paylaşılan önderlik karar verir.
        if (_leaseFactory is null) return true;
        // The branch is read once, and the lease is then kept for the life of this instance.
        if (_lease is null)
        {
            var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT branch_id FROM terminals WHERE id=@TerminalId",
                new { TerminalId = terminalId }, cancellationToken: ct));
            // A terminal with no branch row runs the workers itself.
            if (string.IsNullOrEmpty(branchId)) return true;
            _lease = _leaseFactory(branchId);
        }
        return await _lease.IsLeaderAsync(ct);
    }
}
