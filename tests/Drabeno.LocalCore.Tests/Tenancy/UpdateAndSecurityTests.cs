/*
 * Each test builds its own LocalCoreHost with the keys it needs in its settings, starts it, and
 * then drives it over HTTP or through services resolved from the host. The tests cover the update
 * check against a local feed server that serves a validly signed manifest and then a forged one,
 * and integrity checks of signed installed files before and after one file is changed. They also
 * cover the trusted time floor kept on disk with the security state of a device that has no key,
 * and the schema-ahead recovery route after another build has migrated the database further.
 */
extern alias updatefeed;

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Security;
using Drabeno.LocalCore.Security.Integrity;
using Drabeno.LocalCore.Security.Update;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using UpdateFeedStandIn = updatefeed::Drabeno.Stubs.UpdateFeed.UpdateFeedServer;

namespace Drabeno.LocalCore.Tests.Tenancy;

public sealed class UpdateAndSecurityTests
{
    [Fact]
    public async Task The_update_check_offers_the_signed_feed_manifest_and_refuses_a_forged_signature()
    {
        await using var feed = await UpdateFeedStandIn.StartAsync();
        // Two separate P-256 keys: only the publisher's public key is configured, under the id
        // release-2026, so a manifest signed by the impostor cannot verify against it.
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var impostor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Security:Update:FeedUrl"] = feed.BaseUrl,
            ["Security:Update:PublicKeys:release-2026"] = Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo()),
        });
        await host.StartedAsync();
        var client = (await TestSupport.SignInAsync(host)).Client;
        var manifest = new UpdatePackageManifest(1, "ECDSA_P256_SHA256", "release-2026", "99.1.0", "0.0.0",
            new string('a', 64), 4096, DateTimeOffset.UtcNow);

        // Each publish replaces the feed's latest manifest and signature, so each check reads
        // whatever was published last.
        await PublishAsync(feed, UpdateManifestSigner.Sign(manifest, publisher));
        var offered = await (await client.PostAsync("/technical/update/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The forged manifest also names a different version, 99.2.0, so a refused check cannot be
        // confused with a repeat of the 99.1.0 offer.
        await PublishAsync(feed, UpdateManifestSigner.Sign(manifest with { PackageVersion = "99.2.0" }, impostor));
        var forged = await (await client.PostAsync("/technical/update/check", null)).Content.ReadFromJsonAsync<JsonElement>();
        var status = await client.GetFromJsonAsync<JsonElement>("/technical/update/status");

        Assert.True(offered.GetProperty("available").GetBoolean());
        Assert.Equal("99.1.0", offered.GetProperty("availableVersion").GetString());
        Assert.False(forged.GetProperty("available").GetBoolean());
        Assert.Equal(UpdateReasonCodes.SignatureInvalid, forged.GetProperty("note").GetString());
        // The status read after the forged check reports no version, so a refused check does not
        // leave the earlier 99.1.0 offer standing.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("availableVersion").ValueKind);
    }

    [Fact]
    public async Task The_integrity_check_accepts_the_signed_installed_files_and_names_a_changed_one()
    {
        using var buildKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Security:Integrity:PublicKeys:build-1"] = Convert.ToBase64String(buildKey.ExportSubjectPublicKeyInfo()),
        });
        await host.StartedAsync();
        var installed = Path.Combine(host.DataDir, "install");
        Directory.CreateDirectory(installed);
        // Two real assemblies are copied in to serve as the installed files the manifest will
        // cover.
        File.Copy(typeof(UpdateService).Assembly.Location, Path.Combine(installed, "Drabeno.LocalCore.dll"));
        File.Copy(typeof(Dapper.SqlMapper).Assembly.Location, Path.Combine(installed, "Dapper.dll"));
        // The manifest is generated after both copies, so its hashes describe the files as they
        // are now, and it is signed with the key configured as build-1.
        var (json, signature) = IntegrityManifestSigner.Sign(
            IntegrityManifestGenerator.Generate(installed, "build-1", "2026.12.1", DateTimeOffset.UtcNow), buildKey);
        await File.WriteAllTextAsync(Path.Combine(installed, "integrity-manifest.json"), json);
        await File.WriteAllTextAsync(Path.Combine(installed, "integrity-manifest.sig"), signature);
        var verifier = host.Services.GetRequiredService<IIntegrityVerifier>();

        var intact = verifier.Verify(installed);
        // Appending one character changes Dapper.dll after signing, so the second Verify should
        // list that file alone as a mismatch.
        await File.AppendAllTextAsync(Path.Combine(installed, "Dapper.dll"), "x");
        var changed = verifier.Verify(installed);

        Assert.True(intact.IsIntact);
        Assert.False(changed.IsIntact);
        Assert.Equal("INTEGRITY_FILE_MISMATCH", changed.ReasonCode);
        Assert.Equal(["MISMATCH:Dapper.dll"], changed.Violations);
    }

    [Fact]
    public async Task Trusted_time_is_kept_on_disk_and_a_device_without_key_is_unprovisioned()
    {
        // Taken before the host starts, so it is the lower bound for the floor the host later
        // writes.
        var before = DateTimeOffset.UtcNow;
        using var leaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:LeasePublicKeys:lease-1"] = Convert.ToBase64String(leaseKey.ExportSubjectPublicKeyInfo()),
        });
        await host.StartedAsync();
        var services = host.Services;
        var identity = await (await TestSupport.SignInAsync(host)).Client.GetFromJsonAsync<JsonElement>("/technical/security/device-identity");

        // The floor appears on disk after startup rather than at once, so the test polls for up to
        // about five seconds until LoadAsync returns something.
        var floor = await TestSupport.EventuallyAsync(
            () => services.GetRequiredService<ITrustedTimeStore>().LoadAsync(CancellationToken.None), f => f is not null);
        var lease = await services.GetRequiredService<ILeaseStore>().LoadAsync(CancellationToken.None);
        // Inputs as the test sees them: lease-1 is configured, so keys are present; rollback
        // counts only if the floor is more than a minute ahead of now; no lease maps to
        // NoValidAuthority; and with no device key the expected state is Unprovisioned.
        var state = SecurityStateEvaluator.Evaluate(new SecurityInputs(
            TrustedKeysConfigured: LicenseLeaseVerifierOptions.FromConfiguration(services.GetRequiredService<IConfiguration>()).PublicKeys.Count > 0,
            ClockRollbackDetected: floor!.FloorUtc > DateTimeOffset.UtcNow.AddMinutes(1),
            DeviceKeyPresent: services.GetRequiredService<IDeviceKeyService>().DeviceKeyExists(),
            Lease: lease is null ? LeaseStatus.NoValidAuthority : LeaseStatus.Valid,
            ServerReachable: false,
            RefreshDue: false));

        // Five seconds of slack on each side of the test window allows for clock steps between
        // capture and write.
        Assert.InRange(floor.FloorUtc, before.AddSeconds(-5), DateTimeOffset.UtcNow.AddSeconds(5));
        Assert.False(identity.GetProperty("present").GetBoolean());
        Assert.Equal(SecurityState.Unprovisioned, state);
        Assert.False(SecurityStateEvaluator.IsOperational(state));
    }

    [Fact]
    public async Task A_database_ahead_of_this_build_shows_manual_recovery_and_refuses_a_second_retry()
    {
        // Another till with a newer build migrated the shared database further.
        string dataDir;
        // The first host creates and migrates a fresh data directory, then records a migration
        // version this build does not know.
        using (var first = new LocalCoreHost())
        {
            await first.StartedAsync();
            dataDir = first.DataDir;
            using var conn = first.OpenDb();
            conn.Execute("INSERT INTO schema_migrations (version, applied_at) VALUES ('9999_newer_build', CURRENT_TIMESTAMP)");
        }
        // Releasing pooled SQLite connections left by the first host lets the second host open the
        // same files fresh.
        SqliteConnection.ClearAllPools();
        using var host = new LocalCoreHost(dataDir);
        Assert.Equal(StartupPhase.Fatal, (await host.StartedAsync()).Phase);
        var recovery = host.Services.GetRequiredService<SchemaAheadRecoveryState>();
        // The recovery state starts at Idle and is moved by background work, so waiting here keeps
        // the retry from racing that work.
        await TestSupport.EventuallyAsync(() => Task.FromResult(recovery.Current), s => s.Status != SchemaAheadRecoveryState.Idle);
        var client = host.CreateClient();

        // Two retries back to back: this host sets no Security:Update:FeedUrl, the first retry is
        // accepted with ManualRequired and the code update_feed_disabled, and the second is
        // refused with 429.
        var retry = await client.PostAsync("/diagnostics/schema-ahead-recovery/retry", JsonContent.Create(new { }));
        var again = await client.PostAsync("/diagnostics/schema-ahead-recovery/retry", JsonContent.Create(new { }));

        Assert.Equal(HttpStatusCode.Accepted, retry.StatusCode);
        var body = await retry.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(SchemaAheadRecoveryState.ManualRequired, body.GetProperty("status").GetString());
        Assert.Equal("update_feed_disabled", body.GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.TooManyRequests, again.StatusCode);
    }

    /// <summary>
    /// The manifest goes up as raw UTF-8 bytes and the signature as text; EnsureSuccessStatusCode
    /// throws if the feed refuses either upload.
    /// </summary>
    private static async Task PublishAsync(UpdateFeedStandIn feed, (string Json, string Signature) signed)
    {
        using var http = new HttpClient { BaseAddress = new Uri(feed.BaseUrl) };
        (await http.PutAsync("latest/update-manifest.json", new ByteArrayContent(Encoding.UTF8.GetBytes(signed.Json)))).EnsureSuccessStatusCode();
        (await http.PutAsync("latest/update-manifest.json.sig", new StringContent(signed.Signature))).EnsureSuccessStatusCode();
    }
}
