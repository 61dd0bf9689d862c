using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// database endpoint ที่ใช้ตรวจการเชื่อมต่อ — รองรับ Postgres เท่านั้น
/// รายการหลาย host (<c>Host=a,b</c>) ใช้ host แรก; host ที่ฝาก port มาในรูป
/// <c>host:port</c> จะแยก port ออกมาใช้แทน port ของ connection string
/// </summary>
public sealed record DatabaseEndpoint(string Host, int Port, bool IsRemote)
{
    /// <summary>
    /// แปลง provider + connection string → endpoint ผ่าน
    /// <see cref="NpgsqlConnectionStringBuilder"/> (port ว่างใช้ 5432); host ที่มี <c>]</c>
    /// หรือมี <c>:</c> มากกว่าหนึ่งตัว (IPv6) คงเดิม — provider อื่น / host ว่าง /
    /// connection string พัง คืน <c>null</c>
    /// </summary>
    public static DatabaseEndpoint? FromConnectionString(string provider, string connectionString)
    {
        if (!provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            // Only the first entry of a comma list is used. An empty host makes the method return
            // null.
            var host = (builder.Host ?? "").Split(',')[0].Trim();
            if (host.Length == 0)
                return null;
            var port = builder.Port > 0 ? builder.Port : 5432;
            // ฝาก port ตรง ๆ: host:5433 → แยก port ออก ถ้าไม่ใช่รูปแบบ
            // host:port ตรง (เช่น IPv6 ดิบ) คงเดิม
            var colon = host.LastIndexOf(':');
            // "db:5433" becomes host "db" with port 5433. "fe80::1" (several colons) and
            // "[::1]:5433" (contains ']') stay whole. colon > 0 leaves ":5433" untouched.
            if (colon > 0 && !host.Contains(']') &&
                host.Count(c => c == ':') == 1 &&
                int.TryParse(host[(colon + 1)..], out var embedded))
            {
                port = embedded;
                host = host[..colon];
            }
            return new DatabaseEndpoint(host, port, IsRemote: !IsLocalHost(host));
        }
        catch (ArgumentException)
        {
            // A connection string the builder rejects ends up here as null.
            return null;
        }
    }

    internal static bool IsLocalHost(string host)
    {
        // Only localhost, ".", this machine's name and loopback IPs (bracketed or not) count as
        // local. Any other name is treated as remote.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == ".")
            return true;
        if (host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        return System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var ip) &&
               System.Net.IPAddress.IsLoopback(ip);
    }
}

/// <summary>ผลวินิจฉัยการเชื่อมต่อ database: verdict, endpoint, gateway ที่พบ และเวลาที่ตรวจ</summary>
public sealed record DatabaseLinkReport(
    DatabaseLinkVerdict Verdict,
    string Host,
    int Port,
    bool IsRemote,
    string? Gateway,
    DateTimeOffset CheckedAtUtc);
