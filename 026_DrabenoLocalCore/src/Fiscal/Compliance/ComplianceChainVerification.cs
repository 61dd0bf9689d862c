namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Resultado de verificar la integridad del chain SHA-256 de eventos de
/// compliance (espejo del verificador del servidor <c>ComplianceEventChain</c>).
/// Recalcula cada huella y confirma el encadenado <c>PrevHash</c>. Cadena
/// vacía → ok, count 0. Alterar una fila existente o el encadenado produce
/// <c>Ok=false</c> con el <c>Seq</c> donde empezó la ruptura y un
/// <c>Reason</c> saneado.
/// </summary>
public sealed record ComplianceChainVerification(
    bool Ok,
    long Count,
    long? FirstBrokenSeq,
    string? Reason,
    string? HeadHash);
