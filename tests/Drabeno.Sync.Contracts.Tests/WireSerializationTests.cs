/*
 * Serializes a completed-sale wire record with System.Text.Json and checks that each property
 * keeps the exact name and casing the POS side uses. It then reads the JSON back into the record
 * and compares values.
 */
using System.Text.Json;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.Sync.Contracts.Tests;

public class WireSerializationTests
{
    [Fact]
    public void Sale_completed_wire_keeps_the_exact_pos_property_names()
    {
        // GrandTotal 11800 equals SubtotalNet 10000 plus TotalVat 1800 minus a TotalDiscount of 0.
        var wire = new SaleCompletedV2Wire(
            "sale-1", "D-1", "tenant-1", "branch-1", "terminal-1",
            GrandTotal: 11800, SubtotalNet: 10000, TotalVat: 1800, TotalDiscount: 0,
            Currency: "TRY", CashierId: "u-1", CashierName: "Ayşe", CustomerId: null,
            SaleChannel: "POS", ExternalOrderRef: null, FiscalStatus: "COMPLETED", TerminalCode: "T1",
            Lines: [], Payments: [], PaymentDetails: [], ShiftId: "shift-1",
            CompletedAt: new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero),
            StockMode: SaleStockModes.Components);

        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(wire));
        var root = doc.RootElement;

        // Casing is mixed on purpose: saleId and grandTotal are camelCase while TenantId and
        // CustomerId are PascalCase, so each name is asserted exactly.
        Assert.Equal("sale-1", root.GetProperty("saleId").GetString());
        Assert.Equal("tenant-1", root.GetProperty("TenantId").GetString());
        Assert.Equal(11800, root.GetProperty("grandTotal").GetInt64());
        Assert.Equal("COMPONENTS", root.GetProperty("stockMode").GetString());
        // A null CustomerId must still be written as an explicit JSON null, while ikramTotal is
        // expected to be absent altogether.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("CustomerId").ValueKind);
        Assert.False(root.TryGetProperty("ikramTotal", out _));

        var back = JsonSerializer.Deserialize<SaleCompletedV2Wire>(root.GetRawText());
        Assert.Equal(wire.CompletedAt, back!.CompletedAt);
        Assert.Equal(wire.TerminalCode, back.TerminalCode);
    }
}
