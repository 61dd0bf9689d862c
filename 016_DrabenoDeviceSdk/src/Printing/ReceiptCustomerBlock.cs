/*
 * Receipt customer-block settings; defaults place it after meta, emphasized, with order total.
 */
namespace Drabeno.DeviceSdk.Printing;

public sealed record ReceiptCustomerBlock(
    ReceiptCustomerBlockPosition Position = ReceiptCustomerBlockPosition.AfterMeta,
    bool Emphasized = true,
    bool ShowOrderTotal = true);
