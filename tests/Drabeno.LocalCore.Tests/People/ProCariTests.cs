/*
 * Tests the pro cari routes by seeding a customer row and an enabled pro_cari_settings row
 * straight into the database, then creating a rule, making the customer pro under it and reading
 * the status back. The settings row is written before any /pro-cari call in both tests. The second
 * test also rewrites a membership column directly between HTTP calls, reaching a state the routes
 * themselves are not asked to produce.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.People;

public sealed class ProCariTests
{
    [Fact]
    public async Task A_customer_made_pro_under_a_rule_shows_as_pro_with_that_rule()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // The cari id is generated on the test side and then used directly in the
        // /pro-cari/customers routes.
        var cari = Ulid.NewUlid();
        using (var conn = host.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            // Pro cari is switched on by the daily administrator in Technical Service; the test writes that setting.
            await conn.ExecuteAsync("""
                INSERT INTO cari_hesap (id, tenant_id, kod, unvan, tip, created_at, updated_at)
                SELECT @cari, id, 'M1', 'Ayşe Kaya', 'musteri', @now, @now FROM tenants;
                INSERT INTO pro_cari_settings (tenant_id, enabled, updated_at) SELECT id, 1, @now FROM tenants;
                """, new { cari, now = DateTimeOffset.UtcNow });
        }
        // The rule is created over HTTP, and the id it returns is what make-pro refers to.
        var created = await client.PostAsJsonAsync("/pro-cari/rules", new
        {
            name = "Sadık müşteri %10", isActive = true, model = "FIXED", discountType = "PERCENT", discountValue = 1000L,
            stackingPolicy = "BEST_DISCOUNT", resetPolicy = "NEVER", spendPeriod = "LIFETIME",
            channels = new[] { "POS" }, branchScope = "ALL", productScope = "ALL", priority = 0,
        });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var rule = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // RESTART progression and a reason go with make-pro; the rule id links the membership to
        // the rule just made.
        var made = await client.PostAsJsonAsync($"/pro-cari/customers/{cari}/make-pro", new { ruleId = rule, progression = "RESTART", reason = "Sürekli müşteri" });
        Assert.True(made.IsSuccessStatusCode, await made.Content.ReadAsStringAsync());
        var status = await client.GetFromJsonAsync<JsonElement>($"/pro-cari/customers/{cari}");

        // The status must show the customer as pro and, under active.rule, the same rule id that
        // make-pro was given.
        Assert.True(status.GetProperty("isPro").GetBoolean());
        Assert.Equal(rule, status.GetProperty("active").GetProperty("rule").GetProperty("id").GetString());
    }

    [Fact]
    public async Task A_membership_without_a_progression_start_counts_every_order_toward_progress()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var cari = Ulid.NewUlid();
        // This connection stays open for the whole test, so it can change the membership after the
        // HTTP calls that created it.
        using var conn = host.OpenDb();
        await conn.ExecuteAsync("""
            INSERT INTO cari_hesap (id, tenant_id, kod, unvan, tip, created_at, updated_at)
            SELECT @cari, id, 'M1', 'Ayşe Kaya', 'musteri', @now, @now FROM tenants;
            INSERT INTO pro_cari_settings (tenant_id, enabled, updated_at) SELECT id, 1, @now FROM tenants;
            """, new { cari, now = DateTimeOffset.UtcNow });
        var created = await client.PostAsJsonAsync("/pro-cari/rules", new
        {
            name = "Sadık müşteri %10", isActive = true, model = "FIXED", discountType = "PERCENT", discountValue = 1000L,
            stackingPolicy = "BEST_DISCOUNT", resetPolicy = "NEVER", spendPeriod = "LIFETIME",
            channels = new[] { "POS" }, branchScope = "ALL", productScope = "ALL", priority = 0,
        });
        // The make-pro and adjustment calls that follow fail the test through
        // EnsureSuccessStatusCode rather than an assertion with the body.
        var rule = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        (await client.PostAsJsonAsync($"/pro-cari/customers/{cari}/make-pro", new { ruleId = rule, progression = "RESTART" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync($"/pro-cari/customers/{cari}/adjustments", new { orderDelta = 2L, spendDelta = 0L, reason = "Eski siparişler" })).EnsureSuccessStatusCode();
        // A membership carried over from one that never had a progression start keeps none.
        await conn.ExecuteAsync("UPDATE pro_cari_memberships SET progression_from = NULL");

        // The adjustment is the only source of orders here, so orderCount 2 shows its orderDelta
        // counted even with progression_from cleared.
        var status = await client.GetFromJsonAsync<JsonElement>($"/pro-cari/customers/{cari}");

        Assert.Equal(2, status.GetProperty("active").GetProperty("stats").GetProperty("orderCount").GetInt64());
    }
}
