/*
 * Checks the licence guard on a back-office write. While on trial, creating a warehouse answers
 * 200. Next, the trial and grace end dates are moved into the past directly in
 * local_license_state, and the policy cache is cleared. The same call then answers 403 naming the
 * ModifyProducts permission, and no row is written.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Start;

public sealed class LicenseGuardTests
{
    [Fact]
    public async Task A_licensed_endpoint_is_refused_by_the_guard_once_its_permission_is_off()
    {
        using var host = new LocalCoreHost();
        await FirstSetup.ActivateAsync(host);
        var client = host.CreateClient();
        var tokens = await (await FirstSetup.LoginAsync(client)).Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("accessToken").GetString());

        var onTrial = await client.PostAsJsonAsync("/backoffice/warehouses", new { code = "ARKA", name = "Arka Depo" });
        Assert.Equal(HttpStatusCode.OK, onTrial.StatusCode);

        // Trial and grace both over: the licence drops to sales-only, without ModifyProducts.
        using (var conn = host.OpenDb())
        {
            var past = DateTimeOffset.UtcNow.AddDays(-1);
            // Both end dates go one day back, so neither trial nor grace covers the present.
            await conn.ExecuteAsync("UPDATE local_license_state SET trial_ends_at_utc=@Past, grace_ends_at_utc=@Past, row_version=row_version+1", new { Past = past });
        }
        // The policy service caches its result; without clearing it, the next request could still
        // see the trial.
        host.Services.GetRequiredService<ILicensePolicyService>().InvalidateCache();

        var restricted = await client.PostAsJsonAsync("/backoffice/warehouses", new { code = "YEDEK", name = "Yedek Depo" });
        Assert.Equal(HttpStatusCode.Forbidden, restricted.StatusCode);
        var body = await restricted.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ModifyProducts", body.GetProperty("permission").GetString());
        using var check = host.OpenDb();
        // The refused request must not have written a warehouse.
        Assert.Equal(0L, await check.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM warehouses WHERE code='YEDEK'"));
    }
}
