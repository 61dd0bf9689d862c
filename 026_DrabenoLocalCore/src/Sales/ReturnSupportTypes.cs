namespace Drabeno.LocalCore.Sales;

/// <summary>İade «sipariş no» aramasının hangi numaralara bakacağı.</summary>
public enum ReturnOrderNumberScope
{
    None,
    Receipts,
    FiscalOnly,
    All,
}

public enum CardRefundGatewayStatus
{
    NoCardLeg,
    NotCollected,
    Refunded,
    Declined,
    Unreachable,
    MissingBankReference,
    SkippedNoDevice,
    SkippedIntegrationDisabled,
}

/// <summary>Satışın bir ödeme kalemi (iade dağıtımı için).</summary>
public sealed record PaymentLeg(string Id, long Amount, long ChangeGiven);
