/*
 * Holds bridge-wide settings with defaults, plus a logger that discards everything.
 */
using System;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// The three methods have empty bodies; the shared Instance can be reused instead of creating
    /// new objects.
    /// </summary>
    public sealed class NullBridgeLog : IBridgeLog
    {
        public static readonly NullBridgeLog Instance = new NullBridgeLog();
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception? ex = null) { }
    }

    public sealed class TokenBridgeOptions
    {
        public string BridgeVersion { get; set; } = "0.0.0";
        /// <summary>
        /// A fresh GUID in "N" format (32 hex digits, no dashes) for each options object.
        /// </summary>
        public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Four increasing waits by default: 1, 3, 8 and 20 seconds.
        /// </summary>
        public TimeSpan[] FiscalInfoRetryDelays { get; set; } =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(20),
        };

        public int MaxCallbackValueChars { get; set; } = 4096;
        public int MaxCallbacksPerBasket { get; set; } = 20;
    }
}
