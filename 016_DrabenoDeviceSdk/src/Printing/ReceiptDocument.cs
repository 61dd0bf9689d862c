using System.Collections.Generic;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>A receipt laid out as a sequence of elements.</summary>
public sealed record ReceiptDocument(IReadOnlyList<ReceiptElement> Elements);
