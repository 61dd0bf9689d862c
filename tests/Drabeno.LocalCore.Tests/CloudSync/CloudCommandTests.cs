/*
 * Tests how the program pulls commands from a cloud test server, runs them and acknowledges them.
 * Host builds a program pointed at that server, with the background pull worker switched on only
 * when asked. PullAndProcessAsync repeats by hand what the worker does: pull, resolve the command
 * scope, ensure the installation identity, then hand the single pulled command to
 * CommandProcessor. AckedAt reads acked_at from processed_commands, so a test can tell a stored
 * result apart from one the cloud has taken.
 */
extern alias commandcloud;

using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Patron;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudSync;

public sealed class CloudCommandTests
{
    /// <summary>The program against the cloud stand-in; the pull worker runs only when <paramref name="worker"/> is set.</summary>
    private static LocalCoreHost Host(CommandCloudServer cloud, bool worker) => new(settings: new Dictionary<string, string>
    {
        ["CloudSync:Enabled"] = worker ? "true" : "false",
        ["CloudSync:BaseUrl"] = cloud.BaseUrl,
        ["CloudSync:CommandPollSeconds"] = "5",
    });

    /// <summary>Pulls the one queued command as the worker does and runs it through the processor.</summary>
    private static async Task<CommandProcessResult?> PullAndProcessAsync(LocalCoreHost host)
    {
        // Asks for up to 10 commands; Assert.Single below then requires that exactly one was
        // queued.
        var pulled = await host.Services.GetRequiredService<ICommandCloudClient>().PullAsync(10, CancellationToken.None);
        // The scope is null until first setup has run, so this helper works only after
        // ActivateAsync.
        var scope = await CommandScopeResolver.ResolveAsync(host.Services.GetRequiredService<IDbConnectionFactory>(),
            host.Services.GetRequiredService<IPatronInstallationService>(), CancellationToken.None);
        var installation = await host.Services.GetRequiredService<IInstallationIdentityService>().EnsureInstallationAsync(CancellationToken.None);
        return await host.Services.GetRequiredService<CommandProcessor>()
            .ProcessAsync(Assert.Single(pulled), scope!, installation.InstallationId, CancellationToken.None);
    }

    /// <summary>
    /// CAST to TEXT returns the timestamp as a string on either database; null means there is no
    /// row yet or it has not been acknowledged.
    /// </summary>
    private static string? AckedAt(LocalCoreHost host, string commandId)
    {
        using var db = host.OpenDb();
        return db.ExecuteScalar<string?>("SELECT CAST(acked_at AS TEXT) FROM processed_commands WHERE command_id=@commandId", new { commandId });
    }

    [Fact]
    public async Task A_pulled_command_runs_through_its_handler_and_is_acked()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud, worker: true);
        await FirstSetup.ActivateAsync(host);

        // Wake makes the worker pull at once instead of waiting for its 5-second poll.
        var queued = cloud.Enqueue("RequestDiagnostics", """{"sections":["migration"]}""");
        host.Services.GetRequiredService<CommandWakeSignal>().Wake();
        // The cloud takes the ACK before the processor marks acked_at, so the wait covers both.
        for (var i = 0; i < 150 && !(queued.Done && AckedAt(host, queued.CommandId) is not null); i++) await Task.Delay(100);

        Assert.True(queued.Done);
        var ack = queued.Ack!.Value;
        Assert.Equal("APPLIED", ack.GetProperty("status").GetString());
        // The expected version is the name, without extension, of the highest .sql file in the
        // output's Migrations folder under ordinal order.
        var latest = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Migrations"), "*.sql").Max(StringComparer.Ordinal));
        Assert.Equal(latest, ack.GetProperty("result").GetProperty("migration").GetProperty("latestVersion").GetString());
        Assert.NotNull(AckedAt(host, queued.CommandId));
    }

    [Fact]
    public async Task Unknown_types_and_foreign_stores_fail_for_good_are_acked_and_never_run_again()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud, worker: false);
        await FirstSetup.ActivateAsync(host);

        var unknown = cloud.Enqueue("NoSuchCommand");
        var first = await PullAndProcessAsync(host);
        // Delivered again: the stored result is acked again and nothing reruns.
        cloud.Redeliver(unknown.CommandId);
        var again = await PullAndProcessAsync(host);

        // The unknown type fails with Retryable false, so the processor stores the failure and
        // acks it at once instead of leaving it for a retry.
        Assert.Equal(("FAILED", "UNSUPPORTED_COMMAND_TYPE", false), (first!.Outcome.Status, first.Outcome.ErrorCode, first.Outcome.Retryable));
        Assert.True(first.Persisted && first.Acked && !first.Replayed);
        Assert.True(again!.Replayed && again.Acked);
        Assert.Equal("UNSUPPORTED_COMMAND_TYPE", again.Outcome.ErrorCode);
        Assert.True(unknown.Done);
        // AckCount 2: one ACK from each delivery of the same command id.
        Assert.Equal(2, unknown.AckCount);
        Assert.Equal("FAILED", unknown.Ack!.Value.GetProperty("status").GetString());

        // A command addressed to another store id must fail with WRONG_BRANCH.
        cloud.Enqueue("RequestDiagnostics", storeId: "BASKA-SUBE");
        var foreign = await PullAndProcessAsync(host);
        Assert.Equal("WRONG_BRANCH", foreign!.Outcome.ErrorCode);
    }

    [Fact]
    public async Task Commands_get_the_tenant_default_branch_and_one_system_user_once_the_register_is_set_up()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud, worker: false);
        // StartedAsync starts the program without first setup, so no tenant exists yet.
        await host.StartedAsync();
        var factory = host.Services.GetRequiredService<IDbConnectionFactory>();
        var installations = host.Services.GetRequiredService<IPatronInstallationService>();

        // With no tenant set up, the resolver has nothing to scope commands to and returns null.
        Assert.Null(await CommandScopeResolver.ResolveAsync(factory, installations, CancellationToken.None));

        var setup = await FirstSetup.ActivateAsync(host);
        var scope = await CommandScopeResolver.ResolveAsync(factory, installations, CancellationToken.None);
        // A second resolve must reuse the system user created by the first, not add another one.
        var again = await CommandScopeResolver.ResolveAsync(factory, installations, CancellationToken.None);

        Assert.Equal(setup.GetProperty("tenantId").GetString(), scope!.TenantId);
        Assert.Equal(setup.GetProperty("branchId").GetString(), scope.BranchId);
        // Commands run without a real register, so the terminal id is PatronScopeFactory's
        // sentinel value.
        Assert.Equal(PatronScopeFactory.TerminalSentinel, scope.TerminalId);
        Assert.Equal(scope.UserId, again!.UserId);
        using var db = host.OpenDb();
        // Exactly one row carries the system user name, and it is inactive (is_active 0).
        var systemUsers = db.Query<int>("SELECT is_active FROM users WHERE username=@u", new { u = CommandScopeResolver.SystemUsername }).ToList();
        Assert.Equal(0, Assert.Single(systemUsers));
    }

    [Fact]
    public async Task An_ack_the_cloud_does_not_take_stays_pending_and_is_resent()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        using var host = Host(cloud, worker: false);
        await FirstSetup.ActivateAsync(host);
        var processor = host.Services.GetRequiredService<CommandProcessor>();

        var queued = cloud.Enqueue("RequestDiagnostics", """{"sections":["clock"]}""");
        // The server refuses the next ACK, so the command is applied and its result stored but
        // left unacknowledged.
        cloud.FailNextAcks(1);
        var result = await PullAndProcessAsync(host);

        Assert.Equal("APPLIED", result!.Outcome.Status);
        Assert.True(result.Persisted);
        Assert.False(result.Acked);
        Assert.Null(AckedAt(host, queued.CommandId));
        Assert.False(queued.Done);

        // The resend delivers the one pending ACK and returns how many it sent; a second call
        // finds none and returns 0.
        Assert.Equal(1, await processor.ResendPendingAcksAsync(CancellationToken.None));
        Assert.True(queued.Done);
        Assert.NotNull(AckedAt(host, queued.CommandId));
        Assert.Equal(0, await processor.ResendPendingAcksAsync(CancellationToken.None));
    }
}
