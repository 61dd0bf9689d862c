namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Directive that tells the local agent to push to a different host.
/// </summary>
public sealed record CloudSyncDirective(
    string BaseUrl,
    string ActivationCode,
    DateTimeOffset? ExpiresAtUtc);
