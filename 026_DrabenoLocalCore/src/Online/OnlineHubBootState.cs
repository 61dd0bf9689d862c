namespace Drabeno.LocalCore.Online;

/// <summary>Boot sırasında Hub bağlantısının hangi kaynaktan geldiği ve anahtar/marka parmak izleri.</summary>
public sealed record OnlineHubBootState(string Source, string? StoreKeyFingerprint, string? BrandsFingerprint = null)
{
    /// <summary>
    /// Values for Source. TECHNICAL means the stored file supplied the connection.
    /// </summary>
    public const string SourceNone = "NONE";
    public const string SourceTechnical = "TECHNICAL";
    public const string SourceConfig = "CONFIG";
}
