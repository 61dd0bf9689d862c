/*
 * The outcomes a single log upload pass can end with.
 */
namespace Drabeno.LocalCore.Diagnostics.LogUpload;

public enum LogUploadPassOutcome
{
    Completed,
    MoreRemaining,
    NotReady,
    Disabled,
    QuotaPaused,
    Transient,
}
