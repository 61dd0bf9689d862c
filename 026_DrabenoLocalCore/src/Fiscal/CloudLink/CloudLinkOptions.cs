namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// Configures the CloudLink listener that fiscal devices push to.
/// Default OFF: no listener binds unless explicitly enabled.
/// </summary>
public sealed class CloudLinkOptions
{
    /// <summary>
    /// In .NET configuration, the colon nests this under a Fiscal section, then CloudLink.
    /// </summary>
    public const string SectionName = "Fiscal:CloudLink";

    public bool Enabled { get; init; } = false;

    public int Port { get; init; } = 5203;

    public string PathBase { get; init; } = "/hugin/v1";
}
