namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Yan süreci başlatmak için gereken dosya adı, argümanlar ve yapılandırma satırı.
/// </summary>
public sealed record WhatsAppSidecarStartInfo(
    string FileName,
    IReadOnlyList<string> Arguments,
    string ConfigLine);
