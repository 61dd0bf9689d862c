/*
 * Checks technical settings routes as the setup admin. Delivery card mode is read before and after
 * a restaurant-channel Cloud fiscal profile exists. A per-tenant central catalog override is
 * stored and read back against its configured default.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Fiscal;

/// <summary>Technical settings and the sale-side fiscal routes through the program, signed in as the setup admin.</summary>
public sealed class FiscalRoutesTests
{
    /// <summary>
    /// No courier fiscal device exists at first, so the effective mode reads EXTERNAL. Once a
    /// hugin-s1-cloud profile on the restaurant channel is created, the stored AUTO resolves to
    /// KEEP_OPEN and hasCourierFiscalDevice turns true.
    /// </summary>
    [Fact]
    public async Task Delivery_card_mode_AUTO_keeps_the_card_open_once_a_restaurant_Cloud_device_exists()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var before = await client.GetFromJsonAsync<JsonElement>("/technical/delivery-settlement-settings");
        var created = await client.PostAsJsonAsync("/fiscal-devices", new { name = "Kurye", provider = "hugin-s1-cloud", connectionType = "Cloud", channel = "restaurant", softwareId = "1234567890", serialNumber = "HUG0001", enabled = true, timeoutSeconds = 15 });
        created.EnsureSuccessStatusCode();
        var after = await client.GetFromJsonAsync<JsonElement>("/technical/delivery-settlement-settings");

        Assert.Equal("EXTERNAL", before.GetProperty("effectiveCardMode").GetString());
        Assert.Equal("AUTO", after.GetProperty("cardMode").GetString());
        Assert.Equal("KEEP_OPEN", after.GetProperty("effectiveCardMode").GetString());
        Assert.True(after.GetProperty("hasCourierFiscalDevice").GetBoolean());
    }

    /// <summary>
    /// The override is stored as true, but enabledDefault still reads false. The effective enabled
    /// value follows the override, and no device token is configured.
    /// </summary>
    [Fact]
    public async Task The_central_catalog_override_is_stored_per_tenant_over_the_configured_default()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        (await client.PutAsJsonAsync("/technical/central-catalog-settings", new { enabledOverride = true })).EnsureSuccessStatusCode();
        var settings = await client.GetFromJsonAsync<JsonElement>("/technical/central-catalog-settings");

        Assert.False(settings.GetProperty("enabledDefault").GetBoolean());
        Assert.True(settings.GetProperty("enabled").GetBoolean());
        Assert.False(settings.GetProperty("deviceTokenConfigured").GetBoolean());
    }

}
