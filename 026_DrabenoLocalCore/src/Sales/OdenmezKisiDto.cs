/*
 * Records that carry one entry out in responses and in for create and update requests; create
 * leaves Sira and LimitDavranisi optional, while update requires Sira and Aktif.
 */
namespace Drabeno.LocalCore.Sales;

/// <summary>
/// When omitted, LimitDavranisi defaults to "ENGEL" and BuAyKullanim to null.
/// </summary>
public sealed record OdenmezKisiResponse(
    string Id, string Ad, string Tur, string? UserId, string? CariId,
    long? AylikLimit, bool Aktif, int Sira,
    string LimitDavranisi = "ENGEL",
    long? BuAyKullanim = null);

public sealed record CreateOdenmezKisiRequest(
    string Ad, string Tur, string? UserId, string? CariId, long? AylikLimit, int? Sira,
    string? LimitDavranisi = null);

public sealed record UpdateOdenmezKisiRequest(
    string Ad, string Tur, string? UserId, string? CariId, long? AylikLimit, int Sira, bool Aktif,
    string? LimitDavranisi = null);
