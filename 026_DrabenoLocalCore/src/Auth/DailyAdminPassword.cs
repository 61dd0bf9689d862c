/*
 * Checks a technician's daily password. The local day in a given time zone, written as yyyyMMdd,
 * is signed with HMAC-SHA256 under a secret and reduced to an eight-digit code. IsEnabled reads
 * the secret through configuration, while Matches reads the same variable name straight from the
 * environment. ResolveTimeZone supplies the zone that callers pass to Matches.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Teknisyenin günlük SUPER_ADMIN şifresi: kullanıcı adı boş girişte denenir. Şifre, yerel gün
/// (yyyyMMdd) üzerinden <c>DRABENO_DAILY_ADMIN_SECRET</c> anahtarıyla HMAC-SHA256'dan türetilen
/// 8 hanedir. Anahtar yoksa günlük giriş kapalıdır.
/// </summary>
public static class DailyAdminPassword
{
    public const string SecretVariable = "DRABENO_DAILY_ADMIN_SECRET";

    public static bool IsEnabled(IConfiguration configuration)
        => !string.IsNullOrWhiteSpace(configuration[SecretVariable]);

    /// <summary><c>Auth:DailyAdminTimeZone</c>, yoksa Europe/Istanbul; bulunamazsa yerel saat dilimi.</summary>
    public static TimeZoneInfo ResolveTimeZone(IConfiguration configuration)
    {
        // A configured id is used exactly as given, and the default id applies only when the key
        // is missing.
        var id = configuration["Auth:DailyAdminTimeZone"] ?? "Europe/Istanbul";
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // An unknown or corrupt zone id falls back to the machine's own zone instead of
            // throwing.
            return TimeZoneInfo.Local;
        }
    }

    public static bool Matches(string password, DateTimeOffset now, TimeZoneInfo timeZone)
    {
        var secret = Environment.GetEnvironmentVariable(SecretVariable);
        if (string.IsNullOrWhiteSpace(secret))
            return false;

        // The day is taken from the converted time, so the code changes at midnight in that zone,
        // not at midnight UTC.
        var day = TimeZoneInfo.ConvertTime(now, timeZone).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(day));
        // The first eight MAC bytes are read as an unsigned integer and reduced modulo
        // 100,000,000; 12,345,678,901,234 gives 78901234, and 42 is padded to 00000042.
        var code = (BitConverter.ToUInt64(mac, 0) % 100_000_000UL).ToString("D8", CultureInfo.InvariantCulture);
        // A password of any other length simply fails, and for equal lengths the time taken does
        // not depend on where the strings differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(password));
    }
}
