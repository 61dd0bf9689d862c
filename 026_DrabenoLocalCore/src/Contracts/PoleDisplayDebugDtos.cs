using Drabeno.LocalCore.Devices.PoleDisplay;

namespace Drabeno.LocalCore.Contracts;

/// <summary>Raw text test.</summary>
public sealed record PoleDisplayRawRequest(string Data, PoleDisplaySettingsDto Settings);

/// <summary>Format preview.</summary>
public sealed record PoleDisplayPreviewRequest(PoleDisplaySettingsDto Settings, PoleDisplayContentDto Content);
