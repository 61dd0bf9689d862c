namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// İstemci başlığı gelmediğinde istemciyi yerel porttan tanımak için kullanılan port ayarları.
/// </summary>
public sealed record RequestLogContextOptions(int? WaiterLanPort, int? FieldSalesLanPort, int? CallerIdLanPort);
