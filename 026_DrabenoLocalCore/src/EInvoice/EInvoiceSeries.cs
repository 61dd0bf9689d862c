/*
 * Keeps a local e-document number counter in einvoice_series for each tenant, document type,
 * prefix and year, and reconciles it with the last number the vendor reports. GetVendorLastAsync
 * parses the vendor's last id, and SyncIfStaleAsync records it and flags a conflict or a pending
 * adoption. AdoptAsync raises the local counter to the vendor's, and AllocateAsync hands out the
 * next number inside the caller's transaction. Allocation refuses while a conflict or adoption is
 * pending, so a sync that raises either flag blocks numbering until AdoptAsync clears it.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice.HizliEConnect;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// e-Belge numara serileri (<c>einvoice_series</c>): kiracı + uygulama tipi + önek + yıl başına yerel sayaç.
/// Numara = önek + yıl + 9 haneli sıra (ör. MPA2026000000001).
/// </summary>
public sealed class EInvoiceSeries
{
    /// <summary>
    /// AdoptAsync returns this when the vendor is not ahead: the call still succeeds but the
    /// counter does not change.
    /// </summary>
    public const string NothingToAdoptMessage = "Devralınacak bir şey yok: satıcıdaki son numara bu kurulumun gerisinde ya da eşit; seri olduğu gibi kullanılıyor.";

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IHizliEConnectApi _api;
    private readonly TimeProvider _clock;

    public EInvoiceSeries(IDbConnectionFactory factory, SqlDialect dialect, IHizliEConnectApi api, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _api = api;
        _clock = clock;
    }

    /// <summary>
    /// Timestamps are selected as text through the dialect so that both back ends map into string
    /// properties. EInvoiceSettingsStore.ParseTime reads them later.
    /// </summary>
    internal async Task<EInvoiceSeriesRow?> GetRowAsync(string tenantId, int appType, string prefix, int year, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<EInvoiceSeriesRow>(new CommandDefinition(
            $"SELECT last_seq AS LastSeq, {_dialect.TimestampAsText("synced_at")} AS SyncedAt, vendor_last AS VendorLast,\n" +
            $"       {_dialect.TimestampAsText("adopted_at")} AS AdoptedAt, {_dialect.TimestampAsText("conflict_at")} AS ConflictAt, conflict_vendor_last AS ConflictVendorLast\n" +
            "  FROM einvoice_series WHERE tenant_id=@TenantId AND app_type=@AppType AND prefix=@Prefix AND year=@Year",
            new { TenantId = tenantId, AppType = appType, Prefix = prefix, Year = year }, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<EInvoiceSeriesStatus> GetStatusAsync(string tenantId, int appType, string prefix, int year, CancellationToken ct)
    {
        var row = await GetRowAsync(tenantId, appType, prefix, year, ct).ConfigureAwait(false);
        // A missing row, or one never synced, adopted or put in conflict, reads as Idle. A
        // conflict takes precedence over a pending adoption.
        var state = row switch
        {
            null or { SyncedAt: null, AdoptedAt: null, ConflictAt: null } => EInvoiceSeriesStates.Idle,
            { HasConflict: true } => EInvoiceSeriesStates.Conflict,
            { NeedsAdoption: true } => EInvoiceSeriesStates.NeedsAdoption,
            _ => EInvoiceSeriesStates.Ok,
        };
        return new EInvoiceSeriesStatus(appType, prefix, year, row?.LastSeq ?? 0, row?.VendorLast,
            EInvoiceSettingsStore.ParseTime(row?.SyncedAt), EInvoiceSettingsStore.ParseTime(row?.AdoptedAt),
            EInvoiceSettingsStore.ParseTime(row?.ConflictAt), state);
    }

    /// <summary>
    /// Satıcıdaki serinin son sıra numarası. Seride o yıl numara yoksa 0; okunamazsa Read=false
    /// (Invalid: satıcı yanıt verdi ama numara bu seriye ait değil).
    /// </summary>
    public async Task<(bool Read, long? Last, bool Invalid, string? Message)> GetVendorLastAsync(
        string tenantId, int appType, string prefix, int year, CancellationToken ct)
    {
        var call = await _api.GetLastInvoiceIdAndDateAsync(tenantId, appType, prefix, ct).ConfigureAwait(false);
        // The failure message uses the call's own text first, then the vendor reply's message,
        // then the outcome name.
        if (!call.Ok || call.Value is not { IsSucceeded: true } last)
            return (false, null, false, call.Message ?? call.Value?.Message ?? call.Outcome.ToString());
        var id = last.InvoiceId?.Trim();
        // An empty id means the vendor has issued nothing in this series, so it reads as sequence
        // 0.
        if (string.IsNullOrEmpty(id)) return (true, 0, false, null);
        // The id must be exactly 16 characters and start with the prefix. The year is read from
        // characters 3–6 and the sequence from character 7 onward, a layout that fits only a
        // three-character prefix. Example: MPA2026000000001 gives year 2026 and sequence 1.
        if (id.Length != 16 || !id.StartsWith(prefix, StringComparison.Ordinal)
            || !int.TryParse(id.AsSpan(3, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var vendorYear)
            || !long.TryParse(id.AsSpan(7), NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
            return (false, null, true, "Satıcının son numarası seri biçiminde değil: " + id);
        // Satıcının son belgesi önceki yıldansa bu yılın serisi boştur.
        return vendorYear == year ? (true, seq, false, null) : vendorYear < year ? (true, 0, false, null)
            : (false, null, true, "Satıcının son numarası ileri bir yıla ait: " + id);
    }

    /// <summary>
    /// Son hizalama <paramref name="maxAge"/>'den yeniyse ve seri karar beklemiyorsa null (hizalama gerekmedi);
    /// aksi hâlde satıcının son numarası okunur ve seri satırına yazılır.
    /// </summary>
    public async Task<EInvoiceSeriesSyncResult?> SyncIfStaleAsync(string tenantId, int appType, string prefix, int year, TimeSpan maxAge, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var row = await GetRowAsync(tenantId, appType, prefix, year, ct).ConfigureAwait(false);
        // Returns null only for a fresh row with no flags. A flagged row is read again from the
        // vendor on every call, whatever its age.
        if (row is { HasConflict: false, NeedsAdoption: false } && EInvoiceSettingsStore.ParseTime(row.SyncedAt) is { } synced && now - synced < maxAge)
            return null;
        var local = row?.LastSeq ?? 0;
        var vendor = await GetVendorLastAsync(tenantId, appType, prefix, year, ct).ConfigureAwait(false);
        if (!vendor.Read)
            return new EInvoiceSeriesSyncResult(vendor.Invalid ? EInvoiceSeriesSyncKind.Invalid : EInvoiceSeriesSyncKind.Unreachable, local, null, local, vendor.Message);
        var vendorLast = vendor.Last!.Value;
        // Satıcı bu kurulumun önündeyse: hiç numara kesilmemişse devralma, kesilmişse çakışma.
        var kind = vendorLast <= local ? EInvoiceSeriesSyncKind.Ok
            : local == 0 ? EInvoiceSeriesSyncKind.NeedsAdoption : EInvoiceSeriesSyncKind.Conflict;
        using var conn = _factory.Create();
        conn.Open();
        // On an existing row the upsert never changes last_seq or adopted_at, and it clears the
        // conflict columns whenever this sync is not a conflict. A new row starts at last_seq 0.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO einvoice_series (tenant_id, app_type, prefix, year, last_seq, vendor_last, synced_at, conflict_at, conflict_vendor_last)\n" +
            "VALUES (@TenantId, @AppType, @Prefix, @Year, 0, @VendorLast, @Now, @ConflictAt, @ConflictVendorLast)\n" +
            "ON CONFLICT (tenant_id, app_type, prefix, year) DO UPDATE SET vendor_last=@VendorLast, synced_at=@Now,\n" +
            "       conflict_at=@ConflictAt, conflict_vendor_last=@ConflictVendorLast",
            new
            {
                TenantId = tenantId, AppType = appType, Prefix = prefix, Year = year, VendorLast = vendorLast, Now = now,
                ConflictAt = kind == EInvoiceSeriesSyncKind.Conflict ? now : (DateTimeOffset?)null,
                ConflictVendorLast = kind == EInvoiceSeriesSyncKind.Conflict ? vendorLast : (long?)null,
            }, cancellationToken: ct)).ConfigureAwait(false);
        return new EInvoiceSeriesSyncResult(kind, local, vendorLast, local, null);
    }

    /// <summary>
    /// Seriyi satıcının son numarasından devralır: yerel sayaç satıcıdaki son numaraya çekilir, çakışma kalkar.
    /// </summary>
    public async Task<EInvoiceSeriesSyncResult> AdoptAsync(string tenantId, int appType, string prefix, int year, string userId, CancellationToken ct)
    {
        var local = (await GetRowAsync(tenantId, appType, prefix, year, ct).ConfigureAwait(false))?.LastSeq ?? 0;
        var vendor = await GetVendorLastAsync(tenantId, appType, prefix, year, ct).ConfigureAwait(false);
        if (!vendor.Read)
            return new EInvoiceSeriesSyncResult(vendor.Invalid ? EInvoiceSeriesSyncKind.Invalid : EInvoiceSeriesSyncKind.Unreachable, local, null, local, vendor.Message);
        var vendorLast = vendor.Last!.Value;
        // adopt is false when the vendor is not ahead. In that case the counter stays as it is and
        // the earlier adopted_at survives through COALESCE.
        var adopt = vendorLast > local;
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // The conflict is always cleared, even when nothing is adopted. Example: local 5 and
        // vendor 12 store last_seq 12, so the next allocation is 13.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO einvoice_series (tenant_id, app_type, prefix, year, last_seq, vendor_last, synced_at, adopted_at)\n" +
            "VALUES (@TenantId, @AppType, @Prefix, @Year, @After, @VendorLast, @Now, @AdoptedAt)\n" +
            "ON CONFLICT (tenant_id, app_type, prefix, year) DO UPDATE SET last_seq=@After, vendor_last=@VendorLast, synced_at=@Now,\n" +
            "       adopted_at=COALESCE(@AdoptedAt, einvoice_series.adopted_at), conflict_at=NULL, conflict_vendor_last=NULL",
            new
            {
                TenantId = tenantId, AppType = appType, Prefix = prefix, Year = year, After = Math.Max(local, vendorLast),
                VendorLast = vendorLast, Now = now, AdoptedAt = adopt ? now : (DateTimeOffset?)null,
            }, cancellationToken: ct)).ConfigureAwait(false);
        return new EInvoiceSeriesSyncResult(EInvoiceSeriesSyncKind.Ok, local, vendorLast, Math.Max(local, vendorLast), adopt ? null : NothingToAdoptMessage);
    }
    /// <summary>
    /// Example: prefix MPA and year 2026 give MPA2026. D4 pads years below 1000 with leading zeros.
    /// </summary>
    public static string SeriesKey(string prefix, int year) =>
        prefix + year.ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 1 becomes 000000001. Values longer than nine digits are not cut; the text just
    /// grows longer.
    /// </summary>
    public static string FormatSequence(long sequence) =>
        sequence.ToString("D9", CultureInfo.InvariantCulture);

    /// <summary>
    /// Çağıranın transaction'ında sıradaki numarayı ayırır. Seri devralma onayı bekliyor ya da çakışmalıysa
    /// numara verilmez (null).
    /// </summary>
    public static async Task<string?> AllocateAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, int appType, string prefix, int year, CancellationToken ct)
    {
        // Insert-if-missing, the read and the increment with RETURNING all run on the caller's
        // connection and transaction, so a rollback also undoes the increment.
        var key = new { TenantId = tenantId, AppType = appType, Prefix = prefix, Year = year };
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO einvoice_series (tenant_id, app_type, prefix, year, last_seq)\n" +
            "VALUES (@TenantId, @AppType, @Prefix, @Year, 0)\n" +
            "ON CONFLICT (tenant_id, app_type, prefix, year) DO NOTHING",
            key, tx, cancellationToken: ct)).ConfigureAwait(false);
        // The insert above guarantees the row exists, so QuerySingleAsync always finds exactly one
        // row here.
        var row = await conn.QuerySingleAsync<EInvoiceSeriesRow>(new CommandDefinition(
            "SELECT last_seq AS LastSeq, vendor_last AS VendorLast, conflict_at AS ConflictAt\n" +
            "  FROM einvoice_series WHERE tenant_id=@TenantId AND app_type=@AppType AND prefix=@Prefix AND year=@Year",
            key, tx, cancellationToken: ct)).ConfigureAwait(false);
        // A blocked series returns null before the counter moves.
        if (row.NeedsAdoption || row.HasConflict) return null;
        // The result is the counter after the increment, so a fresh series yields 1.
        var next = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "UPDATE einvoice_series SET last_seq=last_seq+1\n" +
            " WHERE tenant_id=@TenantId AND app_type=@AppType AND prefix=@Prefix AND year=@Year\n" +
            "RETURNING last_seq",
            key, tx, cancellationToken: ct)).ConfigureAwait(false);
        return SeriesKey(prefix, year) + FormatSequence(next);
    }
}
