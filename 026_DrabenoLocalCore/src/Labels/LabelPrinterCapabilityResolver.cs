/*
 * Turns a stored command-language setting into a label command language, then into a command
 * builder. Resolve returns an explicit setting as is; in Auto mode it searches the printer's
 * Windows name and driver name for known keywords and flags the result as inferred. CreateBuilder
 * returns null for Auto or any language it does not map.
 */
using Drabeno.Drivers.LabelPrinter.RawCommand;

namespace Drabeno.LocalCore.Labels;

/// <summary>
/// 当驱动语言设为 Auto 时，根据打印机系统名/驱动名推断使用哪种指令语言。
/// </summary>
public static class LabelPrinterCapabilityResolver
{
    // (驱动名关键词, 推断语言)
    // 优先级从上往下：越前则优先级越高。
    private static readonly (string Keyword, LabelCommandLanguage Language)[] KnownModels =
    [
        // XPrinter 系列（TSPL）
        ("XPRINTER",  LabelCommandLanguage.Tspl),
        ("XP-",       LabelCommandLanguage.Tspl),
        // TSC 系列（TSPL）
        ("TSC",       LabelCommandLanguage.Tspl),
        // Zebra 系列（ZPL）
        ("ZEBRA",     LabelCommandLanguage.Zpl),
        ("ZDESIGNER", LabelCommandLanguage.Zpl),
        // Godex 系列（EPL）
        ("GODEX",     LabelCommandLanguage.Epl),
    ];

    /// <summary>
    /// 返回 (解析后的语言, 是否通过自动推断获得)。
    /// 若 <paramref name="commandLanguageSetting"/> 不是 Auto 则直接返回对应枚举。
    /// </summary>
    public static (LabelCommandLanguage Language, bool InferredFromModel) Resolve(
        string? commandLanguageSetting, string? windowsPrinterName, string? driverName)
    {
        // A null, empty or unknown setting fails TryParse and leaves explicitLang at the enum
        // default, which is returned with the flag false; case is ignored, so "auto" also reaches
        // inference.
        if (!Enum.TryParse<LabelCommandLanguage>(
                commandLanguageSetting, ignoreCase: true, out var explicitLang) ||
            explicitLang != LabelCommandLanguage.Auto)
        {
            // 已明确指定语言则直接返回；解析失败时返回默认值
            return (explicitLang, false);
        }

        // Auto 模式：根据打印机名称/驱动名推断
        var haystack = $"{windowsPrinterName} {driverName}".ToUpperInvariant();
        // Null names become empty in the joined text, and the keywords are upper-case. The first
        // keyword in list order that appears anywhere wins, e.g. "label-xp-80" becomes
        // "LABEL-XP-80" and yields Tspl.
        foreach (var (keyword, language) in KnownModels)
        {
            if (haystack.Contains(keyword, StringComparison.Ordinal))
                return (language, true);
        }

        // 推断失败：返回默认值
        return (default, false);
    }

    /// <summary>构建对应语言的指令构建器。</summary>
    public static ILabelCommandBuilder? CreateBuilder(LabelCommandLanguage language) => language switch
    {
        LabelCommandLanguage.Tspl => new TsplCommandBuilder(),
        LabelCommandLanguage.Zpl  => new ZplCommandBuilder(),
        LabelCommandLanguage.Epl  => new EplCommandBuilder(),
        LabelCommandLanguage.PplA => new PplaCommandBuilder(),
        LabelCommandLanguage.PplB => new PplbCommandBuilder(),
        _                         => null,
    };
}
