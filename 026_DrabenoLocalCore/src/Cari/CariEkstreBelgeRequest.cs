namespace Drabeno.LocalCore.Cari;

// Cari ekstre yazdırma isteği.
public sealed record CariEkstreBelgeRequest(
    string From,
    string To,
    string Language,
    string? PrinterId = null);
