using Isopoh.Cryptography.Argon2;
using Microsoft.AspNetCore.DataProtection;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Infrastructure;
using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.Attendance;

/// <summary>
/// PIN chuyên cần replicate hệ nhân viên: tra cứu bằng HMAC-SHA256 (lookup
/// deterministic), hash Argon2id (kiểm tra qua <see cref="Argon2Verifier"/>).
/// HMAC key tự sinh 32-byte lần đầu, bọc DataProtection rồi ghi
/// <c>attendance-pin.key</c> trong thư mục config.
/// PIN không bao giờ log.
/// </summary>
public sealed class AttendancePinProtector : IAttendancePinProtector
{
    private readonly IDataProtector _protector;
    private readonly string _keyFilePath;
    private readonly object _gate = new();
    private byte[]? _key;

    public AttendancePinProtector(IDataProtectionProvider dataProtection, IAppDataPaths paths)
    {
        // Changing this purpose string makes the stored key unreadable, so reading the key throws
        // and no lookup can be computed until the key file is replaced.
        _protector = dataProtection.CreateProtector("Drabeno.Attendance.PinLookup.v1");
        Directory.CreateDirectory(paths.ConfigDirectory);
        _keyFilePath = Path.Combine(paths.ConfigDirectory, "attendance-pin.key");
    }

    public string? Normalize(string? pin, int requiredLength)
    {
        string? p = pin?.Trim();
        if (string.IsNullOrEmpty(p))
        {
            return null;
        }

        // Out-of-range settings fall back to 4, so a length of 8 still demands exactly 4 digits.
        if (requiredLength is < 4 or > 6)
        {
            requiredLength = 4;
        }

        if (p.Length != requiredLength)
        {
            return null;
        }

        foreach (char c in p)
        {
            if (c is < '0' or > '9')
            {
                return null;
            }
        }

        return p;
    }

    public string ComputeLookup(string tenantId, string normalizedPin)
    {
        byte[] key = GetKey();
        using HMACSHA256 hmac = new(key);
        // The tenant id is part of the HMAC input, so one PIN gives a different lookup per tenant,
        // e.g. "t1:1234" vs "t2:1234".
        byte[] data = Encoding.UTF8.GetBytes($"{tenantId}:{normalizedPin}");
        return Convert.ToBase64String(hmac.ComputeHash(data));
    }

    /// <summary>
    /// 3 passes, 65536 KiB (64 MiB) of memory, one lane, 32-byte output; hybrid addressing is
    /// Argon2id.
    /// </summary>
    public string Hash(string normalizedPin) =>
        Argon2.Hash(normalizedPin, 3, 65536, 1, Argon2Type.HybridAddressing, 32, null);

    public bool Verify(string? hash, string normalizedPin)
    {
        // Non-Argon2 values, and any the verifier throws on, count as a mismatch.
        if (string.IsNullOrEmpty(hash) || !hash.StartsWith("$argon2", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            return Argon2Verifier.Verify(hash, normalizedPin);
        }
        catch
        {
            return false;
        }
    }

    private byte[] GetKey()
    {
        if (_key is not null)
        {
            return _key;
        }

        lock (_gate)
        {
            if (_key is not null)
            {
                return _key;
            }

            if (File.Exists(_keyFilePath))
            {
                try
                {
                    byte[] protectedKey = Convert.FromBase64String(File.ReadAllText(_keyFilePath));
                    _key = _protector.Unprotect(protectedKey);
                    return _key;
                }
                catch (FormatException)
                {
                    // corrupt → regenerate below (PIN trong DB sẽ không match → cần reset PIN HQ).
                }
            }

            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] protectedBytes = _protector.Protect(key);
            // Writing a temp file and then moving it over the key file means the key file is never
            // left half written.
            string temp = _keyFilePath + ".tmp";
            File.WriteAllText(temp, Convert.ToBase64String(protectedBytes));
            File.Move(temp, _keyFilePath, overwrite: true);
            _key = key;
            return _key;
        }
    }
}
