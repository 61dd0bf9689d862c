namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Veritabanı yedeği (<see cref="PostgresBackupService"/>).</summary>
public interface IBackupService
{
    /// <summary>Yedek dosyasının yolunu döner; yedek alınamadıysa null.</summary>
    Task<string?> CreateBackupAsync(string label, CancellationToken ct);

    void ValidateDirectoryWritable(string directory);
}

/// <summary>
/// SQLite'ta yedek servisi yoktur: yedek istenince null döner (çağıranlar "bu ortamda yedek yok" der),
/// klasöre zamanlanmış yedek ise reddedilir.
/// </summary>
public sealed class NoBackupService : IBackupService
{
    public Task<string?> CreateBackupAsync(string label, CancellationToken ct) => Task.FromResult<string?>(null);

    public void ValidateDirectoryWritable(string directory) =>
        throw new InvalidOperationException("Klasöre zamanlanmış yedek yalnız PostgreSQL veritabanında alınabilir (pg_dump).");
}
