namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Import'un kontrol noktalarında çağrılır; testler burada hata üreterek geri almayı sınar.
/// </summary>
public interface IImportFaultInjector
{
    void Check(ImportFaultCheckpoint checkpoint);
}
