namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>Bir aktarım turunun sonucu: çıkış, gönderilen dilim ve ham bayt sayısı, kota beklemesi.</summary>
public sealed record LogUploadPassResult(
    LogUploadPassOutcome Outcome,
    int SegmentsSent,
    long RawBytesSent,
    TimeSpan? RetryAfter);
