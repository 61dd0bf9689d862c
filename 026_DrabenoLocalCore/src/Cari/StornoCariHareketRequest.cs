/*
 * Immutable request whose single description defaults to null when omitted.
 */
namespace Drabeno.LocalCore.Cari;

public sealed record StornoCariHareketRequest(string? Aciklama = null);
