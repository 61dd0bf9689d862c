namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>Import akışındaki kontrol noktaları, çalışma sırasıyla.</summary>
public enum ImportFaultCheckpoint
{
    AfterCategoriesCreated,
    AfterProductsCreated,
    AfterFirstImageMoved,
    AfterShortcutsCreated,
    BeforeCommit,
}
