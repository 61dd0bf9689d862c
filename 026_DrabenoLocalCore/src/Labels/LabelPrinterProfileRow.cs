/*
 * Mutable record of one label printer profile, grouping connection details, command language,
 * media geometry, calibration offsets and scaling, print settings, default and active flags,
 * timestamps and a row version, with no logic of its own; non-nullable strings start empty and
 * nullable members may be left unset.
 */
namespace Drabeno.LocalCore.Labels
{
    public sealed class LabelPrinterProfileRow
    {
        public string Id { get; set; } = string.Empty;
        public string? BranchId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// ConnectionType is free text; nothing here ties it to which connection fields below are
        /// filled.
        /// </summary>
        public string ConnectionType { get; set; } = string.Empty;
        public string? WindowsPrinterName { get; set; }
        public string? DriverName { get; set; }
        public string? NetworkHost { get; set; }
        /// <summary>
        /// Nullable ints keep zero apart from unset.
        /// </summary>
        public int? NetworkPort { get; set; }
        public int? UsbVendorId { get; set; }
        public int? UsbProductId { get; set; }
        public string CommandLanguage { get; set; } = string.Empty;
        /// <summary>
        /// Non-nullable numbers such as Dpi, ScaleX and CopiesDefault start at zero, not one,
        /// unless assigned.
        /// </summary>
        public int Dpi { get; set; }
        public decimal DefaultWidthMm { get; set; }
        public decimal DefaultHeightMm { get; set; }
        public string SensorType { get; set; } = string.Empty;
        public decimal GapMm { get; set; }
        public decimal GapOffsetMm { get; set; }
        public decimal OffsetXMm { get; set; }
        public decimal OffsetYMm { get; set; }
        public decimal ScaleX { get; set; }
        public decimal ScaleY { get; set; }
        public int? PrintDensity { get; set; }
        public int? PrintSpeed { get; set; }
        public decimal FeedAfterPrintMm { get; set; }
        public bool Mirror { get; set; }
        public bool Rotate180 { get; set; }
        public int CopiesDefault { get; set; }
        public string? DefaultTemplateId { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Timestamps are plain strings with no format check.
        /// </summary>
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;
        public string? LastUsedAt { get; set; }
        public long RowVersion { get; set; }
    }
}
