/*
 * Covers the fiscal-compliance status and policy routes. The first test reads the status on a till
 * with no fiscal device and follows its recordedEventId into fiscal_compliance_events. The second
 * configures one ES256 public key under the kid drabeno-policy, builds compact JWS strings with
 * the Jws and B64 helpers, and feeds them to FiscalCompliancePolicyStore.ApplyAsync. A tampered
 * payload, a signature from another key and an unknown kid are each refused, and only the
 * correctly signed policy becomes the active central one.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Fiscal.Compliance;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Licensing;

public sealed class FiscalComplianceTests
{
    [Fact]
    public async Task A_till_without_a_fiscal_device_reads_as_not_integrated_under_the_embedded_policy_and_the_check_is_chained()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var status = await client.GetFromJsonAsync<JsonElement>("/fiscal-compliance/status");

        Assert.Equal("NotIntegrated", status.GetProperty("view").GetString());
        Assert.Equal("NotConfigured", status.GetProperty("technicalState").GetString());
        Assert.Equal("not_integrated", status.GetProperty("noticeVariant").GetString());
        Assert.True(status.GetProperty("canDeclare").GetBoolean());
        Assert.Equal("embedded", status.GetProperty("policy").GetProperty("source").GetString());
        // The status read left a FiscalComplianceChecked event behind, found by the
        // recordedEventId it returned.
        using var conn = host.OpenDb();
        var eventType = await conn.ExecuteScalarAsync<string>("SELECT event_type FROM fiscal_compliance_events WHERE id=@Id",
            new { Id = status.GetProperty("recordedEventId").GetString() });
        Assert.Equal("FiscalComplianceChecked", eventType);
    }

    [Fact]
    public async Task A_central_policy_signed_with_the_policy_key_replaces_the_embedded_one_and_a_tampered_or_foreign_one_is_refused()
    {
        using var policyKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["FiscalCompliance:PolicyPublicKeys:drabeno-policy"] = Convert.ToBase64String(policyKey.ExportSubjectPublicKeyInfo()),
        });
        var client = await FirstSetup.SignedInAsync(host);
        var store = host.Services.GetRequiredService<FiscalCompliancePolicyStore>();
        var policy = FiscalComplianceCanonicalJson.Serialize(FiscalCompliancePolicyProvider.Embedded with { Id = "tr-2", PolicyVersion = 2 });
        // The payload embeds the canonical policy JSON together with its SHA-256 hex content hash,
        // so the hash is computed over exactly the text that is signed.
        var payload = $$"""{"iss":"drabeno-license","policy":{{policy}},"contentHash":"{{FiscalComplianceCanonicalJson.Sha256Hex(policy)}}","approvals":[{"kind":"LEGAL"},{"kind":"FINANCE"}]}""";

        // Tampering swaps the signed payload segment for the base64url of the same payload with
        // policyVersion 3. The original header and signature are kept, so the signature no longer
        // matches.
        var tampered = await store.ApplyAsync(Jws(payload, policyKey, "drabeno-policy").Replace(B64(payload), B64(payload.Replace("\"policyVersion\":2", "\"policyVersion\":3"))), default);
        var foreign = await store.ApplyAsync(Jws(payload, foreignKey, "drabeno-policy"), default);
        var unknownKid = await store.ApplyAsync(Jws(payload, policyKey, "drabeno"), default);
        // After the three refusals the active policy is still the embedded one.
        Assert.Equal("embedded", (await client.GetFromJsonAsync<JsonElement>("/fiscal-compliance/policy")).GetProperty("source").GetString());
        var applied = await store.ApplyAsync(Jws(payload, policyKey, "drabeno-policy"), default);
        var active = await client.GetFromJsonAsync<JsonElement>("/fiscal-compliance/policy");

        Assert.Equal(("JWS_SIGNATURE_INVALID", "JWS_SIGNATURE_INVALID", "JWS_KEY_UNKNOWN"), (tampered.Error, foreign.Error, unknownKid.Error));
        Assert.True(applied.Ok, applied.Error);
        Assert.Equal("central", active.GetProperty("source").GetString());
        Assert.Equal(2, active.GetProperty("policyVersion").GetInt32());
        using var conn = host.OpenDb();
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM fiscal_compliance_policies WHERE policy_version=2"));
    }

    /// <summary>
    /// Builds a compact JWS: the base64url header and payload are joined by a dot and signed with
    /// SHA-256. The raw r||s signature (IEEE P1363 fixed-field form, as ES256 needs) is appended,
    /// base64url-encoded without padding.
    /// </summary>
    private static string Jws(string payload, ECDsa key, string kid)
    {
        var signingInput = B64($$"""{"alg":"ES256","kid":"{{kid}}"}""") + "." + B64(payload);
        var signature = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Base64url without padding: trailing = is removed, + becomes - and / becomes _.
    /// </summary>
    private static string B64(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
