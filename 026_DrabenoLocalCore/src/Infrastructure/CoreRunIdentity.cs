using System.Reflection;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// ตัวตนของ "หนึ่งการรัน process LocalCore" แบบ static บน process ตัวเดียว ใช้แยก
/// การรันครั้งเก่า/ครั้งใหม่ออกจากกัน พร้อมเลขรุ่นของ binary ที่กำลังรัน
/// </summary>
public static class CoreRunIdentity
{
    /// <summary>เลขรุ่นของ binary LocalCore ที่กำลังรัน (อ่านจาก attribute ของ assembly)</summary>
    public static string AppVersion { get; } = ReadVersion();

    /// <summary>อ่านเวอร์ชันจาก <c>InformationalVersion</c> ของ assembly — ค่านี้อาจต่อ source
    /// revision ด้วย <c>+</c> (<c>1.4.0+ab12cd34</c>) จึงตัดส่วนตั้งแต่ <c>+</c> ออก ถ้าไม่มี
    /// ใช้เวอร์ชันของ assembly name แทน (<c>unknown</c> ถ้าไม่มีทั้งคู่)</summary>
    private static string ReadVersion()
    {
        var asm = typeof(CoreRunIdentity).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // "is > 0" keeps the whole string when '+' is missing or comes first. For example
            // "1.4.0+ab12cd34" becomes "1.4.0".
            var trimmed = info.IndexOf('+', StringComparison.Ordinal) is > 0 and var plusIdx
                ? info[..plusIdx]
                : info;
            return trimmed;
        }
        // Reached only when InformationalVersion is missing or blank.
        return asm.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>ค่า ULID ของ process นี้ (สร้างครั้งเดียวตอน static init)</summary>
    public static string Id { get; } = Ulid.NewUlid();
}
