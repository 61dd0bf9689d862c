namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Politika zarfı denetiminin sonucu. Ok ise Policy, ContentHash ve PolicyJson (imzalanan politika
/// metni) dolu; değilse Error nedeni taşır. KeyId iki durumda da zarfı imzalayan anahtardır.
/// </summary>
public sealed record PolicyEnvelopeCheck(
    bool Ok,
    string? Error,
    FiscalCompliancePolicy? Policy,
    string? ContentHash,
    string? KeyId,
    string? PolicyJson);
