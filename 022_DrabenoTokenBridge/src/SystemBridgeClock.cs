/*
 * Supplies the real UTC time through IBridgeClock via one shared instance.
 */
using System;

namespace Drabeno.TokenBridge
{
    public sealed class SystemBridgeClock : IBridgeClock
    {
        public static readonly SystemBridgeClock Instance = new SystemBridgeClock();

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
