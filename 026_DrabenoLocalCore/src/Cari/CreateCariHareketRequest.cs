/*
 * Immutable movement request; cash account and payment type default to null.
 */
namespace Drabeno.LocalCore.Cari;

public sealed record CreateCariHareketRequest(long TutarKurus, string? Aciklama, string? KasaHesapId = null, string? OdemeTuru = null);
