namespace Drabeno.LocalCore.Fiscal;

/// <summary>Cihazda mali iade belgesi sonucu.</summary>
public enum FiscalReturnStatus
{
    NotApplicable,
    Returned,
    WarnAndProceed,
    Blocked
}

/// <summary>Kart iadesinin cihazdaki sonucu.</summary>
public enum CardRefundStatus
{
    Refunded,
    DeviceDeclined,
    DeviceUnreachable,
    SkippedNoAction,
    SkippedNoDevice,
    SkippedIntegrationDisabled
}

/// <summary>Mock cihaza düşüş logunun bu çağrıdaki biçimi.</summary>
public enum MockFallbackLogKind
{
    First,
    Quiet,
    Summary
}
