/*
 * Bulk-assigns a tenant's active, weighted, non-deleted products to one scale inside a single
 * database transaction, and reports counts of what happened. AssignAsync validates the scope,
 * confirms the scale exists and loads the candidates through LoadCandidatesAsync. It then walks
 * the candidates in name order and either skips them, re-enables an existing assignment, or
 * inserts a new one with the product's own PLU or one taken from the locked PLU sequence. Each
 * write also flags the product through EnableProductAsync. A dry run performs the same writes and
 * then rolls them back, so its counts match a real run.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Toplu terazi–ürün ataması. Tenant'ın kapsamla ('ALL' / 'CATEGORIES') eşleşen ağırlıklı (is_weighted=1),
/// aktif ürünleri terazi kataloğuna alınır. Yeni PLU'lar PLU ardışıklığından verilir; başka ürünün kullandığı
/// PLU'ya sahip ürünler atlanır. Atama yapılmışsa terazi için FULL_SYNC işi kuyruğa eklenir.
/// </summary>
public sealed class ScaleBulkAssignmentRepository
{
    /// <summary>
    /// Scope values are compared after trimming and upper-casing, so " all " from a caller matches
    /// this constant.
    /// </summary>
    public const string ScopeAll = "ALL";
    public const string ScopeCategories = "CATEGORIES";

    /// <summary>
    /// Caps ConflictSamples only; SkippedPluConflict still counts every conflict.
    /// </summary>
    private const int ConflictSampleLimit = 10;

    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;

    public ScaleBulkAssignmentRepository(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task<ScaleBulkAssignResult> AssignAsync(
        string tenantId, string branchId, string scaleId, ScaleBulkAssignRequest req, string? createdBy, CancellationToken ct)
    {
        var scope = (req.Scope ?? string.Empty).Trim().ToUpperInvariant();
        // Blank ids are dropped, the rest trimmed and de-duplicated ordinally, so [" a", "a", ""]
        // becomes ["a"].
        var categoryIds = (req.CategoryIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).ToList();
        // Validation runs before any connection is opened, so bad input never starts a
        // transaction.
        if (scope != ScopeAll && scope != ScopeCategories)
        {
            throw new ScaleConfigException("SCALE_INVALID_CONFIG", "Kapsam 'ALL' ya da 'CATEGORIES' olmalı.");
        }
        if (scope == ScopeCategories && categoryIds.Count == 0)
        {
            throw new ScaleConfigException("SCALE_INVALID_CONFIG", "En az bir kategori seçin.");
        }

        // One timestamp is shared by every row written and by each ULID, so the whole batch
        // carries the same created_at/updated_at.
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The existence check is tenant-scoped and ignores soft-deleted scales; throwing here
            // lands in the catch below, which rolls back.
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM scale_devices WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = scaleId, TenantId = tenantId }, tx, cancellationToken: ct));
            if (exists == 0)
            {
                throw new ScaleConfigException("SCALE_NOT_FOUND", "Terazi bulunamadı.");
            }

            var candidates = await LoadCandidatesAsync(conn, tx, tenantId, scope, categoryIds, ct);

            // Mevcut atamalar (enabled=0 dahil) — devrede olanlar atlanır, devre dışı olanlar etkinleştirilir.
            var existing = (await conn.QueryListSafeAsync<ExistingAssignment>(new CommandDefinition(
                    """
                    SELECT id AS "Id", product_id AS "ProductId", plu AS "Plu", enabled AS "Enabled"
                      FROM product_scale_assignments
                     WHERE tenant_id=@TenantId AND scale_id=@ScaleId
                    """,
                    new { TenantId = tenantId, ScaleId = scaleId }, tx, cancellationToken: ct)))
                .ToDictionary(a => a.ProductId, StringComparer.Ordinal);

            // Terazideki bilinen PLU'lar (boşlukları doldururken çakışmayı önle).
            var pluOwner = new Dictionary<string, string>(StringComparer.Ordinal);
            // TryAdd keeps the first product seen for a PLU. Falling back to the raw PLU when it
            // has no canonical form still reserves that value.
            foreach (var existingAssignment in existing.Values)
            {
                var p = ProductScaleAssignmentRepository.CanonicalPlu(existingAssignment.Plu) ?? existingAssignment.Plu;
                pluOwner.TryAdd(p, existingAssignment.ProductId);
            }

            // Locking the sequence only when a candidate lacks a PLU means runs where every
            // product already has a PLU never take that lock.
            ScalePluAllocator? allocator = null;  // boş PLU'lar gerçekten lazım olunca kilitlenip yüklenir
            int assigned = 0, already = 0, allocated = 0, conflicts = 0, exhausted = 0;
            var conflictSamples = new List<string>();

            foreach (var candidate in candidates)
            {
                // An existing row is kept as is, PLU included, and is not checked against
                // pluOwner; re-enabling it counts toward assigned, not already.
                if (existing.TryGetValue(candidate.Id, out var prior))
                {
                    // Both the assignment and the product flag must be 1 to skip; for example
                    // enabled=1 with scale_enabled=0 still falls through and is re-enabled.
                    if (prior.Enabled == 1 && candidate.ScaleEnabled == 1)
                    {
                        already++;
                        continue;
                    }
                    // Devre dışı/pasif koşulu bozulmuşsa — sakla (PLU korunur), etkinleştir.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE product_scale_assignments SET enabled=1, updated_at=@Now WHERE id=@Id",
                        new { Id = prior.Id, Now = now }, tx, cancellationToken: ct));
                    // Passing null keeps the product's current scale_plu because of the COALESCE
                    // in EnableProductAsync.
                    await EnableProductAsync(conn, tx, tenantId, candidate.Id, null, now, ct);
                    assigned++;
                    continue;
                }

                // A missing or non-canonical product PLU leads to allocation from the sequence.
                var plu = ProductScaleAssignmentRepository.CanonicalPlu(candidate.ScalePlu);
                var newPlu = false;
                if (plu is null)
                {
                    if (allocator is null)  // ilk boş PLU — PLU ardışıklığını kilitle
                    {
                        var seed = await ScalePluSequence.LockAsync(conn, tx, tenantId, now, ct);
                        // The allocator is created once per call and reused, so later Next() calls
                        // continue from where earlier ones stopped.
                        allocator = await ScalePluAllocator.LoadAsync(conn, tx, tenantId, 5, ct, seed);
                    }
                    plu = allocator.Next();
                    // A null from Next() means no free PLU was available; the product is skipped
                    // and counted, and the loop continues.
                    if (plu is null)
                    {
                        exhausted++;
                        continue;
                    }
                    newPlu = true;
                }
                // The PLU belonging to the same product is not a conflict, so re-running with
                // unchanged data never blocks a product on its own PLU.
                if (pluOwner.TryGetValue(plu, out var owner) && !string.Equals(owner, candidate.Id, StringComparison.Ordinal))
                {
                    conflicts++;
                    if (conflictSamples.Count < ConflictSampleLimit)
                    {
                        conflictSamples.Add($"{candidate.Name} (PLU {plu})");
                    }
                    continue;
                }

                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO product_scale_assignments
                      (id, tenant_id, product_id, scale_id, plu, enabled, created_at, updated_at)
                    VALUES (@Id, @TenantId, @ProductId, @ScaleId, @Plu, 1, @Now, @Now)
                    """,
                    new { Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, ProductId = candidate.Id, ScaleId = scaleId, Plu = plu, Now = now },
                    tx, cancellationToken: ct));
                // Only allocated PLUs are written back to the product; a product that brought its
                // own PLU keeps its stored value.
                await EnableProductAsync(conn, tx, tenantId, candidate.Id, newPlu ? plu : null, now, ct);
                if (newPlu)
                {
                    // The sequence is advanced only after the insert succeeds inside the same
                    // transaction, so a rollback undoes both.
                    await ScalePluSequence.AdvanceAsync(conn, tx, tenantId, plu, now, ct);
                    allocated++;
                }
                // Recording the owner makes a later candidate with the same PLU in this batch a
                // conflict.
                pluOwner[plu] = candidate.Id;
                assigned++;
            }

            string? jobId = null;
            // No sync job is queued when nothing changed or on a dry run; jobId then stays null.
            if (assigned > 0 && !req.DryRun)
            {
                var jobIds = await ScaleSyncHooks.EnqueueFullSyncForScalesAsync(
                    conn, tx, tenantId, branchId, new[] { scaleId }, createdBy, now, ct);
                jobId = jobIds.FirstOrDefault();
            }

            // A dry run rolls back, discarding the inserts, product updates and sequence advances
            // that produced the counts.
            if (req.DryRun) { tx.Rollback(); }
            else { tx.Commit(); }

            return new ScaleBulkAssignResult(
                req.DryRun, candidates.Count, already, assigned, allocated, conflicts, conflictSamples, exhausted, jobId);
        }
        catch
        {
            // Any failure, including cancellation or SCALE_NOT_FOUND, rolls back everything before
            // rethrowing.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Ordering by name and then id makes the candidate order, and with it which product gets which
    /// allocated PLU, repeatable for the same data.
    /// </summary>
    private static async Task<List<Candidate>> LoadCandidatesAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string scope, IReadOnlyList<string> categoryIds, CancellationToken ct)
    {
        const string allSql = """
            SELECT p.id AS "Id", p.name AS "Name", p.scale_plu AS "ScalePlu", p.scale_enabled AS "ScaleEnabled"
              FROM products p WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1 AND p.is_weighted=1 ORDER BY p.name, p.id
            """;
        // The recursive CTE adds every non-deleted descendant of the chosen categories; UNION
        // removes duplicates, so a category reached twice is not walked again. Dapper expands IN
        // @CategoryIds into a parameter list.
        const string catSql = """
            WITH RECURSIVE cat(id) AS (
                SELECT id FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @CategoryIds
                UNION
                SELECT c.id FROM categories c JOIN cat ON c.parent_id = cat.id
                 WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
            )
            SELECT p.id AS "Id", p.name AS "Name", p.scale_plu AS "ScalePlu", p.scale_enabled AS "ScaleEnabled"
              FROM products p WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1 AND p.is_weighted=1
               AND p.category_id IN (SELECT id FROM cat)
             ORDER BY p.name, p.id
            """;
        // The CategoryIds argument is passed in both scopes; the ALL query does not reference it.
        return await conn.QueryListSafeAsync<Candidate>(new CommandDefinition(
            scope == ScopeAll ? allSql : catSql, new { TenantId = tenantId, CategoryIds = categoryIds },
            tx, cancellationToken: ct));
    }

    /// <summary>
    /// Sets scale_enabled and bumps row_version on every call, even when the product was already
    /// enabled, so other readers see the product as changed.
    /// </summary>
    private static Task EnableProductAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string productId, string? newPlu, DateTimeOffset now, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE products
               SET scale_enabled=1, scale_plu=COALESCE(@Plu, scale_plu), updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId
            """,
            new { Id = productId, TenantId = tenantId, Plu = newPlu, Now = now }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Row shape for the candidate queries; ScaleEnabled is a long because the flag is read as a
    /// database integer, compared against 1.
    /// </summary>
    private sealed class Candidate
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ScalePlu { get; set; }
        public long ScaleEnabled { get; set; }
    }

    /// <summary>
    /// Row shape for this scale's assignments, including disabled ones; the dictionary built from
    /// it is keyed by ProductId.
    /// </summary>
    private sealed class ExistingAssignment
    {
        public string Id { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string Plu { get; set; } = string.Empty;
        public long Enabled { get; set; }
    }
}

/// <param name="Scope">'ALL' ya da 'CATEGORIES'.</param>
/// <param name="CategoryIds">Scope=CATEGORIES iken; seçilen kategoriler alt dallarıyla genişletilir.</param>
/// <param name="DryRun">true ise DB'ye hiçbir şey yazılmaz — sadece sayımlar döner.</param>
public sealed record ScaleBulkAssignRequest(string Scope, IReadOnlyList<string> CategoryIds, bool DryRun = false);

/// <param name="Matched">Kapsamda eşleşen ağırlıklı/aktif ürün sayısı.</param>
/// <param name="AlreadyAssigned">Zaten atanmış ve devrede (enabled=1 + ürün scale_enabled=1) olanlar — atlandı.</param>
/// <param name="Assigned">Bu çağrıda yeni atanan (ya da VAR satırı etkinleştirilen) ürün sayısı.</param>
/// <param name="PluAllocated">Yeni atamalardan boş PLU (PLU ardışıklığı) verilenlerin sayısı.</param>
/// <param name="SkippedPluConflict">Terazide olmayan ama PLU'su başkasınca kullanılan ürün — atanmadı (sessiz çarpışma yok).</param>
/// <param name="ConflictSamples">Örnek çakışmaların ("ürün adı (PLU n)") ilk <see cref="ScaleBulkAssignmentRepository.ConflictSampleLimit"/> kadarı.</param>
/// <param name="SkippedPluExhausted">Boş PLU'lu ama ardışık PLU havuzu tükenmiş — atanmadı.</param>
/// <param name="JobId">FULL_SYNC işi — atanan 0 / DryRun ise null.</param>
public sealed record ScaleBulkAssignResult(
    bool DryRun,
    int Matched,
    int AlreadyAssigned,
    int Assigned,
    int PluAllocated,
    int SkippedPluConflict,
    IReadOnlyList<string> ConflictSamples,
    int SkippedPluExhausted,
    string? JobId);
