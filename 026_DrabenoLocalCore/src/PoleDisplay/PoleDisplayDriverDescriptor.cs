using Drabeno.DeviceSdk.PoleDisplay;

namespace Drabeno.LocalCore.PoleDisplay;

/// <summary>Secilebilir bir musteri gostergesi surucusunun anahtari, etiketi ve port gereksinimi.</summary>
public sealed record PoleDisplayDriverDescriptor(string Key, string Label, bool RequiresPort);
