namespace Drabeno.LocalCore.PaymentMethods;

/// <summary>Ödeme yöntemlerinin yeni sırası: her kalem bir yöntem kimliği ve sıra değeri.</summary>
public sealed record ReorderPaymentMethodsRequest(List<ReorderPaymentMethodItem> Items);

public sealed record ReorderPaymentMethodItem(string Id, int Sira);
