namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Uzlaştırma özeti — anlık, salt okunur bir sayım/sağlama toplamı.
/// Tüketici bunu kendi tarafındaki aynı aralığın değeriyle kıyaslar.
/// </summary>
/// <param name="BranchId">Aralık tek şubeye aitse o şube, aksi halde varsayılan şube.</param>
/// <param name="FromSeq">İstekteki aralığın alt sınırı (negatif gelmez).</param>
/// <param name="ToSeq">İstekteki üst sınır; verilmezse o anki tepe seq (outbox MAX(seq)).</param>
/// <param name="Count">Aralıktaki dead-letter olmayan olay sayısı (hash zincirine girenler).</param>
/// <param name="RollingHash">Zincirin <see cref="ToSeq"/> sınırındaki durumu, küçük harf hex SHA256.</param>
/// <param name="PendingCount">Aralıkta henüz gönderilmemiş (dead olmayan) olay sayısı.</param>
/// <param name="DeadCount">Aralıktaki dead-letter olay sayısı.</param>
public sealed record ReconcileResult(
    string BranchId,
    long FromSeq,
    long ToSeq,
    long Count,
    string RollingHash,
    long PendingCount,
    long DeadCount);
