namespace Drabeno.LocalCore.Bridge;

/// <summary>Oturum başına üst sınırlar.</summary>
internal sealed record BridgeSessionLimits(
    TimeSpan PingInterval,
    TimeSpan IdleTimeout,
    int MaxConcurrent,
    long MaxBodyBytes,
    int ChunkBytes);
