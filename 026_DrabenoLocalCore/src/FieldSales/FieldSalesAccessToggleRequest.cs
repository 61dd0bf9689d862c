using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Saha Satış erişim anahtarını açma/kapatma isteği.
/// </summary>
public sealed record FieldSalesAccessToggleRequest(bool Enabled);
