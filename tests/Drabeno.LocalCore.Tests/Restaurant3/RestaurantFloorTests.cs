using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Restaurant3;

/// <summary>The floor screen and the waiter capability set, read through the running program.</summary>
public sealed class RestaurantFloorTests
{
    private static readonly object RestaurantActivation = new
    {
        companyName = "Deniz Lokanta", branchName = "Merkez", terminalName = "Kasa 1",
        adminUsername = FirstSetup.AdminUsername, adminFullName = "Deniz Yılmaz", adminPassword = FirstSetup.AdminPassword,
        licenseType = "Standart", industryType = "restaurant", restaurantTableCount = 2,
        phone = "0532 123 45 67", taxNumber = "1234567890",
    };

    private static async Task<JsonElement> GetOkAsync(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task The_floor_state_lists_the_first_setup_hall_and_its_empty_tables()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);

        var floor = await GetOkAsync(client, "/restaurant/floor-state");

        var hall = Assert.Single(floor.GetProperty("halls").EnumerateArray());
        var tables = floor.GetProperty("tables").EnumerateArray().ToList();
        Assert.Equal(2, tables.Count);
        Assert.All(tables, t => Assert.Equal((hall.GetProperty("id").GetString(), "EMPTY"),
            (t.GetProperty("hallId").GetString(), t.GetProperty("state").GetString())));
    }

    [Fact]
    public async Task The_waiter_capabilities_answer_for_the_signed_in_user()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host, RestaurantActivation);

        var caps = await GetOkAsync(client, "/restaurant/waiter/capabilities");

        Assert.True(caps.GetProperty("canOpenCheck").GetBoolean());
        Assert.True(caps.GetProperty("kitchenDisplayEnabled").GetBoolean());
    }
}
