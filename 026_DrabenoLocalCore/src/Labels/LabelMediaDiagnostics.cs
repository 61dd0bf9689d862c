/*
 * Compares a label template's size and DPI with the paper size and DPI reported by the printer
 * driver, and returns the verdict as an immutable result record with a status code and a Turkish
 * user message. Evaluate is the only entry point. It returns DRIVER_UNKNOWN at once when driver
 * data is absent. Otherwise it scores the worst per-axis difference in both orientations, flags a
 * media mismatch beyond a 1 mm tolerance, and treats a DPI difference only as advice. The two
 * preview request records are plain payload shapes carrying template ids and product context.
 */
namespace Drabeno.LocalCore.Labels
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Yazıcı sürücüsünden okunan kağıt boyutunu, şablon boyutuyla karşılaştırır.
    /// Etiketin mutlak mm ölçüyle basılabilmesi için kritik teşhis: sürücünün bildirdiği
    /// kağıt boyutu şablon boyutuyla uyuşmuyorsa (ör. 63×38 etikete 102×53 rulo) yazıcı
    /// side-margin ile ortalayıp kırpar — bu modül o ihtimali raporlar.
    /// </summary>
    public static class LabelMediaDiagnostics
    {
        // mm cinsinden kabul edilebilir fark (driver rounding'i için).
        private const double ToleranceMm = 1.0;

        /// <summary>
        /// Every result carries exactly one of these three codes in Status; a DPI difference never
        /// changes which code is chosen.
        /// </summary>
        public const string StatusOk = "OK";
        public const string StatusMediaMismatch = "MEDIA_MISMATCH";
        public const string StatusDriverUnknown = "DRIVER_UNKNOWN";

        /// <summary>
        /// Şablon→sürücü karşılaştırması. <paramref name="requireSameOrientation"/> true ise
        /// kağıt yalnızca aynı yönde karşılaştırılır. False ise yön-
        /// bağımsız karşılaştırma yapılır: sayısal zıt (A×B ↔ B×A) da kabul edilir.
        /// </summary>
        public static LabelMediaDiagnosticsResult Evaluate(
            double templateWidthMm,
            double templateHeightMm,
            int templateDpi,
            bool driverInfoAvailable,
            double driverPaperWidthMm,
            double driverPaperHeightMm,
            int? driverDpi,
            string? driverPaperName,
            bool requireSameOrientation = false)
        {
            // When driver info is missing, all driver arguments are ignored: the result holds
            // nulls for them and false for both mismatch flags, so callers must check
            // DriverInfoAvailable or Status before reading driver sizes.
            if (!driverInfoAvailable)
            {
                return new LabelMediaDiagnosticsResult(
                    DriverInfoAvailable: false,
                    TemplateWidthMm: templateWidthMm,
                    TemplateHeightMm: templateHeightMm,
                    TemplateDpi: templateDpi,
                    DriverPaperWidthMm: null,
                    DriverPaperHeightMm: null,
                    DriverDpi: null,
                    DriverPaperName: null,
                    MediaMismatch: false,
                    DpiMismatch: false,
                    Status: StatusDriverUnknown,
                    Message: "Sürücüden kağıt boyutu okunamadı. Yazıcının Windows'ta kurulu ve hazır olduğundan emin olun; ölçü sorunu yaşarsanız sürücünün Yazdırma Tercihleri'nden "
                             + $"kağıt boyutunu {Fmt(templateWidthMm)}×{Fmt(templateHeightMm)} mm yapın.");
            }

            // Each score is the larger of the two per-axis absolute differences, so one bad axis
            // is enough to fail. Example: template 63×38 against driver 102×53 scores max(39, 15)
            // = 39 here.
            var sameOrientationDiff = MaxDiff(driverPaperWidthMm, driverPaperHeightMm, templateWidthMm, templateHeightMm);
            // Same score with the template's width and height swapped; for 63×38 against 102×53
            // this is max(64, 10) = 64, so the minimum below stays 39 and the media is flagged.
            var rotatedDiff = MaxDiff(driverPaperWidthMm, driverPaperHeightMm, templateHeightMm, templateWidthMm);
            // Orientation-free mode keeps the better fit: driver 38.4×63.2 against template 63×38
            // scores 25.2 unrotated but 0.4 rotated, so it passes unless requireSameOrientation is
            // true.
            var chosenDiff = requireSameOrientation ? sameOrientationDiff : Math.Min(sameOrientationDiff, rotatedDiff);
            // The comparison is strictly greater-than, so a difference of exactly 1.0 mm still
            // counts as matching.
            var mismatch = chosenDiff > ToleranceMm;

            // DPI is compared only when both values are known and positive; a null, zero or
            // negative value on either side yields no DPI mismatch.
            var dpiMismatch = driverDpi.HasValue
                              && driverDpi.Value > 0
                              && templateDpi > 0
                              && driverDpi.Value != templateDpi;

            string status;
            string message;
            // A media mismatch takes precedence: its message omits the DPI note, though
            // DpiMismatch is still set in the result.
            if (mismatch)
            {
                status = StatusMediaMismatch;
                message = $"Sürücüde tanımlı kağıt {Fmt(driverPaperWidthMm)}×{Fmt(driverPaperHeightMm)} mm, "
                          + $"şablon {Fmt(templateWidthMm)}×{Fmt(templateHeightMm)} mm. Etiketin doğru ölçüde basılması "
                          + "için Windows → Aygıtlar ve Yazıcılar → bu yazıcı → Yazdırma tercihleri'nden kağıt boyutunu "
                          + $"{Fmt(templateWidthMm)}×{Fmt(templateHeightMm)} mm olarak tanımlayıp varsayılan yapın.";
            }
            else
            {
                status = StatusOk;
                // With matching paper, a DPI difference changes only the wording of the message;
                // Status stays OK.
                message = dpiMismatch
                    ? $"Kağıt boyutu uyumlu. Not: sürücü {driverDpi} DPI bildiriyor, profil {templateDpi} DPI. "
                      + "Baskı yapılır; keskinlik/ölçek beklenenden farklıysa profil DPI'sını sürücüyle eşitleyin."
                    : "Sürücü kağıt boyutu şablonla uyumlu. Etiket birebir ölçüde basmaya hazır.";
            }

            // The driver paper name is passed through unchanged and plays no part in any
            // comparison.
            return new LabelMediaDiagnosticsResult(
                DriverInfoAvailable: true,
                TemplateWidthMm: templateWidthMm,
                TemplateHeightMm: templateHeightMm,
                TemplateDpi: templateDpi,
                DriverPaperWidthMm: driverPaperWidthMm,
                DriverPaperHeightMm: driverPaperHeightMm,
                DriverDpi: driverDpi,
                DriverPaperName: driverPaperName,
                MediaMismatch: mismatch,
                DpiMismatch: dpiMismatch,
                Status: status,
                Message: message);
        }

        /// <summary>
        /// Argument order matters: the first pair is the driver width and height, and the second is
        /// the template in the orientation being tested.
        /// </summary>
        private static double MaxDiff(double aw, double ah, double bw, double bh) =>
            Math.Max(Math.Abs(aw - bw), Math.Abs(ah - bh));

        /// <summary>
        /// Prints up to two decimals, drops trailing zeros and always uses a dot separator, so 63.0
        /// gives "63" and 101.6 gives "101.6".
        /// </summary>
        private static string Fmt(double mm) =>
            mm.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Kağıt boyutu teşhisinin sonucu.
    /// </summary>
    public sealed record LabelMediaDiagnosticsResult(
        bool DriverInfoAvailable,
        double TemplateWidthMm,
        double TemplateHeightMm,
        int TemplateDpi,
        double? DriverPaperWidthMm,
        double? DriverPaperHeightMm,
        int? DriverDpi,
        string? DriverPaperName,
        bool MediaMismatch,
        bool DpiMismatch,
        string Status,
        string Message);

    /// <summary>
    /// Önizleme istek yükü — şablon id, profil patch'i ve ürün bağlamı.
    /// </summary>
    public sealed record LabelPreviewResolveRequest(
        string TemplateId,
        System.Text.Json.JsonElement? Config,
        string ProductId,
        string? VariantId = null,
        string? TemplateType = null);

    /// <summary>
    /// Toplu önizleme bağlam yükü — birden fazla şablon için hangi (varyant, ürün) ile render edileceği.
    /// </summary>
    public sealed record LabelPreviewBatchRequest(
        string[] TemplateIds,
        string? ProductId = null,
        string? VariantId = null);
}
