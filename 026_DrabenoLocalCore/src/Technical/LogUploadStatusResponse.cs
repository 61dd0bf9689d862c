namespace Drabeno.LocalCore.Technical;

/// <summary>Result of GET/PUT /technical/log-upload.</summary>
public sealed record LogUploadStatusResponse(
    bool LocalEnabled,
    DateTimeOffset? LocalChangedAtUtc,
    string? LocalChangedBy,
    bool ServerEnabled,
    DateTimeOffset? DirectiveReceivedAtUtc,
    int? UploadIntervalSeconds,
    int? BackfillDays,
    DateTimeOffset? LastPassAtUtc,
    DateTimeOffset? LastSuccessAtUtc,
    string? LastOutcome,
    int TrackedFiles,
    int CompletedFiles);
