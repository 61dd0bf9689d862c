namespace Drabeno.LocalCore.SectorTemplates;

public enum SectorTemplateIssueSeverity
{
    Error,
    Warning,
}
