namespace Drabeno.LocalCore.Courier;

/// <summary>Kuryenin uygulamadan gönderdiği canlı konum ping'i.</summary>
public sealed record CourierAppLocationRequest(double? Latitude, double? Longitude, double? AccuracyM = null);
