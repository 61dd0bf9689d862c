/*
 * Two end-to-end tests run against a fresh LocalCoreHost over HTTP. The first reuses
 * ReturnRoutesTests.SoldAsync, which leaves one cash sale of 2500 minor units in the open shift,
 * then closes the day with a counted cash figure. The second creates a back-office payment method
 * twice under one Idempotency-Key and checks that the repeat is a replay.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.Returns;

public sealed class DayEndAndPaymentMethodTests
{
    [Fact]
    public async Task Day_end_closes_the_open_shift_over_its_cash_sale_and_counts_the_difference()
    {
        using var host = new LocalCoreHost();
        var (client, _, _) = await ReturnRoutesTests.SoldAsync(host);

        // Counting 2400 against the 2500 the sale brought in leaves the drawer 100 short, and the
        // close must keep both figures.
        var close = await client.PostAsJsonAsync("/pos/day-end/close", new { countedCashMinor = 2400L });
        Assert.True(close.IsSuccessStatusCode, await close.Content.ReadAsStringAsync());
        var shift = (await close.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("closedShift");
        // saleCount 1 and expectedCashMinor 2500 come from the single sale SoldAsync made: 2 units
        // at 1250, paid in cash with no change.
        Assert.Equal((1L, 2500L, 2400L), (shift.GetProperty("saleCount").GetInt64(), shift.GetProperty("expectedCashMinor").GetInt64(), shift.GetProperty("countedCashMinor").GetInt64()));
    }

    [Fact]
    public async Task A_payment_method_added_in_the_back_office_is_listed_and_its_key_replays()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // Both calls of CreateAsync send this one key, so the second request repeats the first.
        var key = Ulid.NewUlid();
        async Task<JsonElement> CreateAsync()
        {
            using var post = new HttpRequestMessage(HttpMethod.Post, "/backoffice/odeme-yontemleri")
            {
                Content = JsonContent.Create(new { kod = "YEMEK_KARTI", ad = "Yemek Kartı", davranisSinifi = "MEAL_CARD", posVisible = true, iadeVisible = true, giderVisible = false, cariVisible = false }),
            };
            post.Headers.Add("Idempotency-Key", key);
            var response = await client.SendAsync(post);
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        var first = await CreateAsync();
        var again = await CreateAsync();

        // The new method's id equals the idempotency key, and only the second response carries
        // replay true.
        Assert.Equal((key, false, true), (first.GetProperty("id").GetString(), first.GetProperty("replay").GetBoolean(), again.GetProperty("replay").GetBoolean()));
        var list = await client.GetFromJsonAsync<JsonElement>("/backoffice/odeme-yontemleri");
        // Assert.Single on the filter shows the replay added no second YEMEK_KARTI entry.
        Assert.Single(list.EnumerateArray(), m => m.GetProperty("kod").GetString() == "YEMEK_KARTI");
    }
}
