/*
 * Tests for the firm profile and restaurant settings endpoints. They cover optimistic concurrency
 * through rowVersion, checking the province and district against a reference list, and reading
 * back default settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Tenancy;

public sealed class TenantSettingsTests
{
    [Fact]
    public async Task The_firm_profile_and_the_restaurant_settings_are_read_and_changed()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var profile = await client.GetFromJsonAsync<JsonElement>("/backoffice/tenant/profile");
        var saved = await client.PutAsJsonAsync("/backoffice/tenant/profile",
            Profile("İSTANBUL", "KADIKÖY", profile.GetProperty("rowVersion").GetInt64()));
        // The same rowVersion is sent a second time. The first save has already moved the version
        // on, so this one is refused with 409.
        var stale = await client.PutAsJsonAsync("/backoffice/tenant/profile",
            Profile("İSTANBUL", "KADIKÖY", profile.GetProperty("rowVersion").GetInt64()));
        var settings = await client.PutAsJsonAsync("/backoffice/tenant/restaurant-settings", new
        {
            requireGuestCount = true, declareDeliveryPaymentAtOrder = false, kitchenDisplayEnabled = false,
            waiter = new { canOpenCheck = true, canAddItems = true, canTakePayment = false, canApplyDiscount = false, canVoidSentLine = false, canTransfer = true, canPrintCheck = true },
        });
        var readProfile = await client.GetFromJsonAsync<JsonElement>("/backoffice/tenant/profile");
        var readSettings = await client.GetFromJsonAsync<JsonElement>("/backoffice/tenant/restaurant-settings");

        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal("KADIKÖY", readProfile.GetProperty("ilce").GetString());
        Assert.Equal("Moda Cd. 1", readProfile.GetProperty("adres").GetString());
        Assert.Equal(HttpStatusCode.OK, settings.StatusCode);
        Assert.True(readSettings.GetProperty("requireGuestCount").GetBoolean());
        Assert.False(readSettings.GetProperty("kitchenDisplayEnabled").GetBoolean());
        Assert.True(readSettings.GetProperty("waiter").GetProperty("canTransfer").GetBoolean());
        // deliverySettleCardMode is never sent, so "EXTERNAL" is the value the settings carry
        // without it.
        Assert.Equal("EXTERNAL", readSettings.GetProperty("deliverySettleCardMode").GetString());
    }

    [Fact]
    public async Task A_province_outside_the_reference_list_or_a_district_of_another_province_is_refused()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var version = (await client.GetFromJsonAsync<JsonElement>("/backoffice/tenant/profile")).GetProperty("rowVersion").GetInt64();

        // "Istanbul" is written with a plain I, not the dotted İ of the listed name, so it is not
        // found.
        var unknown = await client.PutAsJsonAsync("/backoffice/tenant/profile", Profile("Istanbul", null, version));
        var foreign = await client.PutAsJsonAsync("/backoffice/tenant/profile", Profile("ANKARA", "KADIKÖY", version));
        // A district without a province is refused as an invalid district.
        var orphan = await client.PutAsJsonAsync("/backoffice/tenant/profile", Profile(null, "KADIKÖY", version));

        Assert.Equal("INVALID_IL", await CodeAsync(unknown));
        Assert.Equal("INVALID_ILCE", await CodeAsync(foreign));
        Assert.Equal("INVALID_ILCE", await CodeAsync(orphan));
        // The row version is unchanged, which shows that none of the three refused saves was
        // written.
        Assert.Equal(version, (await client.GetFromJsonAsync<JsonElement>("/backoffice/tenant/profile")).GetProperty("rowVersion").GetInt64());
    }

    /// <summary>
    /// Builds a full firm profile. Only the province, district and rowVersion change between calls.
    /// </summary>
    private static object Profile(string? il, string? ilce, long rowVersion) => new
    {
        name = "Deniz Market Ltd.", vergiKimlikTuru = "VKN", vergiNo = "1234567890", vergiDairesi = "Kadıköy",
        adres = "Moda Cd. 1", il, ilce, telefon = "0532 123 45 67", eposta = "info@deniz.test", rowVersion,
    };

    private static async Task<string?> CodeAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The error code is read from "code" or, failing that, "Code", so either casing of the
        // error body is accepted.
        return (body.TryGetProperty("code", out var code) ? code : body.GetProperty("Code")).GetString();
    }
}
