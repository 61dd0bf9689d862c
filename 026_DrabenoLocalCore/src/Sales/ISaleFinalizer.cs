namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Mali fişi kesilen (ya da fiş gerekmeyen) taslak satışı tamamlar: stok, kasa/cari hareketleri
/// ve bekleyen outbox zarfı bu adımda yazılır.
/// </summary>
public interface ISaleFinalizer
{
    Task<SaleFinalizeOutcome> FinalizeSaleAfterFiscalSuccessAsync(string saleId, CancellationToken ct);
}

/// <summary>Taslak satışı tamamlama denemesinin sonucu.</summary>
public enum SaleFinalizeOutcome
{
    NotFound,
    AlreadyFinalized,
    NotFinalizable,
    Finalized,
}
