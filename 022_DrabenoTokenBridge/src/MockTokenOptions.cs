/*
 * Holds settings for a mock token provider: an identity string, the initial connection state, a
 * section list, a callback delay, a device index and a default behavior, each with a default
 * value.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.TokenBridge
{
    public sealed class MockTokenOptions
    {
        public string FiscalId { get; set; } = "MOCK-X30TR-0001";

        public bool StartConnected { get; set; } = true;

        /// <summary>Varsayılan bölüm kümesi.</summary>
        public List<SectionInfo> Sections { get; set; } = new List<SectionInfo>
        {
            new SectionInfo { SectionNo = 1, Name = "KISIM 1 %1", TaxPercent = 100 },
            new SectionInfo { SectionNo = 2, Name = "KISIM 2 %10", TaxPercent = 1000 },
            new SectionInfo { SectionNo = 3, Name = "KISIM 3 %20", TaxPercent = 2000 },
            new SectionInfo { SectionNo = 4, Name = "KISIM 4 %0", TaxPercent = 0 },
        };

        public TimeSpan CallbackDelay { get; set; } = TimeSpan.FromMilliseconds(50);

        public int DeviceIndex { get; set; }

        /// <summary>
        /// When not set, this is the enum's zero value.
        /// </summary>
        public MockBehavior DefaultBehavior { get; set; }
    }
}
