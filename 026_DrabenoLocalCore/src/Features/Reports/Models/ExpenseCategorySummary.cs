namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Day expense category aggregate. Category id stable code; category name display
/// snapshot value. Another side a code invent etmez.
/// </summary>
public sealed record ExpenseCategorySummary(
    string CategoryId,
    string CategoryName,
    long AmountMinor,
    long ItemCount);
