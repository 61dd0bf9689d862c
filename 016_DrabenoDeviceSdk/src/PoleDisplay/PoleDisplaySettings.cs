/*
 * Holds the pole display's settings as an immutable record whose init-only properties can be
 * copied with a `with` expression: serial-port parameters, display size and charset, label and
 * welcome texts, number formatting, timing values and custom command strings.
 */
using System.Collections.Generic;

namespace Drabeno.DeviceSdk.PoleDisplay
{
    public sealed record PoleDisplaySettings
    {
        /// <summary>
        /// A static, read-only list shared by every instance; the default BaudRate of 9600 is one
        /// of its entries, but nothing in this record checks BaudRate against it.
        /// </summary>
        public static IReadOnlyList<int> SupportedBaudRates { get; } = new[]
        {
            1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200
        };

        /// <summary>
        /// With no initializer, Enabled defaults to false and Protocol to its enum's zero value.
        /// </summary>
        public bool Enabled { get; init; }

        public string DriverKey { get; init; } = "generic-serial";

        public PoleDisplayProtocol Protocol { get; init; }

        /// <summary>
        /// PortName has no default, so it stays null unless it is set.
        /// </summary>
        public string? PortName { get; init; }

        public int BaudRate { get; init; } = 9600;

        public PoleDisplayParity Parity { get; init; } = PoleDisplayParity.None;

        public int DataBits { get; init; } = 8;

        public int StopBits { get; init; } = 1;

        public int Columns { get; init; } = 20;

        public int Rows { get; init; } = 2;

        public PoleDisplayCharset Charset { get; init; } = PoleDisplayCharset.Ascii;

        public string? CodePageCommand { get; init; }

        public string WelcomeLine1 { get; init; } = "HOSGELDINIZ";

        public string WelcomeLine2 { get; init; } = string.Empty;

        public string TotalLabel { get; init; } = "TOPLAM";

        public string PaidLabel { get; init; } = "ODENEN";

        public string ChangeLabel { get; init; } = "PARA USTU";

        public bool ShowLastItem { get; init; } = true;

        public int PaidHoldSeconds { get; init; } = 8;

        public string DecimalSeparator { get; init; } = ",";

        /// <summary>
        /// DecimalSeparator holds the separator text, while ThousandsSeparator is only an on/off
        /// flag.
        /// </summary>
        public bool ThousandsSeparator { get; init; } = true;

        public bool ClearBeforeWrite { get; init; } = true;

        public int WriteTimeoutMs { get; init; } = 1_000;

        public int ReconnectDelayMs { get; init; } = 3_000;

        /// <summary>
        /// The doubled backslashes mean these defaults hold literal backslash-x escape text, not
        /// control characters.
        /// </summary>
        public string CustomInit { get; init; } = "\\x1B@";

        public string CustomClear { get; init; } = "\\x0C";

        public string CustomRow1Prefix { get; init; } = "\\x1F$\\x01\\x01";

        /// <summary>
        /// An empty suffix or indicator adds no text.
        /// </summary>
        public string CustomRow1Suffix { get; init; } = string.Empty;

        public string CustomRow2Prefix { get; init; } = "\\x1F$\\x01\\x02";

        public string CustomRow2Suffix { get; init; } = string.Empty;

        public string CustomIndicator { get; init; } = string.Empty;
    }
}
