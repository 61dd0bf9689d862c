/*
 * Shared vocabulary: four log levels, a log-writing contract, and outcome values for heartbeat and
 * event sends.
 */
namespace Drabeno.CidshowSidecar;

public enum LogLevel { Debug, Info, Warn, Error }

public interface ISidecarLog
{
    void Write(LogLevel level, string message);
}

public enum HeartbeatOutcome { Ok, Unauthorized, Failed, Cancelled }
public enum EventOutcome { Delivered, Unauthorized, Rejected, GaveUp, Cancelled }
