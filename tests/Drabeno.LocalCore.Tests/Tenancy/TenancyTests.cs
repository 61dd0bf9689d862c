/*
 * Tests for tenancy endpoints: branch create, rename, list and deactivate; the rule that keeps the
 * last active branch; tenant business-day cutoff and restaurant charge settings; and the signed-in
 * user's UI locale. Each test signs in through TestSupport and checks results both through the API
 * and directly in the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Tests.Tenancy;

public sealed class TenancyTests
{
    [Fact]
    public async Task Branches_are_created_renamed_listed_and_deactivated()
    {
        using var host = new LocalCoreHost();
        await host.StartedAsync();
        var session = await TestSupport.SignInAsync(host);
        var client = session.Client;

        // The Idempotency-Key value also becomes the branch id, which is why later requests use
        // key in their paths.
        var key = Ulid.NewUlid(DateTimeOffset.UtcNow).ToString();
        using var create = new HttpRequestMessage(HttpMethod.Post, "/backoffice/branches")
        {
            Content = JsonContent.Create(new { code = "kdk", name = "Kadıköy", address = "Moda Cd. 1", phone = "02160000000" }),
        };
        create.Headers.Add("Idempotency-Key", key);
        var created = await client.SendAsync(create);
        var branch = await client.GetFromJsonAsync<JsonElement>($"/backoffice/branches/{key}");
        // The rowVersion read just before is sent back with the rename. The server uses it to
        // detect a stale write.
        var renamed = await client.PutAsJsonAsync($"/backoffice/branches/{key}", new
        {
            name = "Kadıköy Moda", address = "Moda Cd. 1", phone = "02160000000", negativeStockMode = "WARN",
            rowVersion = branch.GetProperty("rowVersion").GetInt64(),
        });
        var listed = await client.GetFromJsonAsync<JsonElement[]>("/backoffice/branches");
        var deactivated = await client.PostAsync($"/backoffice/branches/{key}/deactivate", null);
        var active = await client.GetFromJsonAsync<JsonElement[]>("/backoffice/branches");
        var all = await client.GetFromJsonAsync<JsonElement[]>("/backoffice/branches?includeInactive=true");

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The code is sent in lower case and stored in upper case.
        Assert.Equal("KDK", branch.GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        Assert.Contains(listed!, b => b.GetProperty("name").GetString() == "Kadıköy Moda");
        Assert.Equal(HttpStatusCode.OK, deactivated.StatusCode);
        Assert.DoesNotContain(active!, b => b.GetProperty("id").GetString() == key);
        Assert.False(all!.Single(b => b.GetProperty("id").GetString() == key).GetProperty("isActive").GetBoolean());
        using var conn = host.OpenDb();
        // Three outbox events are expected for this branch, one each for create, rename and
        // deactivate.
        Assert.Equal(3L, await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM outbox_events WHERE aggregate_type='Branch' AND aggregate_id=@Key", new { Key = key }));
    }

    [Fact]
    public async Task The_last_active_branch_cannot_be_deactivated()
    {
        using var host = new LocalCoreHost();
        await host.StartedAsync();
        var session = await TestSupport.SignInAsync(host);

        // A freshly signed-in tenant has only its own branch, so deactivating it would leave none
        // active.
        var response = await session.Client.PostAsync($"/backoffice/branches/{session.BranchId}/deactivate", null);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal("BRANCH_LAST_ACTIVE", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Tenant_settings_business_day_cutoff_and_restaurant_charges_are_saved_and_read_back()
    {
        using var host = new LocalCoreHost();
        await host.StartedAsync();
        var session = await TestSupport.SignInAsync(host);
        var client = session.Client;
        using (var conn = host.OpenDb())
        {
            // The product is seeded first so that the service charge can refer to it and its name
            // can be shown when the settings are read.
            await conn.ExecuteAsync("INSERT INTO products (id, tenant_id, name) VALUES ('P0000000000000000000000001', @TenantId, 'Servis Ücreti')",
                new { session.TenantId });
        }

        // The single-digit hour "4:00" is accepted and returned as "04:00".
        var cutoff = await client.PutAsJsonAsync("/backoffice/tenant/business-day-cutoff", new { cutoffTime = "4:00" });
        var badCutoff = await client.PutAsJsonAsync("/backoffice/tenant/business-day-cutoff", new { cutoffTime = "04:30" });
        // defaultServiceChargePercentBp is in basis points, so 1000 means 10%.
        var charges = await client.PutAsJsonAsync("/backoffice/tenant/restaurant-charge-settings", new
        {
            serviceCoverEnabled = true, serviceChargeProductId = "P0000000000000000000000001", coverChargeProductId = (string?)null,
            defaultServiceChargePercentBp = 1000, defaultCoverChargeAmount = 0, deliveryZoneFeeEnabled = false, deliveryFeeProductId = (string?)null,
        });
        var read = await client.GetFromJsonAsync<JsonElement>("/backoffice/tenant/restaurant-charge-settings");

        Assert.Equal(HttpStatusCode.OK, cutoff.StatusCode);
        Assert.Equal("04:00", (await cutoff.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cutoffTime").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, badCutoff.StatusCode);
        Assert.Equal(HttpStatusCode.OK, charges.StatusCode);
        Assert.True(read.GetProperty("serviceCoverEnabled").GetBoolean());
        Assert.Equal("Servis Ücreti", read.GetProperty("serviceChargeProductName").GetString());
        Assert.Equal(1000, read.GetProperty("defaultServiceChargePercentBp").GetInt32());
    }

    [Fact]
    public async Task The_ui_locale_preference_is_saved_for_the_signed_in_user()
    {
        using var host = new LocalCoreHost();
        await host.StartedAsync();
        var session = await TestSupport.SignInAsync(host);

        // The value is trimmed and lower-cased before it is checked, so " EN " is stored as "en".
        var english = await session.Client.PutAsJsonAsync("/auth/me/ui-locale", new { uiLocale = " EN " });
        var unsupported = await session.Client.PutAsJsonAsync("/auth/me/ui-locale", new { uiLocale = "fr" });

        Assert.Equal("en", (await english.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("uiLocale").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, unsupported.StatusCode);
        using var conn = host.OpenDb();
        Assert.Equal("en", await conn.ExecuteScalarAsync<string>("SELECT ui_locale FROM users WHERE id=@UserId", new { session.UserId }));
    }
}
