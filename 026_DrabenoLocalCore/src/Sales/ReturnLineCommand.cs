namespace Drabeno.LocalCore.Sales;

/// <summary>
/// İade edilecek bir satış satırı. <paramref name="Quantity"/> iade edilecek miktardır;
/// <paramref name="Disposition"/> iade edilen malın stok akıbetini seçer —
/// <see cref="ReturnDispositions"/>.
/// </summary>
public sealed record ReturnLineCommand(string SaleLineId, long Quantity, string Disposition = ReturnDispositions.Restock);
