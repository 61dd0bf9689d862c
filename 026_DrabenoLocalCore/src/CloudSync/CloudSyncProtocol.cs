using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.CloudSync
{
    /// <summary>
    /// Corpo mandado para a nuvem em cada ciclo. Além da lista de eventos
    /// (que é usada para contar sucesso/duplicidade), carrega a identidade
    /// da instalação, um snapshot de quantos eventos estão pendentes na
    /// outbox e a versão do LocalCore.
    /// </summary>
    /// <param name="Compliance">Snapshot do estado fiscal consolidado por terminal. Opcional: vazio nas instalações que ainda não registraram estado fiscal.</param>
    public sealed record CloudSyncBatch(
        string InstallationId,
        string DeviceFingerprint,
        string TenantId,
        IReadOnlyList<CloudSyncEvent> Events,
        int ProtocolVersion = 2,
        long PendingCount = 0,
        string? LocalCoreVersion = null,
        IReadOnlyList<Fiscal.Compliance.CloudComplianceTerminal>? Compliance = null);

    /// <summary>
    /// Evento que a nuvem recusou (validação ou apply de projeção).
    /// </summary>
    public sealed record CloudSyncRejectedEvent(
        string EventId,
        string Code,
        string Message);

    /// <summary>
    /// Resposta esperada da nuvem para um ciclo de sincronização. A nuvem
    /// pode aceitar parcialmente e marcar duplicados/rejeitados, mantendo o
    /// LocalCore em estado "pendente" para os eventos que não foram
    /// confirmados.
    /// </summary>
    public sealed record CloudSyncAck(
        IReadOnlyList<string> AcceptedEventIds,
        IReadOnlyList<string>? DuplicateEventIds = null,
        IReadOnlyList<CloudSyncRejectedEvent>? RejectedEvents = null,
        bool? CommandsPending = null);

    /// <summary>
    /// Resultado do push ao estado aceito pela nuvem.
    /// <para>Um envio aceito total marca todos os eventos como sincronizados,
    /// inclusive os que chegaram como duplicados. Eventos rejeitados ficam
    /// com erro e crescem tentativas para retry com backoff.</para>
    /// </summary>
    public sealed record CloudSyncPushResult(
        bool Success,
        IReadOnlyList<string> AcceptedEventIds,
        string? Error,
        IReadOnlyList<string> DuplicateEventIds,
        IReadOnlyList<CloudSyncRejectedEvent> RejectedEvents,
        bool CommandsPending = false)
    {
        // Metadados da falha (null/valor padrão nos caminhos de sucesso e nas falhas
        // antigas instanciadas diretamente). Definidos pelos factories para que
        // o logger/circuit-breaker classifiquem sem regex sobre a string.
        public CloudSyncFailureKind FailureKind { get; init; }
        /// <summary>
        /// Null unless a failure was built with a status code.
        /// </summary>
        public int? StatusCode { get; init; }
        /// <summary>
        /// Neither factory fills this; it is set only through an object initializer.
        /// </summary>
        public string? ErrorCode { get; init; }

        /// <summary>Locked-install diagnostics: tenant the device is currently
        /// registered under. Surfaced in the organized sync error log so a
        /// tenant mismatch (org repair) can be corroborated from the client
        /// side, not only from the cloud event. Optional.</summary>
        public string? RegisteredTenantId { get; init; }

        /// <summary>
        /// Duplicates and rejections come back as empty arrays rather than null, so readers can
        /// enumerate them directly.
        /// </summary>
        public static CloudSyncPushResult Ok(IReadOnlyList<string> accepted) =>
            new(true, accepted, null, Array.Empty<string>(), Array.Empty<CloudSyncRejectedEvent>());

        /// <summary>
        /// The lists are stored exactly as passed, with no null replaced by an empty list.
        /// </summary>
        public static CloudSyncPushResult Ok(
            IReadOnlyList<string> accepted,
            IReadOnlyList<string> duplicates,
            IReadOnlyList<CloudSyncRejectedEvent> rejected,
            bool commandsPending = false) =>
            new(true, accepted, null, duplicates, rejected, commandsPending);

        /// <summary>
        /// The one-argument form always classifies the failure as Transient, so a caller that needs
        /// another kind must use the overload below.
        /// </summary>
        public static CloudSyncPushResult Fail(string error) =>
            Fail(error, CloudSyncFailureKind.Transient);

        /// <summary>
        /// Every failure carries empty accepted, duplicate and rejected lists, so no event from the
        /// batch is confirmed by it, and CommandsPending stays false. ErrorCode and
        /// RegisteredTenantId are left unset here.
        /// </summary>
        public static CloudSyncPushResult Fail(
            string error, CloudSyncFailureKind kind, int? statusCode = null) =>
            new(false, Array.Empty<string>(), error, Array.Empty<string>(), Array.Empty<CloudSyncRejectedEvent>())
            {
                FailureKind = kind,
                StatusCode = statusCode
            };
    }
}
