using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// CloudLink device auth: resolve the fiscal device by (DeviceId,ApiKey) from
/// fiscal_device_profile, the stored API key decrypted with the local fiscal protector
/// at use-time and compared via CryptographicOperations.FixedTimeEquals.
/// </summary>
public sealed class CloudLinkDeviceResolver
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IFiscalSecretProtector _protector;

    public CloudLinkDeviceResolver(IDbConnectionFactory factory, SqlDialect dialect,
        IFiscalSecretProtector protector)
    {
        _factory = factory;
        _dialect = dialect;
        _protector = protector;
    }

    public enum Outcome { Ok, UnknownDevice, BadApiKey }

    public sealed record Resolution(Outcome Outcome, FiscalDeviceProfileRow? Profile);

    /// <summary>
    /// Resolve the device by its DeviceId, then constant-time-compare the supplied
    /// API key against the decrypted stored secret. An unknown device and a wrong key
    /// are distinguishable outcomes.
    /// </summary>
    public async Task<Resolution> ResolveAsync(string deviceId, string apiKey, CancellationToken ct)
    {
        // A blank or whitespace id returns UnknownDevice without opening a connection.
        if (string.IsNullOrWhiteSpace(deviceId))
            return new Resolution(Outcome.UnknownDevice, null);

        using var conn = _factory.Create();
        conn.Open();

        var rows = (await conn.QueryAsync<FiscalDeviceProfileRow>(new CommandDefinition(
            FiscalDeviceProfileSql.SelectSql(_dialect)
            + " WHERE provider='hugin-s1-cloud' AND serial_number=@DeviceId AND deleted_at IS NULL",
            new { DeviceId = deviceId.Trim() }, cancellationToken: ct))).AsList();

        // Only the first enabled row counts, so a device with only disabled profiles is reported
        // as unknown.
        var row = rows.FirstOrDefault(p => p.Enabled);
        if (row is null)
            return new Resolution(Outcome.UnknownDevice, null);

        // A profile with no stored key can never authenticate, and it reports BadApiKey rather
        // than UnknownDevice.
        if (row.ApiKeyEncrypted is null)
            return new Resolution(Outcome.BadApiKey, null);

        string clear = _protector.Unprotect(row.ApiKeyEncrypted);
        if (!FixedTimeEquals(clear, apiKey))
            return new Resolution(Outcome.BadApiKey, null);

        return new Resolution(Outcome.Ok, row);
    }

    /// <summary>
    /// Auth without a DeviceId: find the enabled hugin-s1-cloud profile whose decrypted
    /// API key constant-time-equals the presented key. Null if no profile matches.
    /// </summary>
    public async Task<FiscalDeviceProfileRow?> ResolveByApiKeyAsync(string apiKey, CancellationToken ct)
    {
        // An empty key returns null without querying.
        if (string.IsNullOrEmpty(apiKey))
            return null;

        using var conn = _factory.Create();
        conn.Open();

        var rows = (await conn.QueryAsync<FiscalDeviceProfileRow>(new CommandDefinition(
            FiscalDeviceProfileSql.SelectSql(_dialect)
            + " WHERE provider='hugin-s1-cloud' AND deleted_at IS NULL",
            cancellationToken: ct))).AsList();

        // Every candidate key is decrypted and compared until one matches, so the work grows with
        // the number of profiles. The first match in row order wins.
        foreach (var row in rows)
        {
            if (!row.Enabled || row.ApiKeyEncrypted is null)
                continue;
            if (FixedTimeEquals(_protector.Unprotect(row.ApiKeyEncrypted), apiKey))
                return row;
        }

        return null;
    }

    private static bool FixedTimeEquals(string? a, string? b)
    {
        // A null on either side never matches.
        if (a is null || b is null) return false;
        // The comparison is on UTF-8 bytes, so it is ordinal, with no case folding or
        // normalization.
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Inputs of different byte length return false at once, so the timing is constant only for
        // equal lengths.
        return CryptographicOperations.FixedTimeEquals(ab, bb);
    }
}
