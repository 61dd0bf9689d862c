using Drabeno.DeviceSdk.Scale;

namespace Drabeno.LocalCore.Scale;

/// <summary>
/// Terazi status mesaji: baglanti durumu, surucu, agirlik okumasi ya da
/// hata bilgisi.
/// </summary>
public sealed record ScaleStatusPayload(
    bool Connected,
    string Driver,
    decimal? WeightKg = null,
    bool? Stable = null,
    DateTimeOffset? ReadAtUtc = null,
    string? Code = null,
    string? Message = null,
    bool? Retryable = null)
{
    /// <summary>
    /// Okuma denemesinin sonucundan status mesaji kurar; basarili
    /// okumada kg/stable/read_at, hatada code/message/retryable dolar.
    /// </summary>
    public static ScaleStatusPayload FromResult(
        ScaleSettingsFingerprint fingerprint,
        ScaleResult<ScaleReading> result)
    {
        // The driver label comes from the fingerprint, so every branch reports the same driver
        // even when the reading fails.
        var driver = fingerprint.DriverLabel;
        if (result.IsSuccess)
        {
            // Value is read only after IsSuccess, so the failure branches never touch it.
            var reading = result.Value;
            // On success the error fields stay null; SameStateAs then compares a null Code against
            // any earlier error code and reports a change.
            return new ScaleStatusPayload(
                Connected: true,
                Driver: driver,
                WeightKg: reading.WeightKg,
                Stable: reading.Stable,
                ReadAtUtc: reading.ReadAtUtc);
        }

        // Teraziden henuz agirlik verisi gelmemis: baglanti acik sayilir,
        // okuma stabil degil.
        if (result.Error.Kind == ScaleErrorKind.NoWeightData)
        {
            // No weight yet is not treated as a fault: Connected stays true and WeightKg stays
            // null, so screens keep the link shown without a weight.
            return new ScaleStatusPayload(
                Connected: true,
                Driver: driver,
                Stable: false);
        }

        // Every other error kind marks the scale disconnected and carries the error's code, user
        // message and retry flag.
        return new ScaleStatusPayload(
            Connected: false,
            Driver: driver,
            Code: result.Error.Code,
            Message: result.Error.UserMessage,
            Retryable: result.Error.IsRetryable);
    }

    /// <summary>
    /// Terazi portu acildi ama henuz gecerli agirlik verisi yok:
    /// disconnected + E_WAITING, tekrar denenebilir.
    /// </summary>
    public static ScaleStatusPayload Waiting(string driver) =>
        new(
            Connected: false,
            Driver: driver,
            Code: "E_WAITING",
            Message: "Terazi baglandi, veri bekleniyor. Terazinin acik oldugunu kontrol edin.",
            Retryable: true);

    /// <summary>
    /// Teraziden port gitmis: son status'u tekrarlamak yerine
    /// disconnected + E_CONN.
    /// </summary>
    public static ScaleStatusPayload PortClosed(string driver) =>
        new(
            Connected: false,
            Driver: driver,
            Code: "E_CONN",
            Message: "Terazi baglantisi kapandi, yeniden baglaniliyor.",
            Retryable: true);

    /// <summary>
    /// Sadece anlamli durum alanlarini karsilastirir: baglanti, weight,
    /// stable ve hata kodu ayniysa true (okuma saati farkli olsa da);
    /// biri degistiginde false.
    /// </summary>
    public bool SameStateAs(ScaleStatusPayload? other) =>
        other is not null &&
        Connected == other.Connected &&
        WeightKg == other.WeightKg &&
        Stable == other.Stable &&
        string.Equals(Code, other.Code, StringComparison.Ordinal);
}

/// <summary>
/// Terazi status olayi: hangi settings_fingerprint icin yayinlandigi ve
/// mesaj. Baglanti ayar degisince eski olay farkli fingerprint tasir.
/// </summary>
public sealed record ScaleStatusChange(
    ScaleSettingsFingerprint Fingerprint,
    ScaleStatusPayload Status);
