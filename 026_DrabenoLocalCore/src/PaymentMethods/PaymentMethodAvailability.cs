using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.PaymentMethods;

/// <summary>Sales-surface visibility per davranis_sinifi, shaped like the old (TipId) method-type table.</summary>
public static class PaymentMethodAvailability
{
    /// <summary>
    /// Group method rows by behavior class and compute sales-surface visibility per class:
    /// chosen Ad (prefer POS-visible), Goster = any active, POS/iade/gider/cari = any active row flagged.
    /// </summary>
    public static async Task<IReadOnlyList<PaymentMethodVisibility>> LoadAsync(IDbConnection conn, IDbTransaction? tx,
        SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        // Flags come back as integers through dialect.BoolAsInt so they bind to the long fields on
        // every dialect. Because rows are sorted by sira, the g.First() fallback takes the
        // lowest-sira row of a class.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition($@"SELECT kod AS Kod, davranis_sinifi AS DavranisSinifi, ad AS Ad,
       {dialect.BoolAsInt("aktif")} AS Aktif, {dialect.BoolAsInt("pos_visible")} AS PosVisible,
       {dialect.BoolAsInt("iade_visible")} AS IadeVisible, {dialect.BoolAsInt("gider_visible")} AS GiderVisible,
       {dialect.BoolAsInt("cari_visible")} AS CariVisible
  FROM odeme_yontemleri
 WHERE tenant_id=@TenantId
 ORDER BY sira", new { TenantId = tenantId }, transaction: tx, cancellationToken: ct))).AsList();

        // codebase-review: Harita E2 — POS seçim kümesi (cash/card/voucher) ile TAM aynı tek
        // tanım (OkcDisiPolicy.LoadSaleKodsAsync). Eskiden burada ayrı bir sorgu vardı; aynı mantık
        // iki yerde yaşayabilirdi.
        var okcDisiKods = await OkcDisiPolicy.LoadSaleKodsAsync(conn, tx, tenantId, ct);
        // Grouping is ordinal, so classes that differ only in case become separate groups. The
        // guard below matches them only against upper-cased input.
        return rows.GroupBy(r => r.DavranisSinifi, StringComparer.Ordinal).Select(g =>
        {
            // Prefer an active POS-visible row's ad that is not an OKC-DISI sale kod, then any
            // active POS-visible row's ad, then the group's first row's ad.
            var active = g.Where(r => r.Aktif == 1).ToList();
            var ad = active.FirstOrDefault(r => r.PosVisible == 1 && !okcDisiKods.Contains(r.Kod))?.Ad
                     ?? active.FirstOrDefault(r => r.PosVisible == 1)?.Ad
                     ?? g.First().Ad;
            // Goster is true when at least one row of the class is active. Each surface flag
            // counts only active rows, so a disabled row flagged pos_visible never makes its class
            // POS-visible. A class with no active rows still gets an Ad through the first-row
            // fallback.
            return new PaymentMethodVisibility(g.Key, ad, active.Count > 0, active.Any(r => r.PosVisible == 1),
                active.Any(r => r.IadeVisible == 1), active.Any(r => r.GiderVisible == 1), active.Any(r => r.CariVisible == 1));
        }).ToList();
    }

    /// <summary>
    /// Server-side guard: returns the behavior class of an INACTIVE method among the given
    /// behaviors, or null when every given behavior is active / unknown.
    /// Catches sales/returns/expenses posted under a method disabled in Ödeme Yöntemleri — the
    /// POS filter alone is client-side and removable. Callers turn a non-null result into
    /// <see cref="InactiveResult"/>.
    /// </summary>
    public static async Task<string?> FindInactiveAsync(IDbConnectionFactory factory, SqlDialect dialect,
        string tenantId, IEnumerable<string> behaviors, CancellationToken ct)
    {
        // Blank entries are dropped, and the rest are trimmed, upper-cased and deduplicated. For
        // example, " nakit ", "NAKIT" and "" reduce to a single check for NAKIT.
        var wanted = behaviors.Where(b => !string.IsNullOrWhiteSpace(b))
            .Select(b => b.Trim().ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToList();
        // An empty request returns before any connection is opened.
        if (wanted.Count == 0) return null;
        using var conn = factory.Create();
        conn.Open();
        var rows = await LoadAsync(conn, null, dialect, tenantId, ct);
        foreach (var behavior in wanted)
        {
            // A class counts as inactive only when none of its rows is active. One disabled kod
            // does not trip the guard while another kod of the same class is still active. The
            // first failing class in input order is returned.
            var row = rows.FirstOrDefault(x => string.Equals(x.Behavior, behavior, StringComparison.Ordinal));
            if (row is not null && !row.Active) return behavior; // row absent = unknown behavior, not "inactive"
        }
        return null;
    }

    /// <summary>
    /// Uniform response for the inactive-method guard: 400, a TR message stating the method is
    /// disabled and how to re-enable it, machine code PAYMENT_METHOD_INACTIVE, and the behavior
    /// class in <c>field</c> so the client can name the method.
    /// </summary>
    public static IResult InactiveResult(string behavior) => Results.BadRequest(new
    {
        error = "Bu ödeme yöntemi pasif (Ayarlar › Ödeme Yöntemleri). Yöntemi yeniden aktifleştirin ya da başka bir yöntem seçin.",
        code = "PAYMENT_METHOD_INACTIVE",
        field = behavior,
    });

    /// <summary>Load method rows from odeme_yontemleri in cashier order.</summary>
    private static async Task<IReadOnlyList<OptionRow>> LoadRowsAsync(IDbConnection conn, IDbTransaction? tx,
        SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        // kod breaks ties between equal sira values, so the cashier order stays stable.
        var rows = await conn.QueryAsync<OptionRow>(new CommandDefinition($@"SELECT kod AS Kod, ad AS Ad, davranis_sinifi AS DavranisSinifi, sira AS Sira,
       {dialect.BoolAsInt("aktif")} AS Aktif, {dialect.BoolAsInt("pos_visible")} AS PosVisible,
       {dialect.BoolAsInt("okc_disi")} AS OkcDisi
  FROM odeme_yontemleri
 WHERE tenant_id=@TenantId
 ORDER BY sira, kod", new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// the active, POS-visible sale kodlar as concrete per-channel choices
    /// (kod keyed; Ad is per-tenant owner data), each flagged when it is an OKC-DISI sale kod.
    /// </summary>
    public static async Task<IReadOnlyList<PaymentMethodOption>> LoadPosOptionsAsync(IDbConnection conn,
        IDbTransaction? tx, SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        var okcDisiKods = await OkcDisiPolicy.LoadSaleKodsAsync(conn, tx, tenantId, ct);
        var rows = await LoadRowsAsync(conn, tx, dialect, tenantId, ct);
        // Only rows that are both active and POS-visible become options. Inactive or hidden kodlar
        // are dropped rather than flagged.
        return rows.Where(r => r.Aktif == 1 && r.PosVisible == 1)
            .Select(r => new PaymentMethodOption(r.Kod, r.Ad, r.DavranisSinifi, r.Sira, okcDisiKods.Contains(r.Kod)))
            .ToList();
    }

    /// <summary>
    /// fail-closed check that each selected
    /// payment channel's kod is one the owner actually offers. <paramref name="legs"/> are
    /// (behavior class, selected kod — null/blank when the leg has none) pairs: a posted kod must
    /// (1) be a known method, (2) be active, (3) be POS-visible, and (4) actually be the class
    /// being charged — e.g. a cash (NAKIT) leg cannot settle through a card (KREDI_KARTI) kod.
    /// Returns null when every present kod passes, else a uniform 400 naming the offending kod
    /// (see <see cref="InactiveResult"/>).
    /// </summary>
    public static async Task<IResult?> ValidateSelectedKodsAsync(IDbConnectionFactory factory, SqlDialect dialect,
        string tenantId, IEnumerable<(string Behavior, string? Kod)> legs, CancellationToken ct)
    {
        // Legs without a kod are skipped entirely, and their behavior is not checked. If every leg
        // is blank, the method returns null.
        var selected = legs.Where(l => !string.IsNullOrWhiteSpace(l.Kod)).ToList();
        if (selected.Count == 0) return null;
        using var conn = factory.Create();
        conn.Open();
        var rows = await LoadRowsAsync(conn, null, dialect, tenantId, ct);
        foreach (var (behaviorRaw, kodRaw) in selected)
        {
            // The kod is trimmed but not case-folded, so it must match the stored kod exactly
            // under ordinal comparison.
            var wanted = kodRaw!.Trim();
            var row = rows.FirstOrDefault(r => string.Equals(r.Kod, wanted, StringComparison.Ordinal));
            if (row is null) // codebase-review: the method is gone (deleted since the POS screen loaded)
                return Results.BadRequest(new
                {
                    error = "Seçilen ödeme yöntemi bulunamadı (Ayarlar › Ödeme Yöntemleri). Ödeme ekranını kapatıp yeniden açın.",
                    code = "PAYMENT_METHOD_UNKNOWN", field = wanted,
                });
            // codebase-review: an owner who disables a method mid-shift while the cashier's POS
            // page is still open must not keep accepting sales through the stale client catalog —
            // the rejection is the machine signal the page refreshes on (InactiveResult), exactly
            // like its other-device twin FindInactiveAsync's lock.
            if (row.Aktif != 1) return InactiveResult(row.DavranisSinifi);
            // Checks run as unknown, inactive, not-on-POS, then behavior mismatch. The first
            // failing leg decides the response, and the inactive response names the row's class
            // rather than the posted kod.
            if (row.PosVisible != 1)
                return Results.BadRequest(new
                {
                    error = "Bu ödeme yöntemi kasada kapalı (Ayarlar › Ödeme Yöntemleri › POS).",
                    code = "PAYMENT_METHOD_NOT_ON_POS", field = wanted,
                });
            // Turns " nakit " into "NAKIT". A null behavior stays null, never equals the row's
            // class, and so yields BEHAVIOR_MISMATCH.
            var behavior = behaviorRaw?.Trim().ToUpperInvariant();
            if (!string.Equals(row.DavranisSinifi, behavior, StringComparison.Ordinal))
                return Results.BadRequest(new
                {
                    error = "Seçilen ödeme yöntemi bu ödeme türüne ait değil.",
                    code = "PAYMENT_METHOD_BEHAVIOR_MISMATCH", field = wanted, expected = behaviorRaw,
                });
        }
        return null;
    }

    private sealed record Row(string Kod, string DavranisSinifi, string Ad, long Aktif, long PosVisible,
        long IadeVisible, long GiderVisible, long CariVisible);

    private sealed record OptionRow(string Kod, string Ad, string DavranisSinifi, long Sira, long Aktif,
        long PosVisible, long OkcDisi);
}
