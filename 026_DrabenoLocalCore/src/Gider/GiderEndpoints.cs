/*
 * Request records for GiderKategori: create takes only Ad; update adds IsActive and RowVersion.
 */
namespace Drabeno.LocalCore.Gider;

public sealed record CreateGiderKategoriRequest(string Ad);
public sealed record UpdateGiderKategoriRequest(string Ad, bool IsActive, long RowVersion);
