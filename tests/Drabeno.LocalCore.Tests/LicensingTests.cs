/*
 * Exercises licence enforcement by rewriting the local_license_state dates in the database and
 * dropping ILicensePolicyService's cached evaluation after each change. One test expires both
 * trial and grace with enforcement switched on, and expects the HTTP gate to answer 423 Locked
 * outside its allowlist. The other walks the evaluation from grace to the sales-only restricted
 * status and checks which permissions survive.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests;

public sealed class LicensingTests
{
    [Fact]
    public async Task The_gate_answers_423_once_the_trial_is_over_with_enforcement_on()
    {
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:Operational:Enforce"] = "true",
        });
        // Startup must reach Ready before the licence state is rewritten below.
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        using (var conn = host.OpenDb())
        {
            // Both trial and grace end a day ago, so no grace period is left.
            var past = DateTimeOffset.UtcNow.AddDays(-1);
            await conn.ExecuteAsync("UPDATE local_license_state SET trial_ends_at_utc=@Past, grace_ends_at_utc=@Past, row_version=row_version+1", new { Past = past });
        }
        // Workers that check modules at start have already cached the trial's evaluation (15 s).
        host.Services.GetRequiredService<ILicensePolicyService>().InvalidateCache();
        // An unsigned client: the test expects the 423 and the purchase-offers response without
        // any sign-in.
        var client = host.CreateClient();

        var blocked = await client.PostAsJsonAsync("/service-access/validate",
            new { tokenJson = "{}", signature = "", requestedPermission = "service:backup" });
        var allowlisted = await client.GetAsync("/license/purchase/offers");

        Assert.Equal(HttpStatusCode.Locked, blocked.StatusCode);
        var body = await blocked.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("LICENSE_TRIAL_EXPIRED_ACTIVATION_REQUIRED", body.GetProperty("reasonCode").GetString());
        Assert.NotEqual(HttpStatusCode.Locked, allowlisted.StatusCode);
    }

    [Fact]
    public async Task An_ended_trial_goes_to_grace_then_to_sales_only_restriction()
    {
        using var host = new LocalCoreHost();
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        var policy = host.Services.GetRequiredService<ILicensePolicyService>();
        var now = DateTimeOffset.UtcNow;

        // Worked case: the trial ended one day ago and grace ends in six days, so the status is
        // Grace and product changes are still allowed.
        await SetTrialAsync(host, trialEnds: now.AddDays(-1), graceEnds: now.AddDays(6));
        policy.InvalidateCache();
        var grace = await policy.GetEvaluationAsync(CancellationToken.None);
        Assert.Equal(LicenseStatus.Grace, grace.Status);
        Assert.True(grace.Has(LicensePermission.ModifyProducts));

        // Trial ended eight days ago and grace one day ago, giving Restricted: starting a sale is
        // still permitted, but product changes and data export are not.
        await SetTrialAsync(host, trialEnds: now.AddDays(-8), graceEnds: now.AddDays(-1));
        policy.InvalidateCache();
        var restricted = await policy.GetEvaluationAsync(CancellationToken.None);
        Assert.Equal(LicenseStatus.Restricted, restricted.Status);
        Assert.True(restricted.Has(LicensePermission.StartSale));
        Assert.False(restricted.Has(LicensePermission.ModifyProducts));
        Assert.False((await policy.CheckAsync(LicensePermission.ExportData, CancellationToken.None)).IsAllowed);
    }

    // row_version moves too, so a refresh that read the row before this update cannot save it back.
    private static async Task SetTrialAsync(LocalCoreHost host, DateTimeOffset trialEnds, DateTimeOffset graceEnds)
    {
        using var conn = host.OpenDb();
        await conn.ExecuteAsync("UPDATE local_license_state SET trial_ends_at_utc=@TrialEnds, grace_ends_at_utc=@GraceEnds, row_version=row_version+1",
            new { TrialEnds = trialEnds, GraceEnds = graceEnds });
    }
}
