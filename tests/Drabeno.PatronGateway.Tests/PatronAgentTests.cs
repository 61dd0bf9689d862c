/*
 * Runs the agent against a rig that provisions an installation and records what the agent does.
 * Results are read back from the rig's provisioning record, from files in CloudflaredDir, and from
 * the technician API. One test starts the long-running agent and waits for it; the other runs
 * single commands and checks their exit codes in sequence.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.Patron.Shared;

namespace Drabeno.PatronGateway.Tests;

/// <summary>The agent program against the Provisioning API stand-in, the cloudflared stand-in and 026.</summary>
public sealed class PatronAgentTests
{
    [Fact]
    public async Task The_agent_installs_and_starts_the_tunnel_with_the_provisioned_token_and_sends_heartbeats()
    {
        await using var rig = await PatronRig.StartAsync();
        var installationId = await rig.ProvisionAsync();
        // The record is updated in place, so later reads of heartbeats, the token and the revoked
        // flag see what the agent did.
        var issued = rig.Provisioning.Find(installationId)!;

        rig.StartAgent();
        var running = Path.Combine(rig.CloudflaredDir, "running");
        // Waits until both the running marker exists and at least one heartbeat has arrived.
        await PatronRig.EventuallyAsync(() => Task.FromResult(File.Exists(running) && issued.Heartbeats > 0), done => done);
        Assert.Equal(issued.TunnelToken, await File.ReadAllTextAsync(Path.Combine(rig.CloudflaredDir, "installed-token")));
        Assert.True(File.Exists(running));
        Assert.Equal("connected", issued.LastHeartbeat?.GetProperty("tunnelStatus").GetString());

        var info = await PatronRig.EventuallyAsync(
            () => rig.Technician.GetFromJsonAsync<JsonElement>("/technical/patron/installation"),
            i => i.GetProperty("tunnelStatus").GetString() == "connected");
        Assert.Equal("running", info.GetProperty("agentStatus").GetString());
        Assert.Equal(issued.Hostname, info.GetProperty("hostname").GetString());
    }

    [Fact]
    public async Task A_rotated_tunnel_token_is_stored_for_the_agent_and_after_a_revoke_the_provisioning_API_refuses_the_installation()
    {
        await using var rig = await PatronRig.StartAsync();
        var installationId = await rig.ProvisionAsync();
        var issued = rig.Provisioning.Find(installationId)!;
        var first = issued.TunnelToken;

        // RunAgentAsync returns the agent's exit code, and 0 means the command succeeded.
        Assert.Equal(0, await rig.RunAgentAsync("rotate-token"));
        Assert.NotEqual(first, issued.TunnelToken);
        // Reads the store directly, so it checks that the rotated token reached local storage as
        // well as the provisioning side.
        var stored = await new PatronTunnelTokenStore(new PatronSharedSecretProtector()).TryReadAsync(CancellationToken.None);
        Assert.Equal(issued.TunnelToken, stored);

        Assert.Equal(0, await rig.RunAgentAsync("revoke"));
        Assert.True(issued.Revoked);
        // After the revoke, the same rotate-token command exits with 1.
        Assert.Equal(1, await rig.RunAgentAsync("rotate-token"));
    }
}
