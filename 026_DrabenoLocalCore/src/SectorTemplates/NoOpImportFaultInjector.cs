/*
 * Supplies an import fault injector whose Check returns without action, so no checkpoint ever
 * fails.
 */
namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Üretim için geçerli no-op enjektör; hiçbir kontrol noktasında hata üretmez.
/// </summary>
public sealed class NoOpImportFaultInjector : IImportFaultInjector
{
  public void Check(ImportFaultCheckpoint checkpoint)
  {
  }
}
