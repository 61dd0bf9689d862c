using System.Data;
using Dapper;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Customers;

/// <summary>
/// Müşteri + adres çöz/oluştur. İDEMPOTENT — aynı çağrı tekrarlansa da aynı sonucu verir.
///
/// Normalizasyon tek otoriteden (<see cref="PhoneNormalization"/>) — aynı numara farklı yazımlarla
/// eşleşir, çift hesap açılmaz. Aynı telefon varsa aynı satır döner.
///
/// Strateji: ÖNCE Lookup(phone_normalized) → varsa o; YOKSA INSERT ... DO NOTHING, sonra Lookup ile
/// somut id.
///
/// USAGE: <see cref="ResolveOrCreateByPhoneAsync"/>(conn, tx, tenant, phone, name, source),
///   <see cref="ResolveAddressAsync"/>(conn, tx, tenant, customerId, address, region, phone).
/// </summary>
public static class CustomerResolver
{
    /// <summary>Müşteriyi phone_normalized (telefon) üzerinden çöz/oluştur. Telefon yoksa null döner.</summary>
    public static async Task<string?> ResolveOrCreateByPhoneAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId,
        string? rawPhone, string? name, string source,
        DateTimeOffset now, CancellationToken ct)
    {
        string? normalized = PhoneNormalization.Normalize(rawPhone);
        if (normalized is null)
            return null; // telefon yok → müşteri bağlanamaz (null müşteri normal)

        // The phone is stored as the caller wrote it, only trimmed. Matching always uses the
        // normalized form.
        var phone = string.IsNullOrWhiteSpace(rawPhone) ? null : rawPhone!.Trim();
        var trimmedName = string.IsNullOrWhiteSpace(name) ? null : name!.Trim();

        // 1) Aynı numara (tenant + normalize) var mı? Eşleşen VARSA o.
        var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM customers WHERE tenant_id=@TenantId AND phone_normalized=@Norm",
            new { TenantId = tenantId, Norm = normalized }, transaction: tx, cancellationToken: ct));
        if (existing is not null)
        {
            // Adı yalnızca boş ya da telefon numarasından ibaretse yaz; gerçek bir adı ezme.
            if (trimmedName is not null)
            {
                // Only overwrites a placeholder name: empty, or equal to the normalized number,
                // the given phone or the stored phone. These are the values the insert below
                // writes when no name is given. If the guard fails, phone is not updated either.
                // Example: a row created without a name holds "0555 123 45 67" as its name, and a
                // later call with "Ayşe" replaces it.
                await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE customers
   SET name=@Name, phone=@Phone, updated_at=@Now, row_version=row_version+1
 WHERE id=@Id AND (name='' OR name=@Norm OR name=@Phone OR name=phone)",
                    new { Id = existing, Name = trimmedName, Phone = phone, Norm = normalized, Now = now },
                    transaction: tx, cancellationToken: ct));
            }
            return existing;
        }

        // 2) Eşzamanlı çağrılarda çakışma olursa DO NOTHING; ardından Lookup ile tekrar çözülür.
        var id = Ulid.NewUlid(now);
        // SQLite accepts this conflict target only if a unique index on (tenant_id,
        // phone_normalized) with the same WHERE exists. Without a name, the phone text, or else
        // the normalized number, becomes the name so the update guard above can recognise it
        // later.
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO customers
 (id, tenant_id, name, phone, phone_normalized, source, is_active, created_at, updated_at, row_version)
VALUES
 (@Id, @TenantId, @Name, @Phone, @Norm, @Source, 1, @Now, @Now, 1)
ON CONFLICT (tenant_id, phone_normalized) WHERE phone_normalized IS NOT NULL DO NOTHING",
            new
            {
                Id = id, TenantId = tenantId,
                Name = trimmedName ?? phone ?? normalized,
                Phone = phone, Norm = normalized, Source = source, Now = now,
            }, transaction: tx, cancellationToken: ct));

        // INSERT başarılı da olsa çakışsa da, kalıcı id'yi Lookup ile al.
        var confirmed = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM customers WHERE tenant_id=@TenantId AND phone_normalized=@Norm",
            new { TenantId = tenantId, Norm = normalized }, transaction: tx, cancellationToken: ct));
        // Returns the row that holds this number, whether this call inserted it or a concurrent
        // call did.
        return confirmed;
    }

    /// <summary>Adres çöz/oluştur — idempotent. Aynı adres+müşteri eşleşirse mevcut satır güncellenir, yoksa yeni satır
    /// eklenir. Kullanılan adres müşterinin varsayılan adresi olur; telefon ve bölge yalnız boş değilse yazılır.</summary>
    public static async Task<string?> ResolveAddressAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId,
        string customerId, string? address, string? region, string? phone,
        DateTimeOffset now, CancellationToken ct)
    {
        // Matching is on exact text after trimming. A different spacing or letter case inside the
        // text adds a new row.
        var trimmed = string.IsNullOrWhiteSpace(address) ? null : address!.Trim();
        if (trimmed is null)
            return null; // Adres yoksa adres kaydı yok

        // Mevcut adres: tenant + müşteri + birebir aynı adres metni, silinmemiş.
        var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(@"
SELECT id FROM customer_addresses
 WHERE tenant_id=@TenantId AND customer_id=@CustomerId AND address=@Address AND deleted_at IS NULL",
            new { TenantId = tenantId, CustomerId = customerId, Address = trimmed },
            transaction: tx, cancellationToken: ct));

        // Müşterinin tüm adreslerinin varsayılan işaretini kaldır; aşağıda yalnız kullanılan adres varsayılan olur.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE customer_addresses SET is_default=0, updated_at=@Now WHERE tenant_id=@TenantId AND customer_id=@CustomerId",
            new { TenantId = tenantId, CustomerId = customerId, Now = now }, transaction: tx, cancellationToken: ct));

        var trimmedRegion = string.IsNullOrWhiteSpace(region) ? null : region!.Trim();
        var trimmedPhone = string.IsNullOrWhiteSpace(phone) ? null : phone!.Trim();

        // All of this customer's defaults were cleared above, so either branch leaves this address
        // as the only default.
        if (existingId is null)
        {
            var id = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO customer_addresses
 (id, tenant_id, customer_id, phone, address, region, is_default, last_used_at, created_at, updated_at)
VALUES
 (@Id, @TenantId, @CustomerId, @Phone, @Address, @Region, 1, @Now, @Now, @Now)",
                new
                {
                    Id = id,
                    TenantId = tenantId,
                    CustomerId = customerId,
                    Phone = trimmedPhone,
                    Address = trimmed,
                    Region = trimmedRegion,
                    Now = now,
                }, transaction: tx, cancellationToken: ct));
            return id;
        }

        // A blank phone or region keeps the stored value instead of erasing it.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE customer_addresses
   SET is_default=1, phone=COALESCE(@Phone, phone), region=COALESCE(@Region, region),
       last_used_at=@Now, updated_at=@Now
 WHERE id=@Id",
            new { Id = existingId, Phone = trimmedPhone, Region = trimmedRegion, Now = now },
            transaction: tx, cancellationToken: ct));
        return existingId;
    }

    /// <summary>Müşteri kaynağı sabitleri — yeni müşteri oluşturulurken source sütununa yazılır.</summary>
    public static class Sources
    {
        /// <summary>
        /// These strings are stored in customers.source. Changing a value leaves existing rows with
        /// the old text.
        /// </summary>
        public const string Manual = "MANUAL";
        public const string Package = "PACKAGE";
        public const string CallerId = "CALLER_ID";
        public const string Retail = "RETAIL";
        public const string OnlineOrder = "ONLINE_ORDER";
        public const string Import = "IMPORT";
    }
}
