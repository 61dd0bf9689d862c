/*
 * Finds or creates the cari account ("cari_hesap" row) tied to a customer, all inside the caller's
 * connection and transaction. EnsureCariForCustomerAsync reads any existing link first, then
 * inserts one built from the customer record, then reads the link again so a concurrent insert is
 * resolved to the surviving row. Only the call whose own id ends up stored writes the audit entry
 * and the CustomerUpserted event. CreateUnlinkedCariAsync creates a cari with no customer link
 * from loose name, phone and address values, and FindCustomerIdForCariAsync maps a cari back to
 * its customer.
 */
using System.Data;
using System.Security.Cryptography;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Customers;

public static class CustomerCariBridge
{
    /// <summary>
    /// Returns the id of the cari linked to the customer, creating it if needed. It throws if the
    /// customer is not in this tenant or if no linked row can be read after the insert.
    /// </summary>
    public static async Task<string> EnsureCariForCustomerAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string customerId,
        string? fallbackAddress,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Fast path: an existing link is returned as is, with no audit entry and no event.
        var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM cari_hesap WHERE tenant_id=@TenantId AND customer_id=@CustomerId",
            new { scope.TenantId, CustomerId = customerId },
            tx, cancellationToken: ct));
        if (existing is not null)
            return existing;

        var customer = await conn.QuerySingleOrDefaultAsync<CustomerIdentityRow>(new CommandDefinition(
            """
SELECT id AS "Id", name AS "Name", phone AS "Phone", phone_normalized AS "PhoneNormalized"
  FROM customers WHERE id=@Id AND tenant_id=@TenantId
""",
            new { Id = customerId, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        if (customer is null)
            throw new InvalidOperationException("Cari açılacak müşteri bulunamadı: " + customerId);

        // The new id is generated from the supplied timestamp, and the internal code below is
        // derived from that id.
        var cariId = Ulid.NewUlid(now);
        // Opening balance 0, active flag 1 and row_version 1. If another transaction already
        // stored a cari for this customer_id, ON CONFLICT skips the insert instead of raising an
        // error.
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO cari_hesap
 (id, tenant_id, kod, unvan, tip, telefon, adres, normalized_phone, customer_id,
  acilis_bakiye_kurus, is_active, created_at, updated_at, row_version)
VALUES
 (@Id, @TenantId, @Kod, @Unvan, 'musteri', @Telefon, @Adres, @NormalizedPhone, @CustomerId,
  0, 1, @Now, @Now, 1)
ON CONFLICT (customer_id) WHERE customer_id IS NOT NULL DO NOTHING
""",
            new
            {
                Id = cariId,
                scope.TenantId,
                Kod = CariEndpointRouteBuilderExtensions.BuildInternalKod(cariId),
                Unvan = customer.Name,
                Telefon = customer.Phone,
                Adres = string.IsNullOrWhiteSpace(fallbackAddress) ? null : fallbackAddress.Trim(),
                NormalizedPhone = customer.PhoneNormalized,
                CustomerId = customerId,
                Now = now
            },
            tx, cancellationToken: ct));

        // Re-reading is required because DO NOTHING gives no error and no id, so this is the only
        // way to learn which row now holds the link.
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM cari_hesap WHERE tenant_id=@TenantId AND customer_id=@CustomerId",
            new { scope.TenantId, CustomerId = customerId },
            tx, cancellationToken: ct));
        // This is reached when no row for this tenant and customer exists even after the insert
        // ran.
        if (resolved is null)
            throw new InvalidOperationException("Müşteri için cari oluşturulamadı: " + customerId);

        // A match means this call's insert won. A different id means another writer created the
        // row, and that writer is left to do the audit and the event.
        if (string.Equals(resolved, cariId, StringComparison.Ordinal))
        {
            await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
                "cari.customer.auto_create", "CariHesap", resolved, null,
                new { CustomerId = customerId, customer.Name, customer.Phone, BalanceSide = "CREDIT" },
                now, ct);
            await EmitCustomerUpsertedAsync(conn, tx, dialect, scope, resolved, now, ct);
        }
        return resolved;
    }

    /// <summary>
    /// Sends nothing when MasterDataPayloads returns no payload for the cari. Otherwise it emits a
    /// "Customer" entity event keyed by the cari id, using the payload's own version and schema
    /// version 1. The transaction may be null.
    /// </summary>
    internal static async Task EmitCustomerUpsertedAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string cariId, DateTimeOffset now, CancellationToken ct)
    {
        var payload = await MasterDataPayloads.CustomerAsync(conn, tx, dialect, scope.TenantId, cariId, ct);
        if (payload is null) return;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "Customer", cariId, "CustomerUpserted", payload.Value.Version, payload.Value.Payload, now, ct, schemaVersion: 1);
    }

    /// <summary>
    /// There is no customer_id and no conflict clause, so every call inserts a new row, even for a
    /// phone that is already on file.
    /// </summary>
    public static async Task<string> CreateUnlinkedCariAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string? name,
        string? phone,
        string? address,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The title falls back from the trimmed name to the raw phone, then to the literal
        // "Müşteri". For example, name " " with phone "0555" gives title "0555". An empty-string
        // phone wins over the literal because ?? only replaces null.
        var cariId = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO cari_hesap
 (id, tenant_id, kod, unvan, tip, telefon, adres, normalized_phone,
  acilis_bakiye_kurus, is_active, created_at, updated_at, row_version)
VALUES
 (@Id, @TenantId, @Kod, @Unvan, 'musteri', @Telefon, @Adres, @NormalizedPhone,
  0, 1, @Now, @Now, 1)
""",
            new
            {
                Id = cariId,
                scope.TenantId,
                Kod = CariEndpointRouteBuilderExtensions.BuildInternalKod(cariId),
                Unvan = string.IsNullOrWhiteSpace(name) ? phone ?? "Müşteri" : name.Trim(),
                Telefon = phone,
                Adres = string.IsNullOrWhiteSpace(address) ? null : address.Trim(),
                NormalizedPhone = PhoneNormalization.Normalize(phone),
                Now = now
            },
            tx, cancellationToken: ct));

        // The audit records the untrimmed name and marks the entry with a null CustomerId and
        // BalanceSide "CREDIT_NO_IDENTITY".
        await CariLedger.InsertAuditAsync(conn, tx, dialect, scope,
            "cari.customer.auto_create", "CariHesap", cariId, null,
            new { CustomerId = (string?)null, Name = name, Phone = phone, BalanceSide = "CREDIT_NO_IDENTITY" },
            now, ct);
        await EmitCustomerUpsertedAsync(conn, tx, dialect, scope, cariId, now, ct);
        return cariId;
    }

    /// <summary>
    /// Returns null both when no cari has this id in the tenant and when the cari exists but has no
    /// customer link.
    /// </summary>
    public static Task<string?> FindCustomerIdForCariAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string cariId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT customer_id FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = cariId, TenantId = tenantId }, tx, cancellationToken: ct));

    /// <summary>
    /// Dapper maps this row through the quoted column aliases in the SELECT, which match these
    /// property names exactly.
    /// </summary>
    private sealed class CustomerIdentityRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? PhoneNormalized { get; set; }
    }
}
