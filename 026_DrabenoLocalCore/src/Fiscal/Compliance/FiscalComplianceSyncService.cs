/*
 * Pushes locally recorded fiscal compliance events and declarations to the central service one
 * terminal chain at a time, then refreshes the signed policy and the signed exemption snapshot.
 * RunPassAsync lets only one pass run at a time. For each chain, BuildBatchAsync reads a
 * contiguous run of rows, the client posts it, and ApplyReceiptAsync checks the signed receipt
 * before moving rows from Pending to Sent or Acked. Error responses instead change per-chain state
 * (resend point, size limits, block timer) or the global pause kept in FiscalComplianceSyncState.
 * Every outbound call first takes a slot from an in-memory per-minute budget that records, policy
 * and exemption fetches share.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Fiscal compliance merkez hattı. Sıra kritik — önce olaylar gönderilir, sonra politika, en son muafiyet
/// görüntüsü. Internet kesilirse her şey sessizce bekler ve toplu gönderilir; kasa asla bloke olmaz.
/// <para>Kayıtlar girilmiş body'leriyle gider; makbuz imza, kasa ve zincir başı doğrulanmadan hiçbir
/// olay <c>Acked</c> olmaz. Doğrulanamayan makbuzda kayıtlar <c>Sent</c> olarak kalır.
/// <c>Dead</c> yalnız merkez <c>RECORD_INVALID</c>/<c>DECLARATION_INVALID</c> (kalıcı olarak bozuk tek
/// kayıt) verirse kullanılır.</para>
/// </summary>
public sealed class FiscalComplianceSyncService
{
    /// <summary>
    /// Upper bound on events per post. The per-chain MaxEvents value is clamped into 1..200 when a
    /// batch is built and is halved on HTTP 413, so a chain can send fewer events than this but
    /// never more.
    /// </summary>
    public const int MaxEventsPerBatch = 200;
    /// <summary>
    /// Upper bound on declarations per post. The per-chain MaxDeclarations value is clamped into
    /// 1..20 and is also halved on HTTP 413.
    /// </summary>
    public const int MaxDeclarationsPerBatch = 20;
    /// <summary>
    /// Limit on the sum of Body string lengths, counted in characters rather than encoded bytes,
    /// for the events and declarations of one batch together. The first event and the first
    /// declaration are always taken, even if one alone exceeds this limit.
    /// </summary>
    internal const int MaxBatchChars = 400_000;
    /// <summary>
    /// At most ten posts per chain in one pass. A chain that is still full after the tenth round
    /// reports More, so the pass ends as MoreRemaining and the next pass carries on.
    /// </summary>
    internal const int MaxBatchesPerChain = 10;
    /// <summary>
    /// At most sixteen terminal chains are visited per pass, taken in ordinal order of terminal id.
    /// </summary>
    internal const int MaxChains = 16;
    /// <summary>
    /// Pause applied to all syncing after HTTP 401. It is also the exemption retry delay when the
    /// central service is unreachable.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(15);
    /// <summary>
    /// How long a blocked chain waits before its reason is cleared and its Dead rows are requeued.
    /// It is also the global pause applied after HTTP 403.
    /// </summary>
    internal static readonly TimeSpan BlockedRetry = TimeSpan.FromHours(6);
    /// <summary>
    /// Wait after a CHAIN_BUSY response. The chain is not blocked and no error is recorded.
    /// </summary>
    internal static readonly TimeSpan BusyRetry = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between two policy fetches for the same hint version and content hash.
    /// </summary>
    internal static readonly TimeSpan PolicyRetry = TimeSpan.FromHours(1);
    /// <summary>
    /// Exemption snapshot cadence: every six hours normally, and every thirty minutes while this
    /// tenant still has exemptions whose verification is Pending.
    /// </summary>
    internal static readonly TimeSpan ExemptionsInterval = TimeSpan.FromHours(6);
    internal static readonly TimeSpan ExemptionsPendingInterval = TimeSpan.FromMinutes(30);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly FiscalComplianceCentralClient _client;
    private readonly FiscalComplianceSignatureVerifier _verifier;
    private readonly FiscalCompliancePolicyStore _policyStore;
    private readonly FiscalCompliancePolicyProvider _policies;
    private readonly FiscalCompliancePolicyHintHolder _hint;
    private readonly FiscalComplianceEventWriter _events;
    /// <summary>
    /// Holds the global not-before time and the per-chain state. SyncChainAsync mutates this state,
    /// and the changes carry into later passes.
    /// </summary>
    private readonly FiscalComplianceSyncState _state;
    private readonly IDeviceCredentialStore _credentials;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalComplianceSyncService> _log;
    /// <summary>
    /// Timestamps of calls taken from the budget, oldest first. TryTakeRequestBudget trims this
    /// queue and appends to it.
    /// </summary>
    private readonly Queue<DateTimeOffset> _requests = new();
    /// <summary>
    /// Single slot, so passes never overlap and the mutable fields below change under one pass at a
    /// time. Only the exemption refresh flag is set from outside the gate, which is why that flag
    /// is volatile.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Policy version and content hash of the last fetch attempt, stored as "version:hash".
    /// Together with _lastPolicyAttemptAt it throttles repeated fetches for the same hint.
    /// </summary>
    private string? _lastPolicyAttemptKey;
    /// <summary>UTC — <see cref="DateTimeOffset.MinValue"/> henüz hiç denenmedi demek.</summary>
    private DateTimeOffset _lastPolicyAttemptAt = DateTimeOffset.MinValue;
    /// <summary>Bir sonraki muafiyet görüntüsü çekiminin zamanı. UTC. Başlangıçta hemen çekilir.</summary>
    private DateTimeOffset _nextExemptionsAt = DateTimeOffset.MinValue;
    /// <summary>
    /// <c>ExemptionRequested</c> gönderilince muafiyet görüntüsünün zamanlayıcıyı beklemeden çekilmesi
    /// için. Yalnız çekimi öne alır; bütçe yine geçerlidir.
    /// </summary>
    private volatile bool _exemptionsRefreshRequested;

    /// <summary>
    /// Yerel istek bütçesi — dakikada bu sayıyı geçmez. Sayaç bellekte; yeniden başlatmada sıfırlanması
    /// zararsız.
    /// </summary>
    internal const int MaxRequestsPerMinute = 25;

    /// <summary>Son doğrulanamayan makbuzun nedeni — aynı neden için tekrar log basmamak için.</summary>
    private string? _lastUnverifiedReason;

    public FiscalComplianceSyncService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalComplianceCentralClient client,
        FiscalComplianceSignatureVerifier verifier,
        FiscalCompliancePolicyStore policyStore,
        FiscalCompliancePolicyProvider policies,
        FiscalCompliancePolicyHintHolder hint,
        FiscalComplianceEventWriter events,
        FiscalComplianceSyncState state,
        IDeviceCredentialStore credentials,
        IConfiguration config,
        TimeProvider clock,
        ILogger<FiscalComplianceSyncService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _client = client;
        _verifier = verifier;
        _policyStore = policyStore;
        _policies = policies;
        _hint = hint;
        _events = events;
        _state = state;
        _credentials = credentials;
        _config = config;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Read from configuration each time it is evaluated, so it can change between passes. A
    /// missing key counts as enabled.
    /// </summary>
    public bool Enabled => _config.GetValue("FiscalCompliance:Sync:Enabled", true);

    /// <summary>Muafiyet görüntüsünün bir sonraki turda zamanlayıcı beklenmeden çekilmesini ister.</summary>
    public void RequestExemptionsRefresh() => _exemptionsRefreshRequested = true;

    /// <summary>Başlangıçta önbellekteki etkin politikayı yükle.</summary>
    public Task LoadCachedPolicyAsync(CancellationToken ct) => _policyStore.EnsureLoadedAsync(ct);

    /// <summary>Bir senkronizasyon turu. Sırası: önce olaylar (zincir/mühür), sonra politika, en son muafiyet.</summary>
    public async Task<ComplianceSyncPassResult> RunPassAsync(CancellationToken ct)
    {
        // If cancellation happens while waiting, the exception is thrown before the try block. As
        // a result, Release runs only after a successful wait.
        await _gate.WaitAsync(ct);
        try { return await RunPassCoreAsync(ct); }
        finally { _gate.Release(); }
    }

    private async Task<ComplianceSyncPassResult> RunPassCoreAsync(CancellationToken ct)
    {
        // Runs before the configuration check, so the cached policy is loaded even when sync is
        // disabled, unconfigured or paused.
        await _policyStore.EnsureLoadedAsync(ct);

        // Both the setting and the client's own configuration must allow sync. The result is
        // written to shared state before any early return.
        var configured = Enabled && _client.IsConfigured;
        _state.MarkConfigured(configured);
        if (!configured)
            return new ComplianceSyncPassResult(ComplianceSyncPassOutcome.NotConfigured, 0, 0);

        var now = _clock.GetUtcNow();
        // A global not-before time, such as the ones set by the global pause calls further down,
        // skips the whole pass, including policy and exemptions.
        if (now < _state.GlobalNotBefore)
            return new ComplianceSyncPassResult(ComplianceSyncPassOutcome.Paused, 0, 0);

        // Recorded only after both early exits, so disabled or paused passes do not count as
        // attempts.
        _state.RecordAttempt(now);

        // Null when the tenant or terminal id is missing from configuration, or when no matching
        // terminal row has a branch. Chain sync still runs, but policy events are not written and
        // exemptions are not fetched.
        var identity = await ResolveIdentityAsync(ct);
        var acked = 0;
        var declarationsAcked = 0;
        var more = false;
        var stopped = false;
        var skipOthers = false;

        // Önce olaylar; politika ve muafiyet ancak ardından.
        foreach (var terminalId in await ListChainsAsync(ct))
        {
            // Chains are processed one after another. The first result with Stop ends the loop.
            // SkipOthers additionally suppresses policy and exemption sync; it is set on
            // unreachable, timeout, cancelled, 401, 403 and 429 outcomes.
            var result = await SyncChainAsync(terminalId, ct);
            acked += result.EventsAcked;
            declarationsAcked += result.DeclarationsAcked;
            more |= result.More;
            if (result.Stop)
            {
                stopped = true;
                skipOthers = result.SkipOthers;
                break;
            }
        }

        if (!skipOthers)
        {
            await SyncPolicyAsync(identity, ct);
            await SyncExemptionsAsync(identity, ct);
        }
        // Reported as Paused when a chain stopped the loop, or when the global not-before moved
        // past the current time during the pass. Otherwise the outcome is MoreRemaining if any
        // chain left work behind.
        if (stopped || _clock.GetUtcNow() < _state.GlobalNotBefore)
            return new ComplianceSyncPassResult(ComplianceSyncPassOutcome.Paused, acked, declarationsAcked);
        // Bekleyen kayıt kaldıysa geri kalanı sonraki tur alır.
        return new ComplianceSyncPassResult(more ? ComplianceSyncPassOutcome.MoreRemaining : ComplianceSyncPassOutcome.Synced,
            acked, declarationsAcked);
    }

    /// <summary>Son bir dakikadaki çağrı sayısı bütçeye uymuyorsa çağrı YAPILMAZ.</summary>
    private bool TryTakeRequestBudget()
    {
        // Sliding one-minute window. Entries at least one minute old are dropped from the front,
        // and the call is allowed only if fewer than 25 remain. Example: with 25 timestamps, the
        // oldest 61 seconds old, that one is dropped, 24 remain, the call is allowed and now is
        // appended. A refused call records nothing.
        var now = _clock.GetUtcNow();
        while (_requests.Count > 0 && now - _requests.Peek() is var age && age >= TimeSpan.FromMinutes(1))
            _requests.Dequeue();
        if (_requests.Count >= MaxRequestsPerMinute)
            return false;
        _requests.Enqueue(now);
        return true;
    }

    /// <summary>Bekleyen kaydı olan ya da yeniden gönderim bekleyen zincirler.</summary>
    internal async Task<IReadOnlyList<string>> ListChainsAsync(CancellationToken ct)
    {
        // On any dialect other than SQLite, only this terminal's own configured chain is synced,
        // and no chain at all when Terminal:Id is blank. No database query is made in that case.
        var own = _config["Terminal:Id"]?.Trim();
        if (_dialect != SqlDialect.Sqlite)
            return string.IsNullOrEmpty(own) ? [] : [own];
        using var conn = _factory.Create();
        conn.Open();
        // Terminals that have Pending events or Pending declarations. UNION already removes
        // terminals that appear in both tables.
        var rows = await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT terminal_id FROM fiscal_compliance_events WHERE sync_status='Pending'
            UNION
            SELECT terminal_id FROM fiscal_compliance_declarations WHERE sync_status='Pending'
            """, cancellationToken: ct));
        var result = rows.ToList();
        // Chains that are resending from a seq are added even when they have no Pending rows,
        // because the rows being resent may already be Sent or Acked.
        foreach (var (terminal, chain) in _state.Chains)
            if (chain.ResendFrom.HasValue && !result.Contains(terminal, StringComparer.Ordinal))
                result.Add(terminal);
        // Blank ids are dropped and the list is sorted ordinally before taking sixteen. When more
        // than sixteen chains have work, the same sixteen are chosen each pass until they run dry.
        return result
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Take(MaxChains)
            .ToList();
    }

    private async Task<ChainResult> SyncChainAsync(string terminalId, CancellationToken ct)
    {
        // Per-chain state from the shared state object. Every change made here to the resend
        // point, limits, flags and timers persists into later passes.
        var chain = _state.Chain(terminalId);
        var now = _clock.GetUtcNow();
        // The chain is still waiting. A blocked chain reports no further work. A chain waiting
        // only after CHAIN_BUSY reports More, so the pass ends as MoreRemaining.
        if (now < chain.NotBefore)
            return new ChainResult(0, 0, More: chain.BlockedReason is null, Stop: false);
        // Engel süresi doldu: neden temizlenir ve yeniden denenir.
        if (chain.BlockedReason != null)
        {
            // Clearing ResendFrom makes the chain restart from its Pending rows. RequeueDeadAsync
            // then turns rows marked Dead by RECORD_INVALID or DECLARATION_INVALID back into
            // Pending, so the previously rejected rows are tried again.
            chain.BlockedReason = null;
            chain.ResendFrom = null;
            // Engelliyken Dead düşen kayıtlar yeniden kuyruğa alınır.
            await RequeueDeadAsync(terminalId, ct);
        }
        var acked = 0;
        var declarationsAcked = 0;
        // Each round builds, posts and settles one batch. The loop stops early when nothing is
        // left, when the chain blocks, when the budget runs out, or when a response ends the
        // chain.
        for (var round = 0; round < MaxBatchesPerChain; round++)
        {
            var batch = await BuildBatchAsync(terminalId, chain, ct);
            if (batch is null)
                return new ChainResult(acked, declarationsAcked, More: false, Stop: false);
            // A batch carrying BlockReason has an empty request and is never posted. It reports a
            // gap found locally while building a resend batch.
            if (batch.BlockReason is not null)
            {
                Block(terminalId, chain, batch.BlockReason);
                return new ChainResult(acked, declarationsAcked, More: false, Stop: false);
            }

            // Bütçe yoksa çağrı yapılmaz; kalan kayıtlar sonraki tura.
            if (!TryTakeRequestBudget())
                return new ChainResult(acked, declarationsAcked, More: true, Stop: false);
            // The budget slot is taken before the post, so every round, including one that ends in
            // an error, uses one of the 25 slots per minute.
            var call = await _client.PostRecordsAsync(batch.Request, ct);
            // Time is re-read after the network call, so pause and retry deadlines start from when
            // the response arrived.
            now = _clock.GetUtcNow();
            switch (call.Outcome)
            {
                case CentralCallOutcome.Ok:
                    // Makbuz tam bu batch'e göre doğrulanır.
                    var receipt = await ApplyReceiptAsync(terminalId, batch, call.Body!, now, ct);
                    // An unverified receipt does not stop the loop; its rows stay Sent. Only a
                    // head hash mismatch, or a central head that the local chain lacks, blocks the
                    // chain here.
                    if (receipt.BlockReason is not null)
                    {
                        Block(terminalId, chain, receipt.BlockReason);
                        return new ChainResult(acked, declarationsAcked, More: false, Stop: false);
                    }
                    // The counts include the whole batch after any receipt that did not block,
                    // whether its rows became Acked or stayed Sent.
                    acked += batch.Events.Count;
                    declarationsAcked += batch.Declarations.Count;
                    // Success clears the one-shot declaration skip, the logged-block memory and
                    // the 413 counter. It does not restore the halved MaxEvents or
                    // MaxDeclarations.
                    chain.SkipDeclarationsOnce = false;
                    chain.LastLoggedBlock = null;
                    chain.TooLargeCount = 0;
                    // While resending, a full batch moves the resend point just past its last seq.
                    // A partial batch means the resend reached the end, and normal Pending sending
                    // resumes. Example: resending from 50 with events 50..249 and more behind them
                    // gives ResendFrom 250.
                    if (chain.ResendFrom.HasValue)
                        chain.ResendFrom = batch.Full && batch.Events.Count > 0
                            ? batch.Events[^1].Seq + 1
                            : null;
                    _state.RecordSuccess(now);
                    // Posting an exemption request brings the next exemption fetch forward.
                    // SyncExemptionsAsync runs after the chains, so the fetch can happen later in
                    // this same pass unless SkipOthers is set.
                    if (batch.Events.Any(e => e.EventType == "ExemptionRequested")) RequestExemptionsRefresh();
                    // Dolu batch daha bekleyen var demek — devam et. Dolu olmayan batch zincirin sonu.
                    if (!batch.Full) return new ChainResult(acked, declarationsAcked, More: false, Stop: false);
                    continue;

                // Merkeze ulaşılamadı: hata sayılmaz, tur burada biter.
                case CentralCallOutcome.Unreachable or CentralCallOutcome.Timeout or CentralCallOutcome.Cancelled:
                {
                    // Unreachable, timeout or cancelled calls record a transient failure with
                    // reachable false and stop the whole pass, including policy and exemptions.
                    // The rows stay Pending.
                    var retry = _state.RecordTransientFailure(now, call.Code ?? "CENTRAL_UNREACHABLE", reachable: false);
                    _log.LogDebug("LC_FCC_SYNC_DEFERRED: {Code}; {Delay} sonra yeniden denenecek.", call.Code, retry);
                    return new ChainResult(acked, declarationsAcked, More: true, Stop: true, SkipOthers: true);
                }

                default:
                {
                    // Error code from the response body, or HTTP_ followed by the status when no
                    // code was given.
                    var code = call.Code ?? $"HTTP_{call.Status}";
                    switch (call.Status)
                    {
                        case 400:
                            // A bad-record code that comes with an index marks only that row Dead
                            // before blocking. Without an index, the chain is blocked with nothing
                            // marked. Either way the block expires after BlockedRetry, and then
                            // Dead rows are requeued.
                            if (code is "RECORD_INVALID" or "DECLARATION_INVALID" && call.ErrorLong("index") is { } index)
                            {
                                await MarkDeadAsync(terminalId, batch, code, (int)index, ct);
                                Block(terminalId, chain, code);
                                _state.RecordChainError(code);
                            }
                            else
                            {
                                Block(terminalId, chain, code);
                                _state.RecordChainError(code);
                            }
                            return new ChainResult(acked, declarationsAcked, More: false, Stop: false);

                        case 409 when code == "CHAIN_GAP":
                        {
                            // A missing expectedSeq is treated as 1.
                            var expected = call.ErrorLong("expectedSeq") ?? 1;
                            // No progress is possible when the server expects a seq at or after
                            // the start of what was just sent, or asks again for the seq already
                            // being resent. Example: a batch 40..60 answered with expected 31 sets
                            // ResendFrom 31. A later CHAIN_GAP naming 31 while resending from 31
                            // blocks the chain.
                            if ((batch.Events.Count > 0 && expected >= batch.Events[0].Seq) || chain.ResendFrom == expected)
                            {
                                // Beklenen seq bu batch'te ya da aynı geri çekim tekrarlandı — ilerleme yok.
                                Block(terminalId, chain, "CHAIN_GAP_UNRESOLVED");
                                _state.RecordChainError(code);
                                return new ChainResult(acked, declarationsAcked, false, false);
                            }
                            chain.ResendFrom = Math.Max(1, expected);
                            // Leaving both switches continues the loop. The next round's
                            // BuildBatchAsync reads from the new ResendFrom, using up another of
                            // the ten rounds and another budget slot.
                            break;
                        }
                        case 409 when code == "EPOCH_MISMATCH":
                            // The whole chain is resent from seq 1.
                            chain.ResendFrom = 1L;
                            break;
                        case 409 when code == "DECLARATION_EVENT_MISSING":
                            // The next build leaves declarations out. If no resend was active and
                            // the batch held only declarations, the entire chain is also resent
                            // from seq 1.
                            chain.SkipDeclarationsOnce = true;
                            if (chain.ResendFrom is null && batch.Events.Count == 0)
                                chain.ResendFrom = 1L;
                            break;
                        case 409 when code == "CHAIN_BUSY":
                            // CHAIN_BUSY only sets a wait. Until it passes, the first check in
                            // SyncChainAsync returns More without posting.
                            chain.NotBefore = now + BusyRetry;
                            return new ChainResult(acked, declarationsAcked, More: true, Stop: false);
                        case 409:
                            // Any other 409 blocks the chain, with the response's reason detail
                            // appended as code:detail.
                            Block(terminalId, chain, code, call.ErrorString("reason"));
                            _state.RecordChainError(code);
                            return new ChainResult(acked, declarationsAcked, More: false, Stop: false);

                        case 413:
                            // HTTP 413 halves both limits and retries in the next round; from 200
                            // events that goes to 100, 50, 25 and so on down to 1. The chain
                            // blocks after more than eight 413s without a success in between, or
                            // when a batch of one row is already too large.
                            chain.MaxEvents = Math.Max(1, chain.MaxEvents / 2);
                            chain.MaxDeclarations = Math.Max(1, chain.MaxDeclarations / 2);
                            if (++chain.TooLargeCount > 8 ||
                                batch.Events.Count + batch.Declarations.Count <= 1)
                            {
                                Block(terminalId, chain, code);
                                return new ChainResult(acked, declarationsAcked, false, false);
                            }
                            break;
                        case 401:
                            // Pauses all syncing for MaxBackoff and skips policy and exemptions.
                            _state.RecordGlobalPause(now, code, MaxBackoff);
                            return new ChainResult(acked, declarationsAcked, More: true, Stop: true, SkipOthers: true);
                        case 403:
                            // Ret kalıcı bir yargı sayılmaz: kayıtlar olduğu gibi kalır, gönderim
                            // BlockedRetry sonunda yeniden denenir.
                            _log.LogWarning(
                                "LC_FCC_SYNC_FORBIDDEN: merkez kasayı reddetti ({Code}); gönderim {Hours} saat bekliyor.",
                                code,
                                BlockedRetry.TotalHours);
                            // The rows keep their current status. Everything pauses for six hours,
                            // and policy and exemption sync are skipped.
                            _state.RecordGlobalPause(now, code, BlockedRetry);
                            return new ChainResult(acked, declarationsAcked, false, true, true);
                        case 429:
                            // Pauses everything for two minutes and skips policy and exemptions.
                            _state.RecordGlobalPause(now, code, TimeSpan.FromMinutes(2));
                            return new ChainResult(acked, declarationsAcked, More: true, Stop: true, SkipOthers: true);
                        default:
                            // Other statuses are transient. 502, 503 and 504 are recorded as
                            // unreachable, and anything else as reachable. The chain loop stops,
                            // but policy and exemption sync still run.
                            var delay = _state.RecordTransientFailure(now, code, reachable: call.Status is not (>= 502 and <= 504));
                            _log.LogDebug("LC_FCC_SYNC_DEFERRED: HTTP {Status} {Code}; {Delay} sonra yeniden denenecek.",
                                call.Status, code, delay);
                            return new ChainResult(acked, declarationsAcked, More: true, Stop: true);
                    }
                    break;
                }
            }
        }
        // All ten rounds were used and the last batch was still full, so More is reported for the
        // next pass.
        return new ChainResult(acked, declarationsAcked, More: true, Stop: false);
    }

    /// <summary>
    /// Sets the reason and a retry time BlockedRetry from now. Each call resets that time, so
    /// repeated blocks push it further out.
    /// </summary>
    private void Block(string terminalId, FiscalComplianceSyncState.ChainState chain, string reason, string? detail = null)
    {
        chain.BlockedReason = detail is null ? reason : $"{reason}:{detail}";
        chain.NotBefore = _clock.GetUtcNow() + BlockedRetry;
        // Aynı neden için her yeniden denemede log tekrarlanmaz; log yalnız neden değişince basılır.
        if (chain.LastLoggedBlock != chain.BlockedReason)
        {
            // LastLoggedBlock is cleared only by a successful post. The same reason therefore logs
            // again only after a success in between.
            chain.LastLoggedBlock = chain.BlockedReason;
            _log.LogWarning(
                "LC_FCC_SYNC_BLOCKED: kasa={TerminalId} neden={Reason}; merkez kaydı {Hours} saat sonra yeniden denenecek (çözüm: lisans panelinde zincir).",
                terminalId, chain.BlockedReason, BlockedRetry.TotalHours);
        }
    }

    /// <summary>
    /// Outcome of one chain. It carries the counts of rows posted, More for work left behind, Stop
    /// to end the chain loop, and SkipOthers to also skip policy and exemption sync.
    /// </summary>
    private sealed record ChainResult(int EventsAcked, int DeclarationsAcked, bool More, bool Stop,
        bool SkipOthers = false);

    /// <summary>Zincirden okunan bir olay satırı.</summary>
    internal sealed record EventRow
    {
        public string Id { get; init; } = string.Empty;
        /// <summary>
        /// Position in the terminal's chain. A batch only ever holds consecutive seq values.
        /// </summary>
        public long Seq { get; init; }
        public string EventType { get; init; } = string.Empty;
        public string PrevHash { get; init; } = string.Empty;
        /// <summary>
        /// Sent as stored. For the last row of a batch, this hash is compared with the receipt's
        /// chain head hash.
        /// </summary>
        public string IntegrityHash { get; init; } = string.Empty;
        /// <summary>Kayıt anındaki body — yeniden serileştirilmez.</summary>
        public string Body { get; init; } = string.Empty;
        /// <summary>Satırın senkron durumu.</summary>
        public string SyncStatus { get; init; } = string.Empty;
    }

    /// <summary>
    /// Declaration tied to one event by EventId. It is sent only when that event is in the same
    /// batch or is already Sent or Acked.
    /// </summary>
    internal sealed record DeclarationRow
    {
        public string Id { get; init; } = string.Empty;
        public string EventId { get; init; } = string.Empty;
        public string Body { get; init; } = string.Empty;
        public string ContentHash { get; init; } = string.Empty;
    }

    /// <summary>Bu kasanın kiracı, şube ve kasa kimliği.</summary>
    internal sealed record ComplianceIdentity(string TenantId, string BranchId, string TerminalId);

    /// <summary>
    /// Gönderilecek batch. <c>Full</c> daha bekleyen kayıt kaldığını, <c>BlockReason</c> zincirin
    /// engellenmesi gerektiğini bildirir.
    /// </summary>
    private sealed record Batch(
        ComplianceRecordsRequestOut Request,
        IReadOnlyList<EventRow> Events,
        IReadOnlyList<DeclarationRow> Declarations,
        bool Full,
        string? BlockReason);

    /// <summary>Makbuz uygulamasının sonucu.</summary>
    private sealed record ReceiptApplication(bool Verified, string? BlockReason);

    /// <summary>Merkezin imzalı muafiyet görüntüsündeki tek bir kayıt.</summary>
    internal sealed record ExemptionItem(
        string CenterId,
        string? LocalExemptionId,
        string ExemptionType,
        string Status,
        DateTimeOffset? ValidFromUtc,
        DateTimeOffset? ValidUntilUtc,
        DateTimeOffset? ReviewedAtUtc);

    /// <summary>Merkezin imzalı muafiyet görüntüsü.</summary>
    internal sealed record ExemptionSnapshot(string? InstallationId, IReadOnlyList<ExemptionItem> Items,
        string? ServerTimeUtc);

    /// <summary>
    /// Both ids come from configuration. The branch comes from the terminals row matching both, and
    /// an empty or missing branch gives null.
    /// </summary>
    private async Task<ComplianceIdentity?> ResolveIdentityAsync(CancellationToken ct)
    {
        var tenantId = _config["Terminal:TenantId"]?.Trim();
        var terminalId = _config["Terminal:Id"]?.Trim();
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(terminalId))
            return null;
        using var conn = _factory.Create();
        conn.Open();
        var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = terminalId, TenantId = tenantId }, cancellationToken: ct));
        return string.IsNullOrEmpty(branchId) ? null : new ComplianceIdentity(tenantId, branchId, terminalId);
    }

    /// <summary>
    /// Zincirin sıradaki batch'ini kurar. <c>ResendFrom</c> set ise o seq'ten itibaren yeniden gönderilir;
    /// aksi halde yalnız <c>Pending</c> olaylar alınır. Beyanlar yalnız olayı bu batch'te ya da zaten
    /// gönderilmiş olanlar eklenir.
    /// </summary>
    private async Task<Batch?> BuildBatchAsync(string terminalId, FiscalComplianceSyncState.ChainState chain,
        CancellationToken ct)
    {
        // A fresh connection per build. It is disposed when the method returns, including after
        // the recursive call below.
        using var conn = _factory.Create();
        conn.Open();

        // The chain's possibly halved limit, clamped so a bad stored value can never ask for zero
        // rows or more than 200.
        var limit = Math.Clamp(chain.MaxEvents, 1, MaxEventsPerBatch);
        var resendFrom = chain.ResendFrom;
        // +1 — batch'in dolu olup olmadığını anlamak için. Tam batch = daha bekleyen var.
        var rows = await conn.QueryAsync<EventRow>(new CommandDefinition(
            resendFrom is null
                ? """
                SELECT id AS Id, seq AS Seq, event_type AS EventType, prev_hash AS PrevHash, integrity_hash AS IntegrityHash, body AS Body,
                       sync_status AS SyncStatus
                  FROM fiscal_compliance_events WHERE terminal_id=@TerminalId AND sync_status='Pending'
                 ORDER BY seq LIMIT @Limit
                """
                : """
                SELECT id AS Id, seq AS Seq, event_type AS EventType, prev_hash AS PrevHash, integrity_hash AS IntegrityHash, body AS Body,
                       sync_status AS SyncStatus
                  FROM fiscal_compliance_events WHERE terminal_id=@TerminalId AND seq>=@From
                 ORDER BY seq LIMIT @Limit
                """,
            new { TerminalId = terminalId, From = resendFrom ?? 0, Limit = limit + 1 }, cancellationToken: ct));
        // In resend mode the query ignores status, so these rows may be Pending, Sent, Acked or
        // Dead.
        var pending = rows.ToList();
        if (resendFrom is not null)
        {
            // The resend point is past the end of the chain, so it is cleared and a normal Pending
            // batch is built instead. The recursion goes at most one level deep because ResendFrom
            // is now null.
            if (pending.Count == 0)
            {
                chain.ResendFrom = null;
                return await BuildBatchAsync(terminalId, chain, ct);
            }
            // In resend mode the first row must be exactly the requested seq and must not be Dead.
            // Otherwise the gap cannot be filled locally, and a blocking batch is returned without
            // posting.
            if (pending[0].Seq != resendFrom || pending[0].SyncStatus == "Dead")
                return new Batch(
                new ComplianceRecordsRequestOut(terminalId, Array.Empty<ComplianceRecordOut>(), Array.Empty<ComplianceDeclarationOut>()),
                Array.Empty<EventRow>(), Array.Empty<DeclarationRow>(), false, "CHAIN_GAP_UNRESOLVED");
        }

        var events = new List<EventRow>();
        var chars = 0;
        // More than limit rows came back, so at least one row exists beyond this batch. Example:
        // limit 200 reads up to 201 rows, and 201 rows set full before the loop trims to 200.
        var full = pending.Count > limit;
        foreach (var row in pending.Take(limit))
        {
            // Only resend mode can return Dead rows, because the Pending query excludes them.
            // Stopping here with full false ends the chain for this pass instead of looping on the
            // Dead row.
            if (row.SyncStatus == "Dead")
            {
                full = false;
                break;
            }
            if (events.Count > 0 && row.Seq != events[^1].Seq + 1)
            {
                full = true; // seq sırası kırıldı; kalan kayıtlar sonraki batch'e
                break;
            }
            if (events.Count > 0 && chars + row.Body.Length > MaxBatchChars)
            {
                full = true; // boyut sınırı; kalan kayıtlar sonraki batch'e
                break;
            }
            // Each accepted row adds its body length to the shared character count that
            // declarations use below.
            events.Add(row);
            chars += row.Body.Length;
        }

        var declarations = new List<DeclarationRow>();
        // Declarations are skipped after DECLARATION_EVENT_MISSING. The flag stays set until a
        // post succeeds, so every build until then leaves them out.
        if (!chain.SkipDeclarationsOnce)
        {
            // Oldest accepted first, with id breaking ties, up to the chain's declaration limit
            // clamped into 1..20.
            var pendingDecls = (await conn.QueryAsync<DeclarationRow>(new CommandDefinition("""
                SELECT id AS Id, event_id AS EventId, body AS Body, content_hash AS ContentHash
                  FROM fiscal_compliance_declarations WHERE terminal_id=@TerminalId AND sync_status='Pending'
                 ORDER BY accepted_at, id LIMIT @Limit
                """,
                new { TerminalId = terminalId, Limit = Math.Clamp(chain.MaxDeclarations, 1, MaxDeclarationsPerBatch) },
                cancellationToken: ct))).ToList();
            if (pendingDecls.Count > 0)
            {
                // Olayı bu batch'te olmayan beyan yalnız olayı zaten gönderilmişse gider.
                var inBatch = events.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
                // Event ids that declarations refer to but that are not in this batch. Only these
                // need a database check.
                var prevIds = pendingDecls.Select(d => d.EventId).Where(id => !inBatch.Contains(id)).Distinct().ToList();
                HashSet<string> prevResolved;
                if (prevIds.Count == 0)
                    prevResolved = new HashSet<string>(StringComparer.Ordinal);
                else
                    prevResolved = (await conn.QueryAsync<string>(new CommandDefinition(
                        "SELECT id FROM fiscal_compliance_events WHERE id IN @Ids AND sync_status IN ('Acked','Sent')",
                        new { Ids = prevIds }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

                foreach (var d in pendingDecls)
                {
                    if (!inBatch.Contains(d.EventId)
                        && !prevResolved.Contains(d.EventId))
                        continue;
                    // The size cap is shared with the events. The first declaration is always
                    // taken, and a cut-off sets full so another round follows.
                    if (declarations.Count > 0 && chars + d.Body.Length > MaxBatchChars)
                    {
                        full = true;
                        break;
                    }
                    declarations.Add(d);
                    chars += d.Body.Length;
                }
            }
        }

        // Nothing to send. Null tells SyncChainAsync the chain is done for this pass.
        if (events.Count == 0 && declarations.Count == 0)
            return null;
        // The request carries bodies exactly as stored. The row lists travel alongside it so the
        // receipt can be settled against what was sent.
        return new Batch(
            new ComplianceRecordsRequestOut(terminalId,
                events.Select(e => new ComplianceRecordOut(e.Id, e.Seq, e.EventType, e.PrevHash, e.IntegrityHash, e.Body)).ToList(),
                declarations.Select(d => new ComplianceDeclarationOut(d.Id, d.EventId, d.Body, d.ContentHash)).ToList()),
            events, declarations, full, BlockReason: null);
    }

    /// <summary>
    /// Merkez makbuzunu uygular. İmza, yayıncı, kasa ve zincir başı doğrulanırsa batch <c>Acked</c> olur;
    /// aksi halde kayıtlar <c>Sent</c> kalır. Zincir başı yerelle çelişirse zincir engellenir.
    /// </summary>
    private async Task<ReceiptApplication> ApplyReceiptAsync(string terminalId, Batch batch,
        ComplianceRecordsResponseIn response, DateTimeOffset now, CancellationToken ct)
    {
        // Head seq and hash start as the unsigned response values. They are replaced by the signed
        // payload's values once the signature verifies and the issuer and terminal match.
        var jws = _verifier.VerifyReceipt(response.Receipt);
        string? mismatch = null;
        var headSeq = response.ChainHeadSeq;
        string? headHash = response.ChainHeadHash;
        if (jws is { Ok: true })
        {
            try
            {
                using var doc = JsonDocument.Parse(jws.PayloadJson);
                var root = doc.RootElement;
                // Issuer and terminal must match the expected issuer string and this chain's
                // terminal id. Otherwise the receipt is unverified, but the chain is not blocked.
                if (Str(root, "iss") != "drabeno-license")
                    mismatch = "RECEIPT_ISSUER";
                else if (Str(root, "terminalId") != terminalId)
                    mismatch = "RECEIPT_TERMINAL";
                else
                {
                    // A missing or non-integer chainHeadSeq becomes -1, which fails the
                    // head-behind test whenever the batch has events.
                    headSeq = root.TryGetProperty("chainHeadSeq", out var seq) && seq.TryGetInt64(out var value) ? value : -1;
                    headHash = Str(root, "chainHeadHash");
                }
            }
            catch (JsonException)
            {
                mismatch = "RECEIPT_PAYLOAD";
            }
        }

        var lastEvent = batch.Events.Count > 0 ? batch.Events[^1] : null;
        // A central head before the last seq just sent means the receipt does not cover the batch.
        // The rows stay Sent and the chain is not blocked.
        if (mismatch is null && lastEvent is not null && headSeq < lastEvent.Seq)
        {
            mismatch = "RECEIPT_HEAD_BEHIND";
        }
        else if (mismatch is null && headSeq > 0)
        {
            // For a head seq above zero, the head hash is compared with the local integrity hash
            // at that seq. That hash is taken from the batch when the head is its last row, and
            // from the database otherwise.
            using var conn = _factory.Create();
            conn.Open();
            var ourHash = lastEvent is not null && headSeq == lastEvent.Seq
                ? lastEvent.IntegrityHash
                : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT integrity_hash FROM fiscal_compliance_events WHERE terminal_id=@TerminalId AND seq=@Seq",
                    new { TerminalId = terminalId, Seq = headSeq }, cancellationToken: ct));
            if (ourHash is null)
                mismatch = "CENTRAL_AHEAD"; // merkez yerelden ileride veya yerelde yok — sessiz Acked'e geçilmez
            else if (!string.Equals(ourHash, headHash, StringComparison.Ordinal))
                mismatch = "RECEIPT_HEAD_MISMATCH";
        }
        // Verified only with a good signature and no mismatch.
        var verified = jws is { Ok: true } && mismatch is null;
        // Declarations become Acked only if the accepted and duplicate counts add up to the number
        // sent. Otherwise they stay Sent even on a verified receipt. Example: with 5 sent, 3
        // accepted and 1 duplicate, they stay Sent.
        var declarationsVerified = verified &&
                                   response.AcceptedDeclarations + response.DuplicateDeclarations == batch.Declarations.Count;
        if (!verified)
        {
            var reason = mismatch ?? jws.Error;
            // The warning is logged only when the reason changes. A verified receipt resets it, so
            // the next failure logs again.
            if (_lastUnverifiedReason != reason)
            {
                _lastUnverifiedReason = reason;
                _log.LogWarning(
                    "LC_FCC_RECEIPT_UNVERIFIED: kasa={TerminalId} neden={Reason}; kayıtlar 'Sent' (merkez aldı, makbuz doğrulanamadı).",
                    terminalId, reason);
            }
        }
        else
        {
            _lastUnverifiedReason = null;
        }

        var status = verified ? "Acked" : "Sent";
        // Canonical JSON of the receipt fields, the verification result and the raw envelope. It
        // is stored on every row this receipt settles.
        var receiptJson = FiscalComplianceCanonicalJson.Serialize(new
        {
            response.ReceiptId,
            response.Epoch,
            response.ChainHeadSeq,
            response.ChainHeadHash,
            response.ServerReceivedAtUtc,
            response.ReceiptKeyId,
            Verified = verified,
            VerifyError = verified ? null : mismatch ?? jws.Error,
            Envelope = response.Receipt
        });
        // All status updates for one receipt commit together in one transaction, which
        // TransactionRetry retries on serialization conflicts.
        await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                if (batch.Events.Count > 0)
                {
                    // A verified receipt sets every batch row to Acked. An unverified one never
                    // turns rows that are already Acked back to Sent.
                    await conn.ExecuteAsync(new CommandDefinition(verified
                        ? "UPDATE fiscal_compliance_events SET sync_status=@Status, server_receipt=@Receipt, synced_at=@Now WHERE terminal_id=@TerminalId AND id IN @Ids"
                        : "UPDATE fiscal_compliance_events SET sync_status=@Status, server_receipt=@Receipt, synced_at=@Now WHERE terminal_id=@TerminalId AND id IN @Ids AND sync_status<>'Acked'",
                        new
                        {
                            Status = status,
                            Receipt = receiptJson,
                            Now = now,
                            TerminalId = terminalId,
                            Ids = batch.Events.Select(e => e.Id).ToList()
                        }, tx, cancellationToken: ct));
                }
                if (batch.Declarations.Count > 0)
                {
                    // Declarations are updated by id, taking the server's receive time when the
                    // response supplies one.
                    await conn.ExecuteAsync(new CommandDefinition("""
                        UPDATE fiscal_compliance_declarations SET sync_status=@Status, server_receipt=@Receipt, server_received_at=@Now
                         WHERE id IN @Ids
                        """,
                        new
                        {
                            Status = declarationsVerified ? "Acked" : "Sent",
                            Receipt = receiptJson,
                            Now = response.ServerReceivedAtUtc ?? now,
                            Ids = batch.Declarations.Select(d => d.Id).ToList()
                        }, tx, cancellationToken: ct));
                }
                // Doğrulanmış zincir başına kadar önceden 'Sent' kalmış kayıtlar da Acked olur.
                if (verified && headSeq > 0)
                {
                    // A verified head also promotes earlier Sent events of this terminal up to the
                    // head seq. It then promotes the Sent declarations whose events are now Acked
                    // within that range.
                    await conn.ExecuteAsync(new CommandDefinition("""
                        UPDATE fiscal_compliance_events SET sync_status='Acked', server_receipt=@Receipt, synced_at=@Now
                         WHERE terminal_id=@TerminalId AND sync_status='Sent' AND seq<=@HeadSeq
                        """,
                        new { Receipt = receiptJson, Now = now, TerminalId = terminalId, HeadSeq = headSeq },
                        tx, cancellationToken: ct));
                    await conn.ExecuteAsync(new CommandDefinition("""
                        UPDATE fiscal_compliance_declarations SET sync_status='Acked', server_receipt=@Receipt
                         WHERE terminal_id=@TerminalId AND sync_status='Sent'
                           AND event_id IN (SELECT id FROM fiscal_compliance_events WHERE terminal_id=@TerminalId AND sync_status='Acked' AND seq<=@HeadSeq)
                        """,
                        new { Receipt = receiptJson, TerminalId = terminalId, HeadSeq = headSeq },
                        tx, cancellationToken: ct));
                }
                tx.Commit();
                return true;
            }
            catch
            {
                // Rolls back and rethrows, so TransactionRetry sees the failure and no partial
                // status change is committed.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);

        // Only a head hash mismatch or a head the local chain lacks blocks the chain. Issuer,
        // terminal, payload, head-behind and signature failures leave the rows Sent, and sending
        // continues.
        bool badReceipt = mismatch is "RECEIPT_HEAD_MISMATCH" or "CENTRAL_AHEAD";
        return new ReceiptApplication(verified, badReceipt ? mismatch : null);
    }

    /// <summary>Zincirin Dead düşmüş olay ve beyanlarını yeniden Pending yapar.</summary>
    private async Task RequeueDeadAsync(string terminalId, CancellationToken ct)
    {
        // Two separate statements without a transaction. The affected row counts are used only for
        // the log.
        using var conn = _factory.Create();
        conn.Open();
        var events = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_compliance_events SET sync_status='Pending' WHERE terminal_id=@TerminalId AND sync_status='Dead'",
            new { TerminalId = terminalId }, cancellationToken: ct));
        var declarations = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_compliance_declarations SET sync_status='Pending' WHERE terminal_id=@TerminalId AND sync_status='Dead'",
            new { TerminalId = terminalId }, cancellationToken: ct));
        if (events + declarations > 0)
            _log.LogInformation("LC_FCC_SYNC_REQUEUE: kasa={TerminalId} {Events} olay, {Declarations} beyan yeniden denenecek.",
                terminalId, events, declarations);
    }

    private async Task MarkDeadAsync(string terminalId, Batch batch, string code, int index,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The index from the central error refers to the batch's events for RECORD_INVALID and to
        // its declarations for DECLARATION_INVALID. An out-of-range index marks nothing and blocks
        // instead; the caller then blocks again with the same code, which Block logs only once.
        if (code == "RECORD_INVALID" && index >= 0 && index < batch.Events.Count)
        {
            var e = batch.Events[index];
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_compliance_events SET sync_status='Dead' WHERE terminal_id=@TerminalId AND id=@Id",
                new { TerminalId = terminalId, Id = e.Id }, cancellationToken: ct));
            _log.LogError(
                "LC_FCC_SYNC_DEAD: merkez olayı kalıcı reddetti: kasa={TerminalId} seq={Seq} tür={EventType} ({Code}).",
                terminalId, e.Seq, e.EventType, code);
        }
        else if (code == "DECLARATION_INVALID" && index >= 0 && index < batch.Declarations.Count)
        {
            var d = batch.Declarations[index];
            // Declaration rows are updated by id alone, without a terminal filter.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_compliance_declarations SET sync_status='Dead' WHERE id=@Id",
                new { Id = d.Id }, cancellationToken: ct));
            _log.LogError("LC_FCC_SYNC_DEAD: merkez beyanı kalıcı reddetti: kasa={TerminalId} beyan={DeclarationId} ({Code}).",
                terminalId, d.Id, code);
        }
        else
        {
            Block(terminalId, _state.Chain(terminalId), code);
        }
    }

    private async Task SyncPolicyAsync(ComplianceIdentity? identity, CancellationToken ct)
    {
        // Acts only on a current hint whose country code is TR, compared case-insensitively.
        var hint = _hint.Current?.Hint;
        if (hint is null || !string.Equals(hint.CountryCode, "TR", StringComparison.OrdinalIgnoreCase))
            return;
        // Politika anahtarı yoksa yeni politika alınmaz; mevcut politika sürer.
        if (!_verifier.HasPolicyKeys)
            return;

        // Nothing to fetch when the active policy came from the central source and already matches
        // the hint's version and content hash.
        var active = _policies.GetActive();
        var embeddedActive = active.Source == "central";
        if (embeddedActive && hint.PolicyVersion == active.Policy.PolicyVersion
            && string.Equals(hint.ContentHash, active.ContentHash, StringComparison.Ordinal))
            return;

        var now = _clock.GetUtcNow();
        var attemptKey = $"{hint.PolicyVersion}:{hint.ContentHash}";
        // The same hint was tried less than an hour ago. This limits a hint the server cannot
        // satisfy to one request per PolicyRetry.
        if (attemptKey == _lastPolicyAttemptKey && now - _lastPolicyAttemptAt < PolicyRetry)
            return;
        // Olay gönderimiyle aynı bütçeyi paylaşır.
        if (!TryTakeRequestBudget())
            return;
        // Recorded before the call, so non-OK results other than Unreachable also wait an hour
        // before the next try.
        _lastPolicyAttemptKey = attemptKey;
        _lastPolicyAttemptAt = now;

        // Sends the active policy version when the active policy came from central, and 0
        // otherwise.
        var call = await _client.GetPolicyAsync("TR", embeddedActive ? active.Policy.PolicyVersion : 0, ct);
        if (call.Outcome == CentralCallOutcome.Unreachable)
        {
            // Merkeze ulaşılamadıysa deneme sayılmaz; sonraki turda yeniden denenir.
            _lastPolicyAttemptKey = null;
            return;
        }
        if (call.Outcome != CentralCallOutcome.Ok || call.Body is null)
            return;
        var previousVersion = active.Policy.PolicyVersion;
        // ApplyAsync decides whether the envelope is accepted. The result is applied even when
        // identity is null; only the event below is then skipped.
        var check = await _policyStore.ApplyAsync(call.Body.Envelope, ct);
        if (identity is null)
            return;
        if (check.Ok)
        {
            var policy = check.Policy!;
            // The dedupe key includes the previous version, so reaching the same version from a
            // different starting version produces a new event.
            await _events.TryAppendAsync(new ComplianceEventDraft(
                identity.TenantId, identity.BranchId, identity.TerminalId, "PolicyUpdated",
                DedupeKey: $"policy-updated:{policy.PolicyVersion}:{check.ContentHash}:{previousVersion}",
                PolicyVersion: policy.PolicyVersion,
                Payload: new
                {
                    policy.Id, policy.PolicyVersion, policy.NoticeVersion,
                    PolicyContentHash = check.ContentHash,
                    check.KeyId,
                    PreviousPolicyVersion = previousVersion
                }), ct);
        }
        else
        {
            _log.LogWarning("LC_FCC_POLICY_REJECTED: merkez politikası v{Version} doğrulanamadı ({Error}); etkin politika v{Active} sürüyor.",
                call.Body.PolicyVersion, check.Error, previousVersion);
            // The dedupe key combines the fetched version, the hint's content hash and the error
            // text.
            await _events.TryAppendAsync(new ComplianceEventDraft(
                identity.TenantId, identity.BranchId, identity.TerminalId, "PolicyVerificationFailed",
                DedupeKey: $"policy-failed:{call.Body.PolicyVersion}:{hint.ContentHash}:{check.Error}",
                PolicyVersion: previousVersion,
                Payload: new { PolicyVersion = call.Body.PolicyVersion, Error = check.Error, KeyId = check.KeyId ?? call.Body.KeyId }), ct);
        }
    }

    /// <summary>
    /// Merkezin imzalı muafiyet görüntüsünü çeker ve yerel kayıtlara uygular. Bekleyen muafiyet varken
    /// daha sık, yoksa seyrek çekilir; <see cref="RequestExemptionsRefresh"/> çekimi öne alır.
    /// </summary>
    private async Task SyncExemptionsAsync(ComplianceIdentity? identity, CancellationToken ct)
    {
        // Requires an identity and receipt keys. The refresh flag lets the fetch bypass the timer,
        // but not the request budget.
        if (identity is null || !_verifier.HasReceiptKeys)
            return;
        var now = _clock.GetUtcNow();
        if (!_exemptionsRefreshRequested && now < _nextExemptionsAt)
            return;
        if (!TryTakeRequestBudget())
            return;
        // The flag is cleared only after a budget slot is taken, so a refused budget keeps the
        // request for the next pass.
        _exemptionsRefreshRequested = false;
        bool hasPending;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Counts this tenant's exemptions still Pending. Any pending one shortens the next
            // interval to thirty minutes instead of six hours. The time is set before the call, so
            // a failing call is not repeated on every pass.
            long pending = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT " + _dialect.AsLong("COUNT(*)") + " FROM fiscal_compliance_exemptions WHERE tenant_id=@TenantId AND verification_status='Pending'",
                new { TenantId = identity.TenantId }, cancellationToken: ct)) ?? 0;
            hasPending = pending > 0;
        }
        _nextExemptionsAt = now + (hasPending ? ExemptionsPendingInterval : ExemptionsInterval);

        var call = await _client.GetExemptionsAsync(ct);
        if (call.Outcome != CentralCallOutcome.Ok || call.Body is null)
        {
            // Unreachable waits MaxBackoff. Other failures keep the interval just set.
            if (call.Outcome == CentralCallOutcome.Unreachable)
                _nextExemptionsAt = now + MaxBackoff;
            return;
        }

        // The signature is checked before parsing. An unverified or unparseable snapshot changes
        // nothing locally.
        var jws = _verifier.VerifyExemptions(call.Body.Signature);
        if (!jws.Ok)
        {
            _log.LogWarning("LC_FCC_EXEMPTIONS_UNVERIFIED: merkez muafiyet görüntüsü doğrulanamadı ({Error}); yerel kayıt değişmedi.", jws.Error);
            return;
        }
        var snapshot = ParseExemptionSnapshot(jws.PayloadJson);
        if (snapshot is null)
        {
            _log.LogWarning("LC_FCC_EXEMPTIONS_UNVERIFIED: muafiyet görüntüsü çözülemedi; yerel kayıt değişmedi.");
            return;
        }

        // Görüntü bu kuruluma ait olmalı; değilse hiçbir şey uygulanmaz.
        var mine = await _credentials.LoadAsync(ct);
        var serverInstallationId = mine?.ServerInstallationId;
        // The installation check applies only when local credentials hold a non-empty server
        // installation id. The comparison ignores case, and a snapshot without installationId
        // fails it.
        if (serverInstallationId is { Length: > 0 } && !string.Equals(serverInstallationId, snapshot.InstallationId, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning("LC_FCC_EXEMPTIONS_UNVERIFIED: görüntü başka kuruluma ait; yerel kayıt değişmedi.");
            return;
        }
        // Items are applied one at a time, each in its own transaction. An exception on one item
        // leaves earlier items committed and skips the rest.
        foreach (var item in snapshot.Items)
            await ApplyExemptionAsync(identity, item, jws.KeyId, snapshot.ServerTimeUtc, call.Body.Signature, ct);
    }

    /// <summary>İmzası doğrulanmış muafiyet görüntüsünü çözer; biçim hatalıysa null döner.</summary>
    internal static ExemptionSnapshot? ParseExemptionSnapshot(string payloadJson)
    {
        // The root must be an object with the expected issuer and an items array; otherwise the
        // result is null. Malformed JSON also gives null.
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Str(root, "iss") != "drabeno-license")
                return null;
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return null;

            var result = new List<ExemptionItem>();
            foreach (var element in items.EnumerateArray())
            {
                // Items that are not objects, have no non-empty id, or lack a string exemptionType
                // or status are skipped without rejecting the snapshot. Empty type or status
                // strings pass this check.
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var centerId = Str(element, "id");
                var type = Str(element, "exemptionType");
                var status = Str(element, "status");
                if (string.IsNullOrEmpty(centerId) || type is null || status is null)
                    continue;
                result.Add(new ExemptionItem(
                    centerId, LocalExemptionId: Str(element, "localExemptionId"),
                    ExemptionType: type, Status: status,
                    ValidFromUtc: Time(element, "validFromUtc"),
                    ValidUntilUtc: Time(element, "validUntilUtc"),
                    ReviewedAtUtc: Time(element, "reviewedAtUtc")));
            }
            return new ExemptionSnapshot(InstallationId: Str(root, "installationId"), result, ServerTimeUtc: Str(root, "serverTimeUtc"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Merkez durumunu yerel <c>verification_status</c> değerine çevirir. Bilinmeyen bir değer
    /// <c>null</c> döner; çağıran taraf o kaydı atlar.
    /// </summary>
    internal static string? MapExemptionStatus(string status) => status switch
    {
        "VERIFIED" => "Verified",
        "NOT_YET_VALID" => "Pending",
        "EXPIRED" => "Expired",
        "REJECTED" or "REVOKED" => "Rejected",
        _ => null
    };

    /// <summary>
    /// Tek bir merkez kararını yerel muafiyet kaydına uygular ve <c>ExemptionReviewed</c> olayını yazar.
    /// Aynı karar zaten uygulanmışsa ya da görüntü yereldekinden eskiyse hiçbir şey değişmez.
    /// </summary>
    private async Task ApplyExemptionAsync(ComplianceIdentity identity, ExemptionItem item,
        string keyId, string? serverTime, string signature, CancellationToken ct)
    {
        // Unknown central statuses and exemption types outside ExemptionTypes.All are ignored.
        var mapped = MapExemptionStatus(item.Status);
        if (mapped is null || !ExemptionTypes.All.Contains(item.ExemptionType))
            return;

        // Decision key made of the status and both validity bounds in UTC round-trip format,
        // joined by '|'. A null bound becomes empty, so VERIFIED with no dates gives VERIFIED||.
        // It decides whether a snapshot brings anything new, and it forms the event dedupe key.
        var decision = string.Join('|', item.Status,
            item.ValidFromUtc?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            item.ValidUntilUtc?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        var now = _clock.GetUtcNow();
        string? rowId = null;
        string? appliedDecision = null;
        // Up to three tries when an insert hits a unique key violation. A third such failure
        // propagates.
        var attempt = 1;
        while (true)
        {
            try
            {
                await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
                {
                    using var conn = _factory.Create();
                    conn.Open();
                    using var tx = conn.BeginTransaction();
                    try
                    {
                        ExistingExemption? existing = null;
                        // Looks up by the local exemption id first, then by an id derived from the
                        // central id, so the same central exemption keeps mapping to one row. Both
                        // reads use the dialect's row-lock suffix inside the transaction.
                        if (item.LocalExemptionId is { Length: > 0 } local)
                            existing = await conn.QuerySingleOrDefaultAsync<ExistingExemption>(new CommandDefinition(
                                "SELECT id AS Id, signed_snapshot AS Snapshot FROM fiscal_compliance_exemptions WHERE id=@Id AND tenant_id=@TenantId" + _dialect.RowLockSuffix,
                                new { Id = local, identity.TenantId }, tx, cancellationToken: ct));

                        var centralRowId = Ulid.Derive("fiscal-compliance-central-exemption", item.CenterId);
                        existing ??= await conn.QuerySingleOrDefaultAsync<ExistingExemption>(new CommandDefinition(
                            "SELECT id AS Id, signed_snapshot AS Snapshot FROM fiscal_compliance_exemptions WHERE id=@Id AND tenant_id=@TenantId" + _dialect.RowLockSuffix,
                            new { Id = centralRowId, identity.TenantId }, tx, cancellationToken: ct));

                        if (existing is not null)
                        {
                            // Skips the update when the stored decision equals this one, or when
                            // this snapshot's server time is earlier than the one stored with the
                            // previous decision. A stored snapshot that cannot be read never
                            // blocks the update.
                            var (oldDecision, oldReviewedAt) = DecisionOf(existing.Snapshot);
                            if (oldDecision == decision
                                // Bu görüntü yerelde kayıtlı olandan daha eski.
                                || (oldReviewedAt is { } previous && ParseTime(serverTime) is { } claim && claim < previous))
                            {
                                // Returning false rolls back and leaves appliedDecision null, so
                                // no log line or event follows.
                                TransactionRetry.SafeRollback(tx);
                                return false;
                            }
                        }

                        // Stored as signed_snapshot. DecisionOf later reads its decision and
                        // server time back for the comparison above.
                        var payload = FiscalComplianceCanonicalJson.Serialize(new
                        {
                            CenterId = item.CenterId,
                            Status = item.Status,
                            Decision = decision,
                            ValidFromUtc = item.ValidFromUtc,
                            ValidUntilUtc = item.ValidUntilUtc,
                            ReviewedAtUtc = item.ReviewedAtUtc,
                            ServerTimeUtc = serverTime,
                            KeyId = keyId,
                            Signature = signature
                        });
                        if (existing is not null)
                        {
                            await conn.ExecuteAsync(new CommandDefinition(
                                """
                                UPDATE fiscal_compliance_exemptions
                                   SET verification_status=@Status, valid_from=@ValidFrom, valid_until=@ValidUntil, verified_at=@ReviewedAt,
                                       source='central_signed', signed_snapshot=@Snapshot, updated_at=@Now
                                 WHERE id=@Id AND tenant_id=@TenantId
                                """,
                                new
                                {
                                    Status = mapped,
                                    ValidFrom = item.ValidFromUtc,
                                    ValidUntil = item.ValidUntilUtc,
                                    ReviewedAt = item.ReviewedAtUtc,
                                    Snapshot = payload,
                                    Now = now,
                                    Id = existing.Id,
                                    identity.TenantId
                                }, tx, cancellationToken: ct));
                            rowId = existing.Id;
                        }
                        else
                        {
                            // New rows get a null branch and a requested_at equal to the review
                            // time, or now when there is no review time.
                            await conn.ExecuteAsync(new CommandDefinition(
                                """
                                INSERT INTO fiscal_compliance_exemptions
                                 (id, tenant_id, branch_id, exemption_type, verification_status, valid_from, valid_until, verified_at, source,
                                  requested_at, signed_snapshot, updated_at)
                                VALUES (@Id, @TenantId, NULL, @Type, @Status, @ValidFrom, @ValidUntil, @ReviewedAt, 'central_signed',
                                  @RequestedAt, @Snapshot, @Now)
                                """,
                                new
                                {
                                    Id = centralRowId,
                                    identity.TenantId,
                                    Type = item.ExemptionType,
                                    Status = mapped,
                                    ValidFrom = item.ValidFromUtc,
                                    ValidUntil = item.ValidUntilUtc,
                                    ReviewedAt = item.ReviewedAtUtc,
                                    RequestedAt = item.ReviewedAtUtc ?? now,
                                    Snapshot = payload,
                                    Now = now
                                }, tx, cancellationToken: ct));
                            rowId = centralRowId;
                        }
                        tx.Commit();
                        // Set only after commit, so a rolled-back or failed attempt never triggers
                        // the event.
                        appliedDecision = decision;
                        return true;
                    }
                    catch
                    {
                        TransactionRetry.SafeRollback(tx);
                        throw;
                    }
                }, ct);
                break;
            }
            catch (Exception ex) when (attempt < 3 && TransactionRetry.IsUniqueKeyViolation(ex))
            {
                // Aynı satırı eşzamanlı ekleyen oldu; tekrar okunup güncellenir.
                attempt++;
            }
        }
        if (appliedDecision is null || rowId is null)
            return;
        _log.LogInformation("LC_FCC_EXEMPTION_REVIEWED: muafiyet {ExemptionId} merkez kararı {Status}.", rowId, item.Status);
        // The event is keyed by central id and decision, so the same decision seen again carries
        // the same dedupe key.
        await _events.TryAppendAsync(new ComplianceEventDraft(
            identity.TenantId, identity.BranchId, identity.TerminalId, "ExemptionReviewed",
            DedupeKey: $"exemption-review:{item.CenterId}:{decision}",
            PolicyVersion: _policies.GetActive().Policy.PolicyVersion,
            Payload: new { ExemptionId = rowId, item.CenterId, item.ExemptionType, item.Status, item.ValidFromUtc, item.ValidUntilUtc }), ct);
    }

    /// <summary>
    /// Reads decision and serverTimeUtc from a stored snapshot. Empty, non-object or invalid JSON
    /// gives two nulls, which lets any new decision through.
    /// </summary>
    private static (string? Decision, DateTimeOffset? ReviewedAt) DecisionOf(string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot))
            return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(snapshot);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? (Str(doc.RootElement, "decision"), Time(doc.RootElement, "serverTimeUtc")) : (null, null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Text without an offset is taken as UTC, and any parsed value is converted to UTC. Null or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? text) =>
        text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? value : null;

    /// <summary>
    /// Row shape for the locked lookups. Snapshot may be null, and DecisionOf treats null as no
    /// earlier decision.
    /// </summary>
    private sealed class ExistingExemption
    {
        public string Id { get; set; } = string.Empty;
        public string? Snapshot { get; set; }
    }

    /// <summary>
    /// Returns only string-valued properties. Numbers, JSON null and missing properties all give
    /// null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Applies the same UTC parsing rules as ParseTime to a string property. Missing, non-string or
    /// unparseable values give null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement e, string name)
    {
        var text = Str(e, name);
        return text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? value : null;
    }
}
