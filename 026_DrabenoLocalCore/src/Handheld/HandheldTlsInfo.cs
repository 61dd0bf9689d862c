using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Drabeno.LocalCore.Handheld;

/// <summary>TLS cert thumbprint returned to an enrolling device.</summary>
public sealed record HandheldTlsInfo(string? CertSha256);
