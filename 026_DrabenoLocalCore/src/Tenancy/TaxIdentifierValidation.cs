namespace Drabeno.LocalCore.Tenancy;

/// <summary>TCKN / VKN normalize + algoritmik checksum doğrulaması.</summary>
public static class TaxIdentifierValidation
{
    /// <summary>
    /// Keeps only digits, so "123 456-78" becomes "12345678". Passing null throws.
    /// </summary>
    public static string Normalize(string value) =>
        new(Array.FindAll(value.ToCharArray(), char.IsDigit));

    /// <summary>TCKN 11 hane; 1. hane 0 olmaz; 10. = ((tek hanelerin toplamı ×7) − çift) mod 10;
    /// 11. = (ilk 10 toplamı) mod 10.</summary>
    public static bool IsValidTckn(string normalized)
    {
        if (normalized.Length != 11 || normalized[0] == '0') return false;
        var d = new int[11];
        for (var i = 0; i < 11; i++)
        {
            // Normalize already strips non-digits; this recheck covers callers that pass raw
            // input.
            if (!char.IsDigit(normalized[i])) return false;
            d[i] = normalized[i] - '0';
        }

        var odd = d[0] + d[2] + d[4] + d[6] + d[8];
        var even = d[1] + d[3] + d[5] + d[7];
        var c10 = ((odd * 7) - even) % 10;
        // C# % keeps the dividend's sign. For example, odd=1 and even=36 give -29 % 10 = -9, which
        // becomes 1.
        if (c10 < 0) c10 += 10;
        if (c10 != d[9]) return false;
        var c11 = (odd + even + d[9]) % 10;
        return c11 == d[10];
    }

    /// <summary>VKN 10 hane; her hane için t=(hane+9−i) mod 10, t=9 ise 9 aksi hâlde (t×2^(9−i)) mod 9;
    /// son (10.) hane = (10 − toplam mod 10) mod 10.</summary>
    public static bool IsValidVkn(string normalized)
    {
        if (normalized.Length != 10) return false;
        var d = new int[10];
        for (var i = 0; i < 10; i++)
        {
            if (!char.IsDigit(normalized[i])) return false;
            d[i] = normalized[i] - '0';
        }

        var total = 0;
        for (var i = 0; i < 9; i++)
        {
            var t = (d[i] + 9 - i) % 10;
            // Example: i=0 and d=3 give t=2, then 2×512=1024, and 1024 mod 9 = 7.
            var term = t == 9 ? 9 : (t * (1 << (9 - i))) % 9;
            total += term;
        }

        // A total of 20 gives check 0; a total of 23 gives 7.
        var check = (10 - (total % 10)) % 10;
        return check == d[9];
    }
}
