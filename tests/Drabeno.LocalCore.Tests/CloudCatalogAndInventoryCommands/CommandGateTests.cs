/*
 * Checks the gates a cloud command passes before it changes data. It covers modules the licence
 * lacks, payload validation that fails with its own error code, and a redelivered stock entry that
 * is acked twice but applied once.
 */
extern alias commandcloud;

using Dapper;
using Drabeno.LocalCore.Tests.Start;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudCatalogAndInventoryCommands;

public sealed class CommandGateTests
{
    [Fact]
    public async Task Office_ledger_commands_are_refused_unlicensed_a_bad_payload_fails_with_its_code_and_a_redelivered_stock_entry_is_applied_once()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Commands.Host(cloud);
        var client = await FirstSetup.SignedInAsync(host);
        var product = await Commands.ProductAsync(client, "Pirinç 1 kg", 0);

        // Cari, bank and office purchase commands need the e-document module, which this licence lacks.
        foreach (var type in new[] { "RecordCariMovement", "ReverseCariMovement", "RecordBankMovement", "ReverseBankMovement", "RecordOfficePurchaseInvoice" })
            Assert.Equal("FAILED:MODULE_NOT_LICENSED", await Commands.RunAsync(host, cloud, type, "{}"));

        // A CREDIT payment with no supplier fails validation, and no stock is added.
        Assert.Equal("FAILED:VALIDATION_SUPPLIER_REQUIRED", await Commands.RunAsync(host, cloud, "RecordStockEntry",
            $$"""{"paymentMethod":"CREDIT","lines":[{"productId":"{{product}}","quantity":2000}]}"""));

        var entry = cloud.Enqueue("RecordStockEntry", $$"""{"lines":[{"productId":"{{product}}","quantity":2000,"unitCost":4100}]}""");
        Assert.Equal("APPLIED", await Commands.RunAsync(host, entry));
        cloud.Redeliver(entry.CommandId);
        Assert.Equal("APPLIED", await Commands.RunAsync(host, entry));
        // Both deliveries were acked to the cloud.
        Assert.Equal(2, entry.AckCount);

        using var db = host.OpenDb();
        // Stock stays at 2000, not 4000, so the second delivery added nothing.
        Assert.Equal(2000L, db.ExecuteScalar<long>("SELECT COALESCE(SUM(quantity),0) FROM stock_snapshots WHERE product_id=@P", new { P = product }));
        // The entry's unit cost of 4100 replaced the back-office purchase price of 5000.
        Assert.Equal(4100L, db.ExecuteScalar<long>("SELECT purchase_price FROM products WHERE id=@P", new { P = product }));
    }
}
