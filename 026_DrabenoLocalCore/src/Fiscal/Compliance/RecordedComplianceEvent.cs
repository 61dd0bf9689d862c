namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Resultado de registrar un evento de compliance en el chain autoritativo.
/// Refleja el evento del SERVIDOR (no el optimista del dispositivo): su Id,
/// posición (Seq) y huella. <c>Duplicate</c> indica reintento por
/// idempotencia (misma huella) — el registro NO falla.
/// </summary>
public sealed record RecordedComplianceEvent(
    string Id,
    long Seq,
    string IntegrityHash,
    DateTimeOffset OccurredAt,
    bool Duplicate);
