/*
 * A mutable progress record for one snapshot bootstrap section: its name and state, the requesting
 * command id, event count, text timestamps and last error.
 */
namespace Drabeno.LocalCore.CloudSync;

/// <summary>Snapshot bootstrap'ında tek bir bölümün durumu.</summary>
public sealed class SnapshotSectionStatus
{
    public string? CommandId { get; set; }

    public long EventCount { get; set; }

    public string? RequestedAt { get; set; }

    public string? CompletedAt { get; set; }

    public string? LastError { get; set; }

    public string Section { get; set; } = "";

    public string State { get; set; } = "";
}
