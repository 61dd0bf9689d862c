using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Tenancy;

internal static class TestSupport
{
    /// <summary>Waits for the start sequence of a derived factory (Ready or Fatal).</summary>
    public static async Task<StartupState> StartedAsync(IServiceProvider services)
    {
        var state = services.GetRequiredService<StartupState>();
        for (var i = 0; i < 300 && state.Phase is not (StartupPhase.Ready or StartupPhase.Fatal); i++)
            await Task.Delay(100);
        return state;
    }

    /// <summary>Polls until the condition holds or about five seconds pass.</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        for (var i = 0; i < 50 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await read();
        }
        return value;
    }

    /// <summary>The program's own log files, read while Serilog still holds them open.</summary>
    public static string ReadLogs(string dataDir)
    {
        var text = new System.Text.StringBuilder();
        foreach (var path in Directory.EnumerateFiles(dataDir, "localcore-*.log", SearchOption.AllDirectories))
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            text.Append(reader.ReadToEnd());
        }
        return text.ToString();
    }
}
