namespace Drabeno.LocalCore.Courier;

/// <summary>Kurye uygulamasının dispatch listesindeki bir satır.</summary>
public sealed record CourierAppDispatchRow(
    string Id,
    string SourceType,
    string DeliveryStatus,
    long AmountDue,
    long CourierCollects,
    string? PaymentMethod,
    string? OrderNo,
    string? CustomerName,
    string? CustomerPhone,
    string? Address,
    string? Region,
    string? Note,
    string? DispatchedAt,
    string? DepartedAt,
    string? DeliveredAt,
    string? FailedAt,
    string? PromisedAt,
    string? FailureReason);
