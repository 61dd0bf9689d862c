using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Diagnostics.LogUpload
{
    /// <summary>Sunucudan gelen ham log aktarım yönergesi:
    /// <c>{ Enabled, UploadIntervalSeconds, ErrorFlushSeconds, MaxSegmentRawBytes, BackfillDays, Sources, Requests }</c>.</summary>
    public sealed record LogUploadDirective(
        bool Enabled,
        int UploadIntervalSeconds,
        int ErrorFlushSeconds,
        int MaxSegmentRawBytes,
        int BackfillDays,
        IReadOnlyList<string> Sources,
        IReadOnlyList<LogUploadRequest>? Requests = null)
    {
        /// <summary>
        /// A request may span at most 31 days counted inclusively. FromDate to a ToDate 30 days
        /// later is kept; 31 days later is dropped. A null request list becomes empty.
        /// </summary>
        internal const int MaxRequestDays = 31;

        /// <summary>Sınırları kenetlenmiş kopya; geçersiz istekler (RequestId boş, ToDate&lt;FromDate
        /// ya da <see cref="MaxRequestDays"/> günü aşan aralık) düşürülür.</summary>
        public LogUploadDirective Normalized() => this with
        {
            UploadIntervalSeconds = Math.Clamp(UploadIntervalSeconds, 60, 86400),
            ErrorFlushSeconds = Math.Clamp(ErrorFlushSeconds, 15, 3600),
            MaxSegmentRawBytes = Math.Clamp(MaxSegmentRawBytes, 65_536, 8_388_608),
            BackfillDays = Math.Clamp(BackfillDays, 1, 30),
            Requests = (Requests ?? (IReadOnlyList<LogUploadRequest>)Array.Empty<LogUploadRequest>())
                .Where(r => r.RequestId != Guid.Empty && r.ToDate >= r.FromDate && r.ToDate.DayNumber - r.FromDate.DayNumber < MaxRequestDays)
                .ToList(),
        };
    }

    /// <summary>
    /// Sunucudan gelen tarih aralıklı log gönderim isteği; tarihler yereldir.
    /// </summary>
    public sealed record LogUploadRequest(Guid RequestId, DateOnly FromDate, DateOnly ToDate, IReadOnlyList<string> Sources);
}
