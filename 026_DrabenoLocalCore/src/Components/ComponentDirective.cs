namespace Drabeno.LocalCore.Components;

/// Panelden gelen bir bileşenin hedef sürümü + imzası.
public sealed record ComponentDirective(
    string Name,
    string Version,
    string Url,
    string Sha256,
    long SizeBytes,
    string KeyId,
    string Signature);
