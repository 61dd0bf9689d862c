namespace Drabeno.LocalCore.Fiscal;

/// <summary>Kalıcı sağlık hatası log kararının türleri (bkz. FiscalHealthLogCadence).</summary>
public enum FailureLogKind
{
    /// <summary>Art arda hata sayısı eşiğin altında.</summary>
    BelowThreshold,

    /// <summary>Eşik sonrası ilk kalıcı hata.</summary>
    FirstWarning,

    /// <summary>Aynı kesinti içinde hata kodu değişti.</summary>
    CodeChanged,

    /// <summary>Aynı hata <see cref="FiscalHealthLogCadence.SummaryInterval"/> boyunca sürdü.</summary>
    Summary,

    /// <summary>Aynı hata sürüyor; uyarı satırı yazılmaz.</summary>
    Quiet,
}

/// <summary>
/// <see cref="FiscalHealthLogCadence.OnFailure"/> kararı: tür, varsa önceki hata kodu ve kesinti süresi.
/// </summary>
public sealed record FailureLog(FailureLogKind Kind, string? PreviousCode, TimeSpan Duration);
