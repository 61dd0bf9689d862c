namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <b>Komut döngüsünün HTTP uçları</b>. Kurulum bekleyen komutları cloud'dan <b>çeker</b> ve her komutun
/// uygulama sonucunu cloud'a bildirir.
/// </summary>
public interface ICommandCloudClient
{
    /// <summary>
    /// Bekleyen komutları teslim et (henüz ack'lanmamışlar, sırayla). Boş liste = bekleyen komut yok.
    /// </summary>
    Task<IReadOnlyList<CommandEnvelope>> PullAsync(int max, CancellationToken ct);

    /// <summary>
    /// Komutun uygulama sonucunu cloud'a bildir. Sonuç metni payload/PII taşıyabileceği için loglanmamalıdır.
    /// </summary>
    Task<CommandAckResult> AckAsync(string commandId, CommandAck ack, CancellationToken ct);

    /// <summary>
    /// Pull'un sunucu ipucuyla birlikte sonucu: varsayılan pass-through — ipucu
    /// gönderen implementasyonlar bu metodu ezer.
    /// </summary>
    async Task<CommandPullResult> PullWithHintAsync(int max, CancellationToken ct)
    {
        // Default interface implementation: implementations that do not override it report no poll
        // hint and no failure kind.
        var commands = await PullAsync(max, ct);
        return new CommandPullResult(commands, null);
    }
}

/// <summary>
/// <c>PullWithHintAsync</c> sonucu: teslim edilen komutlar + sunucunun bir sonraki çekme için
/// bekleme ipucu. <paramref name="NextPollAfterSeconds"/> ipucu yoksa null.
/// <paramref name="FailureKind"/> hata sınıfı; varsayılan null = hata sınıfı yok.
/// </summary>
public sealed record CommandPullResult(
    IReadOnlyList<CommandEnvelope> Commands,
    int? NextPollAfterSeconds,
    CloudSyncFailureKind? FailureKind = null);

/// <summary>
/// Ack HTTP sonucu — <c>Success</c> + HTTP durum kodu. <see cref="Error"/> sunucu gövdesi
/// payload/PII taşıyabileceği için loglanmamalıdır.
/// </summary>
public sealed record CommandAckResult(bool Success, int? HttpStatus, string? Error)
{
    /// <summary>
    /// HTTP 409: komut bu kuruluma ait değil veya lease süresi doldu.
    /// </summary>
    public bool NotLeaseOwner => HttpStatus == 409;

    /// <summary>Başarı VEYA not-owner — komut yerel tarafta kapanmış sayılır.</summary>
    public bool Settled => Success || NotLeaseOwner;

    /// <summary>
    /// Ok always carries a null error, so only failed acks have an error body.
    /// </summary>
    public static CommandAckResult Ok(int status) => new(true, status, null);
    /// <summary>
    /// Status may be null; in that case NotLeaseOwner is false and the ack does not count as
    /// settled.
    /// </summary>
    public static CommandAckResult Fail(int? status, string error) => new(false, status, error);
}
