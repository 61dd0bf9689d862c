using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.DeviceSdk.PriceLabelScale;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>Product ↔ scale PLU assignment management for product_scale_assignments and
/// products.scale_enabled/scale_plu/scale_tare_grams. <see cref="SetForProductAsync"/> atomically diffs the
/// desired set against the current rows and enqueues jobs per actual change; it FAILS CLOSED (no DB change)
/// when an assignment has no valid PLU (neither explicit nor the card's scale_plu) or when a PLU is already
/// used by another product on the same scale. <see cref="RemoveAllForProductAsync"/> backs the card-delete
/// coupling.</summary>
public sealed class ProductScaleAssignmentRepository
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly ScaleSyncEnqueuer _enqueuer;

    public ProductScaleAssignmentRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        ScaleSyncEnqueuer enqueuer)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _enqueuer = enqueuer;
    }

    /// <summary>Assignments of a product (joined with scale names), ordered by scale name.</summary>
    public async Task<IReadOnlyList<ProductScaleAssignmentRow>> ListForProductAsync(string tenantId,
        string productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await SafeListQuery.QueryListSafeAsync<ProductScaleAssignmentRow>(conn, new CommandDefinition(
            "SELECT a.id AS \"Id\", a.tenant_id AS \"TenantId\", a.product_id AS \"ProductId\",\r\n"
            + "       a.scale_id AS \"ScaleId\", d.name AS \"ScaleName\", a.plu AS \"Plu\", a.enabled AS \"Enabled\"\r\n"
            + "  FROM product_scale_assignments a\r\n"
            + "  JOIN scale_devices d ON d.id = a.scale_id\r\n"
            + " WHERE a.tenant_id=@TenantId AND a.product_id=@ProductId\r\n"
            + " ORDER BY d.name", new { TenantId = tenantId, ProductId = productId }, cancellationToken: ct));
        return rows;
    }

    /// <summary>Atomic set: product-level scale fields updated, the card's PLU filled in when it has none, then
    /// the assignment set is diffed and each actual change enqueues a command. Returns the enqueued job ids (0..n).</summary>
    public async Task<IReadOnlyList<string>> SetForProductAsync(string tenantId, string branchId,
        string productId, SetProductScaleAssignmentsRequest req, string? createdBy, CancellationToken ct)
    {
        // This check runs before any DB work because the ToDictionary below would throw on a
        // repeated ScaleId. Ids are compared ordinally, so "S1" and "s1" count as different
        // scales.
        var scaleIds = new HashSet<string>(StringComparer.Ordinal);
        // When the scale is disabled the assignments are ignored entirely, so duplicates are not
        // rejected.
        if (req.ScaleEnabled)
        {
            foreach (var a in req.Assignments)
            {
                if (!scaleIds.Add(a.ScaleId))
                {
                    throw new ScaleConfigException("SCALE_INVALID_CONFIG",
                        "Aynı terazi birden fazla kez atanamaz.");
                }
            }
        }

        var now = _clock.GetUtcNow();
        var jobIds = new List<string>();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Every write and every enqueued job shares tx, so any exception below undoes all of them,
        // queued jobs included.
        try
        {
            // Card must exist in this tenant (not soft-deleted).
            var product = await conn.QuerySingleOrDefaultAsync<(string Id, string? ScalePlu)?>(new CommandDefinition(
                "SELECT id, scale_plu FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = productId, TenantId = tenantId }, tx, cancellationToken: ct));
            if (product is null)
            {
                throw new ScaleConfigException("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
            }
            // This is null when scale_plu is missing or outside 1..999999; otherwise it is
            // canonical, e.g. "00077" gives "77".
            var cardPlu = CanonicalPlu(product.Value.ScalePlu);

            // Resolve + validate every desired row BEFORE writing (fail closed: no PLU may be silently invented).
            var resolved = new List<ScaleAssignmentInput>(req.Assignments.Count);
            if (req.ScaleEnabled)
            {
                foreach (var a in req.Assignments)
                {
                    // An explicit PLU wins. A blank one falls back to the card's PLU, e.g. Plu " "
                    // with card "0012" gives "12".
                    var plu = string.IsNullOrWhiteSpace(a.Plu) ? cardPlu : CanonicalPlu(a.Plu);
                    // Both sources are invalid, so this throws before anything is written.
                    if (plu is null)
                    {
                        throw new ScaleConfigException("SCALE_INVALID_PLU",
                            "Geçersiz PLU: '" + (!string.IsNullOrWhiteSpace(a.Plu) ? a.Plu : product.Value.ScalePlu ?? "(boş)")
                            + "'. 1–999999 arası sayı olmalı; atama PLU'su boş bırakılırsa ürün kartındaki Terazi PLU kullanılır.");
                    }
                    resolved.Add(new ScaleAssignmentInput(a.ScaleId, plu, a.Enabled));
                }
            }

            // 1) Product-level fields.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE products SET scale_enabled=@Enabled, scale_tare_grams=@Tare, updated_at=@Now, row_version=row_version+1\r\n"
                + " WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = productId, TenantId = tenantId, Enabled = req.ScaleEnabled ? 1 : 0,
                      Tare = req.TareGrams, Now = now }, tx, cancellationToken: ct));

            // 2) When the card has no valid PLU, adopt the first enabled (else first) desired PLU as the card's
            // scale_plu, unless another card already uses it.
            if (cardPlu is null)
            {
                // The first enabled PLU is taken, else the first one. For example,
                // [(S1,"5",off),(S2,"9",on)] gives "9". Nothing is resolved when the scale is
                // disabled, so nothing is adopted.
                var target = resolved.FirstOrDefault(r => r.Enabled)?.Plu ?? resolved.FirstOrDefault()?.Plu;
                if (target is not null)
                {
                    // Canonical comparison: scale_plu is free text while desired PLUs are canonical;
                    // `ltrim(scale_plu,'0') = @Plu` treats '00077' and '77' as the same PLU.
                    var dup = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM products\r\n"
                        + " WHERE tenant_id=@TenantId AND id<>@Id AND deleted_at IS NULL AND ltrim(scale_plu, '0') = @Plu",
                        new { TenantId = tenantId, Id = productId, Plu = target }, tx, cancellationToken: ct));
                    // If another card already holds the PLU, this card keeps no PLU and the
                    // request still goes on.
                    if (dup == 0)
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE products SET scale_plu=@Plu WHERE id=@Id AND tenant_id=@TenantId",
                            new { Id = productId, TenantId = tenantId, Plu = target }, tx, cancellationToken: ct));
                    }
                }
            }

            // 3) Assignment rows: diff current vs desired per scale.
            var current = (await conn.QueryAsync<(string Id, string ScaleId, string Plu)>(new CommandDefinition(
                "SELECT id, scale_id, plu FROM product_scale_assignments WHERE tenant_id=@TenantId AND product_id=@ProductId",
                new { TenantId = tenantId, ProductId = productId }, tx, cancellationToken: ct))).ToList();
            // When disabled, desired is empty, so every current row is deleted and gets a Delete
            // job.
            var desired = req.ScaleEnabled
                ? resolved.ToDictionary(a => a.ScaleId, a => a, StringComparer.Ordinal)
                : new Dictionary<string, ScaleAssignmentInput>(StringComparer.Ordinal);

            // 3a) Removed assignments → delete row + enqueue delete (so the scale forgets the product).
            foreach (var cur in current)
            {
                // Scales still desired are kept here; PLU and enabled changes are handled in 3b.
                if (desired.ContainsKey(cur.ScaleId))
                {
                    continue;
                }
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM product_scale_assignments WHERE id=@Id",
                    new { Id = cur.Id }, tx, cancellationToken: ct));
                // The job carries the stored PLU, so the scale deletes the number it actually
                // holds. A null id means no job and is not returned.
                var jid = await _enqueuer.EnqueueOneAsync(conn, tx, tenantId, branchId, cur.ScaleId, productId, cur.Plu,
                    ScaleSyncOperation.Delete, createdBy, now, ct);
                if (jid is not null)
                {
                    jobIds.Add(jid);
                }
            }

            // 3b) Added / changed assignments.
            var currentByScale = current.ToDictionary(c => c.ScaleId, c => c, StringComparer.Ordinal);
            // A throw in this loop also rolls back the deletes and jobs from 3a.
            foreach (var (scaleId, input) in desired)
            {
                // Scale must exist in tenant and not soft-deleted.
                var scaleRow = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM scale_devices WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Id = scaleId, TenantId = tenantId }, tx, cancellationToken: ct));
                if (scaleRow == 0)
                {
                    throw new ScaleConfigException("SCALE_NOT_FOUND", "Atanmak istenen terazi bulunamadı.");
                }
                // Within-scale unique: reject duplicate plu on the SAME scale (never silently dedupe).
                var dup = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM product_scale_assignments\r\n"
                    + " WHERE scale_id=@ScaleId AND plu=@Plu AND product_id<>@ProductId",
                    new { ScaleId = scaleId, Plu = input.Plu, ProductId = productId }, tx, cancellationToken: ct));
                // This product's own rows are excluded, so re-saving the same PLU passes. Any
                // other product holding it aborts the whole request.
                if (dup > 0)
                {
                    throw new ScaleConfigException("SCALE_PLU_DUPLICATE",
                        "PLU " + input.Plu + " bu teraride başka bir ürüne atanmış.");
                }

                if (currentByScale.TryGetValue(scaleId, out var cur))
                {
                    // PLUs are compared as exact text; both sides are expected to be canonical
                    // digits.
                    if (!string.Equals(cur.Plu, input.Plu, StringComparison.Ordinal))
                    {
                        // PLU changed: delete old on scale, insert new (explicit remove, then create).
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE product_scale_assignments SET plu=@Plu, enabled=@Enabled, updated_at=@Now WHERE id=@Id",
                            new { Id = cur.Id, Plu = input.Plu, Enabled = input.Enabled ? 1 : 0, Now = now },
                            tx, cancellationToken: ct));
                        // Two jobs are queued in this order: remove the old PLU, then create the
                        // new one.
                        var removeJid = await _enqueuer.EnqueueOneAsync(conn, tx, tenantId, branchId, scaleId,
                            productId, cur.Plu, ScaleSyncOperation.Delete, createdBy, now, ct);
                        if (removeJid is not null)
                        {
                            jobIds.Add(removeJid);
                        }
                        var upsertJid = await _enqueuer.EnqueueOneAsync(conn, tx, tenantId, branchId, scaleId,
                            productId, input.Plu, ScaleSyncOperation.Upsert, createdBy, now, ct);
                        if (upsertJid is not null)
                        {
                            jobIds.Add(upsertJid);
                        }
                    }
                    else
                    {
                        // When the PLU is unchanged, the row is rewritten and an EnableState job
                        // is queued on every save, even if Enabled did not change.
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE product_scale_assignments SET enabled=@Enabled, updated_at=@Now WHERE id=@Id",
                            new { Id = cur.Id, Enabled = input.Enabled ? 1 : 0, Now = now },
                            tx, cancellationToken: ct));
                        var enableJid = await _enqueuer.EnqueueOneAsync(conn, tx, tenantId, branchId, scaleId,
                            productId, input.Plu,
                            ScaleSyncOperation.EnableState,
                            createdBy, now, ct);
                        if (enableJid is not null)
                        {
                            jobIds.Add(enableJid);
                        }
                    }
                }
                else
                {
                    // New assignment.
                    var assignmentId = Ulid.NewUlid(now).ToString();
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO product_scale_assignments\r\n"
                        + "  (id, tenant_id, product_id, scale_id, plu, enabled, created_at, updated_at)\r\n"
                        + "VALUES (@Id, @TenantId, @ProductId, @ScaleId, @Plu, @Enabled, @Now, @Now)",
                        new { Id = assignmentId, TenantId = tenantId, ProductId = productId,
                              ScaleId = scaleId, Plu = input.Plu, Enabled = input.Enabled ? 1 : 0, Now = now },
                        tx, cancellationToken: ct));
                    var jid = await _enqueuer.EnqueueOneAsync(conn, tx, tenantId, branchId, scaleId,
                        productId, input.Plu, ScaleSyncOperation.Upsert, createdBy, now, ct);
                    if (jid is not null)
                    {
                        jobIds.Add(jid);
                    }
                }
            }

            // The job ids are returned only after commit; on any failure the caller gets the
            // exception instead.
            tx.Commit();
            return jobIds;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Card-delete coupling helper: removes every assignment row and enqueues a delete command per
    /// row. Must run INSIDE the caller's transaction so the coupling is atomic.</summary>
    public async Task<IReadOnlyList<string>> RemoveAllForProductAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string branchId, string productId, string? createdBy, CancellationToken ct)
    {
        // One timestamp is used for all jobs from this call. The caller owns tx, so commit and
        // rollback happen there.
        var now = _clock.GetUtcNow();
        var jobIds = new List<string>();
        var rows = (await conn.QueryAsync<(string Id, string ScaleId, string Plu)>(new CommandDefinition(
            "SELECT id, scale_id, plu FROM product_scale_assignments WHERE tenant_id=@TenantId AND product_id=@ProductId",
            new { TenantId = tenantId, ProductId = productId }, transaction: tx, cancellationToken: ct))).ToList();
        // With zero rows nothing is written and an empty list is returned.
        foreach (var row in rows)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM product_scale_assignments WHERE id=@Id",
                new { Id = row.Id }, transaction: tx, cancellationToken: ct));
            var jid = await _enqueuer.EnqueueOneAsync(conn, tx, tenantId, branchId, row.ScaleId, productId,
                row.Plu, ScaleSyncOperation.Delete, createdBy, now, ct);
            if (jid is not null)
            {
                jobIds.Add(jid);
            }
        }
        return jobIds;
    }

    /// <summary>True when <paramref name="plu"/> is a valid numeric PLU (1..999999).</summary>
    public static bool IsValidPlu(string? plu)
    {
        if (string.IsNullOrWhiteSpace(plu))
        {
            return false;
        }
        // This rejects non-numeric text and values beyond the int range. Surrounding whitespace is
        // accepted by default.
        if (!int.TryParse(plu, out var n))
        {
            return false;
        }
        // Zero, negative values and 1000000 or more are rejected.
        return n is >= 1 and <= 999999;
    }

    /// <summary>Canonical PLU text: '00077' and '77' are the SAME numeric PLU, so the durable row stores the
    /// canonical digits (invalid ⇒ null, same result as IsValidPlu).</summary>
    public static string? CanonicalPlu(string? plu) => IsValidPlu(plu)
        ? int.Parse(plu!.Trim(), System.Globalization.CultureInfo.InvariantCulture)
            .ToString(System.Globalization.CultureInfo.InvariantCulture)
        : null;
}
