/** Rol önerileri (YALNIZCA önerir; kimsenin bir şeyi gizlenmez — bu yalnız değerlendirme + gösterim).
 *
 * Kaynak sütunlar:
 *   - tenants.industry_type / capability_profile
 *   - tenants.capability_addons
 *   - courier_settings.dispatch_enabled, pos_terminal_settings.retail_package_service_enabled
 *   - lisanslı modüller (IModuleEntitlementService)
 *
 * Bu sınıf hiçbir yetkiyi değiştirmez, hiçbir kaydı yazmaz: yalnızca “önerilen” etiketini ve
 * önerilmiyorsa gösterilecek nedeni üretir. Etkin yetki hesabının içine bakmaz. */

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.Auth;

public static class RoleSuggestions
{
    /** Depo, sayım ve mal kabulü yoğun sektörler — Depocu şablonu yalnız bunlarda önerilir. */
    private static readonly HashSet<string> StockHeavy = new(StringComparer.Ordinal)
    {
        "grocery",
        "mixed",
        "hardware_store",
        "toptanci",
        "clothing",
    };

    public sealed record Context(
        string IndustryType,
        bool SuperProfile,
        bool DeliveryActive,
        bool FieldSalesLicensed,
        bool OnlineLicensed = false,
        IReadOnlyCollection<string>? Addons = null,
        bool KioskLicensed = false,
        IReadOnlyCollection<string>? EnabledModules = null)
    {
        /// <summary>
        /// A null Addons means no add-on is present.
        /// </summary>
        public bool HasAddon(string addon) => Addons is { } set && set.Contains(addon);

        /** Modül anahtarının lisansta açık olup olmadığı.
         *  EnabledModules taşınmazsa açık sayılır (yanlış kilitleme olmasın). */
        public bool ModuleEnabled(string module) =>
            EnabledModules is null || EnabledModules.Contains(module);

        /** Kurulum sırasında, tenant henüz yazılmadan seçilen sektöre göre öneri —
         *  süper profil yok, paket hizmeti yok, ek lisans yok. */
        public static Context ForActivation(string industryType) =>
            new(industryType, SuperProfile: false, DeliveryActive: false, FieldSalesLicensed: false);
    }

    /** Şablon bazlı değerlendirme.
     *  Suggested=false ise Reason gösterilecek nedendir. */
    public sealed record Suggestion(RoleTemplates.RoleTemplate Template, bool Suggested, string Reason);

    public static Suggestion Evaluate(RoleTemplates.RoleTemplate template, Context ctx)
    {
        string ind = ctx.IndustryType;
        bool restaurant = ind == "restaurant";

        // Süper Sektör açıkken her şey önerilir.
        if (ctx.SuperProfile)
            return new Suggestion(template, true, "Süper Sektör açık: tüm sektörlerin rolleri önerilir.");

        // Codes are matched exactly. A template code not listed here is always suggested with an
        // empty reason.
        return template.Code switch
        {
            // Günlük masaüstü işi — her sektörde anlamlı.
            "OPERATOR" => new(template, true, "Her işletmede günlük yönetim için."),
            "CASHIER" => new(template, true, "Her işletmede satış ve ödeme için."),
            "WAITER" =>
                restaurant ? new(template, true, "Restoranda masaya servis için.")
                           : new(template, false, "Masa servisi yalnızca restoran sektöründe kullanılır."),
            "KITCHEN" =>
                restaurant ? new(template, true, "Restoranda mutfak ekranı için.")
                           : new(template, false, "Mutfak ekranı yalnızca restoran sektöründe kullanılır."),
            "COURIER" =>
                restaurant ? new(template, true, "Restoranda paket servis için.")
                : ctx.DeliveryActive ? new(template, true, "Paket servis ya da kurye zimmeti açık.")
                : new(template, false, "Paket servis ya da kurye zimmeti açılınca önerilir."),
            "STOCK_KEEPER" =>
                StockHeavy.Contains(ind) ? new(template, true, "Depo, sayım ve mal kabulü yoğun bir sektör.")
                                         : new(template, false, "Bu sektörde stok işlerini genellikle Müdür üstlenir."),
            // Müşteriye satış hazırlamak ≠ ödeme almak — Cashier'dan ayrı öneri.
            "SALES_ASSOCIATE" =>
                ind == "clothing" ? new(template, true, "Mağazada müşteriye satış hazırlamak için.")
                                  : new(template, false, "Mağaza içi satış danışmanlığı giyim sektörüne özgüdür."),
            "FIELD_SALES_REP" or "FIELD_SALES_MANAGER" =>
                ind == "toptanci" ? new(template, true, "Toptancılıkta sahada sipariş ve tahsilat için.")
                : ctx.FieldSalesLicensed ? new(template, true, "Plasiyer modülü lisanslı.")
                : new(template, false, "Plasiyer modülü lisanslanınca önerilir."),
            _ => new(template, true, ""),
        };
    }

    public static IReadOnlyList<Suggestion> EvaluateAll(Context ctx) =>
        RoleTemplates.All.Select(t => Evaluate(t, ctx)).ToArray();

    // Yetki grubu için öneri — şablon kodu yoktur.
    public static (bool Suggested, string? Reason) EvaluateGroup(string groupKey, Context ctx)
    {
        // Like Evaluate, the super profile suggests every group. Group keys not checked below are
        // always suggested.
        if (ctx.SuperProfile)
            return (true, "");

        bool restaurant = ctx.IndustryType == "restaurant";
        // Restoran sektörüne özgü gruplar.
        if (groupKey == "restaurant" && !restaurant && !ctx.HasAddon("modifiers"))
            return (false, "Restoran sektörüne özgüdür.");
        if (groupKey == "recipe" && !restaurant && !ctx.HasAddon("recipes"))
            return (false, "Restoran sektörüne ya da reçete ek yeteneğine özgüdür.");
        if (groupKey == "courier" && !restaurant && !ctx.DeliveryActive)
            return (false, "Paket servis ya da kurye zimmeti açık değil.");
        // Plasiyer — toptancıya ya da modül lisanslıysa önerilir.
        if (groupKey == "field_sales" &&
            ctx.IndustryType != "toptanci" &&
            !ctx.FieldSalesLicensed)
            return (false, "Plasiyer modülü lisanslı değil.");
        // Online sipariş — restorana ya da lisans açıksa önerilir.
        if (groupKey == "online" && !restaurant && !ctx.OnlineLicensed)
            return (false, "Online sipariş modülü lisanslı değil.");
        return (true, "");
    }

    // Tekil yetki için öneri: bağlı olduğu modül lisansta açık değilse önerilmez.
    public static (bool Suggested, string? Reason) EvaluateEntry(PermissionCatalog.Entry entry, Context ctx)
    {
        // An entry tied to no module is always suggested.
        if (entry.Module is null || ctx.ModuleEnabled(entry.Module))
            return (true, "");
        // When the registry has no display name, the raw module key is shown instead.
        string name = ModuleRegistry.TryGet(entry.Module)?.DisplayName ?? entry.Module;
        return (false, $"“{name}” modülü lisansınızda açık değil.");
    }

    /** Ortamdan bağlam toplar (tenant + ilişkili ayar tabloları + lisanslı modüller). */
    public static async Task<Context> LoadContextAsync(
        IDbConnection conn, SqlDialect dialect, string tenantId, IModuleEntitlementService modules,
        CancellationToken ct)
    {
        var tenant = await conn.QuerySingleOrDefaultAsync<(string IndustryType, string? CapabilityProfile, string? CapabilityAddons)>(
            new CommandDefinition(
                "SELECT industry_type AS IndustryType, capability_profile AS CapabilityProfile, capability_addons AS CapabilityAddons FROM tenants WHERE id=@TenantId",
                new { TenantId = tenantId }, cancellationToken: ct));

        // Adds the two counts, so one enabled row in either table is enough to mark delivery
        // active. Both flags go through the dialect so the same comparison with 1 works on SQLite
        // and PostgreSQL.
        long delivery = await conn.ExecuteScalarAsync<long>(new CommandDefinition($@"
SELECT
  (SELECT COUNT(*) FROM courier_settings WHERE tenant_id=@TenantId AND {dialect.BoolAsInt("dispatch_enabled")}=1)
+ (SELECT COUNT(*) FROM pos_terminal_settings WHERE tenant_id=@TenantId AND {dialect.BoolAsInt("retail_package_service_enabled")}=1)",
            new { TenantId = tenantId }, cancellationToken: ct));

        bool fieldSales = await modules.IsEnabledAsync("field_sales", ct);
        bool online = await modules.IsEnabledAsync("online_pazar", ct);
        bool kiosk = await modules.IsEnabledAsync("kiosk", ct);
        IReadOnlyCollection<string> enabled = await modules.GetEnabledModulesAsync(ct);
        // Once loaded, this set is never null, so any module missing from it is treated as locked.
        // Lookups are ordinal and case-sensitive.
        var enabledSet = enabled.ToHashSet(StringComparer.Ordinal);

        // An unknown or unrecognised industry type falls back to "mixed", which is in StockHeavy,
        // so such tenants still get Depocu suggested. A profile other than exactly "super",
        // including null, leaves the super profile off.
        return new Context(
            IndustryTypes.IsValid(tenant.IndustryType) ? tenant.IndustryType : "mixed",
            tenant.CapabilityProfile == "super",
            delivery > 0,
            fieldSales,
            online,
            CapabilityAddons.Parse(tenant.CapabilityAddons),
            kiosk,
            enabledSet);
    }
}
