namespace Drabeno.LocalCore.Infrastructure;

public sealed partial class NetworkOutageLog
{
    /// <summary>
    /// Writes a sibling temp file and moves it over the target, so readers see the old or the new
    /// content, never a partial file. A transient lock (e.g. a virus scanner) is retried up to
    /// <see cref="MaxWriteAttempts"/> times with a growing pause.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        var temp = path + ".tmp";
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.WriteAllText(temp, content);
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < MaxWriteAttempts)
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }
}
