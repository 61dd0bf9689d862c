namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// ENQ'ye ACK gelmediğinde ya da beklenmeyen bir bayt geldiğinde fırlatılır; sürücü bunu E_HANDSHAKE hatasına çevirir.
/// </summary>
public sealed class SelesHandshakeFailedException(string message) : Exception(message);
