/*
 * A record of three settings for the field-sales LAN listener: boot flag, port and TLS flag.
 */
namespace Drabeno.LocalCore.FieldSales;

public sealed record FieldSalesLanRuntimeInfo(bool BootEnabled, int Port, bool TlsEnabled);
