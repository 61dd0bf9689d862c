namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Un evento de compliance a registrar. <c>OccurredAt</c>,
/// <c>ObservedAt</c>, <c>RecordedAt</c>, su efecto en el chain
/// (<c>Seq</c>/<c>PrevHash</c>/<c>IntegrityHash</c>) y el titular STCF
/// los asigna el servidor en la frontera de confianza
/// (<see cref="IComplianceEventLog"/> + endpoint <c>POST /api/v1/compliance/events</c>).
/// El dispositivo nunca escribe la cadena ni es dueño de esos campos
/// Crear este draft NO persiste nada por
/// sí solo. El UI lee después el <c>ComplianceSnapshot</c>; no crea estos
/// eventos ni fija titularidad.
///
/// <para>
/// <c>TerminalId</c> es obligatorio (a diferencia de
/// <c>UserId</c>/<c>AppRunId</c>/<c>DedupeKey</c>/PolicyVersion), espejo del dueño canónico.
/// </para>
/// </summary>
public sealed record ComplianceEventDraft(
    string TenantId,
    string BranchId,
    string TerminalId,
    string EventType,
    string? UserId = null,
    string? AppRunId = null,
    string? DedupeKey = null,
    // Estados OPCIONALES explícitos y orientados al dispositivo:
    // fiscal_technical_state (ningún valor representa que DGII aceptó una factura),
    // fiscal_obligation_state (registro historial ITBIS / libros 606-607-608),
    // fiscal_declaration_state (estado actual de la declaración ITBIS del período),
    // compliance_view (umbrella ausente/elegible/bloqueo/degradado/aviso). Si son null, el
    // handler los deriva del payload/evento.
    string? TechnicalState = null,
    string? ObligationState = null,
    string? DeclarationState = null,
    string? ComplianceView = null,
    int? PolicyVersion = null,
    object? Device = null,
    object? Payload = null,
    // Id del EVENTO mismo (no de la entidad-objeto). Si el caller lo fija (p. ej. App_Compliance
    // usa el event id del toast para que el outcome y el Decision compartan id y la página detecte
    // el que falta), lo respeta; si no, el handler genera "<prefijo><seq>". El Decision y su
    // outcome SIEMPRE comparten este id (mismo trail = es el mismo Decision).
    string? EventId = null);
