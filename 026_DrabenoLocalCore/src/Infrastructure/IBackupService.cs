namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Veritabanı yedeği (<see cref="PostgresBackupService"/>).</summary>
public interface IBackupService
{
    /// <summary>Yedek dosyasının yolunu döner; yedek alınamadıysa null.</summary>
    Task<string?> CreateBackupAsync(string label, CancellationToken ct);

    void ValidateDirectoryWritable(string directory);
}
