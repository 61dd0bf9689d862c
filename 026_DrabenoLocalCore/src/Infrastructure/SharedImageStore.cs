using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Backs product, quick-sale shortcut, and tenant logo artwork with the database
/// so every terminal sharing it can serve every image.
///
/// The image files themselves stay on the local machine. Restored bytes are a
/// cache: they are written to the original file name through a temp file plus
/// an atomic replace; if that write fails the bytes are still returned to the
/// caller.
/// </summary>
public static class SharedImageStore
{
    public const string ProductKind = "product";
    public const string ShortcutKind = "shortcut";
    public const string TenantLogoKind = "tenant_logo";

    /// <summary>
    /// Case-insensitive, so ".JPG" matches. Any other extension, or none, gets null from
    /// ContentTypeFor.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
    };

    public static string? ContentTypeFor(string fileName) =>
        ContentTypes.TryGetValue(Path.GetExtension(fileName), out var contentType) ? contentType : null;

    /// <summary>
    /// Found with null content means the file is on disk. Found with content means the disk write
    /// failed and the bytes must be served from memory.
    /// </summary>
    public readonly record struct Availability(bool Found, byte[]? MemoryContent);

    /// <summary>
    /// Makes sure an image file exists on this machine and says whether that
    /// worked.
    ///
    /// When the file is missing it is rebuilt from the copy in the database.
    /// If the local directory cannot be written, the bytes are returned
    /// directly so the image can still be served. The disk copy is checked
    /// first because that is the faster path.
    /// </summary>
    public static async Task<Availability> EnsureLocalCopyAsync(
        IDbConnectionFactory factory, string kind, string tenantId,
        string directory, string fileName, CancellationToken ct)
    {
        // Only existence is checked, so a zero-length file on disk still counts as found.
        if (File.Exists(Path.Combine(directory, fileName)))
        {
            return new Availability(Found: true, MemoryContent: null);
        }

        byte[]? bytes;
        // The connection is closed before the disk write, so it is never held during file I/O.
        using (var conn = factory.Create())
        {
            conn.Open();
            bytes = await TryLoadAsync(conn, kind, tenantId, fileName, ct);
        }

        // Empty content is treated the same as no row.
        if (bytes is null || bytes.Length == 0)
        {
            return new Availability(Found: false, MemoryContent: null);
        }

        return TryWriteCache(directory, fileName, bytes)
            ? new Availability(Found: true, MemoryContent: null)
            : new Availability(Found: true, MemoryContent: bytes);
    }

    /// <summary>
    /// Keyed by kind, file name and tenant. Returns null when there is no row.
    /// </summary>
    public static Task<byte[]?> TryLoadAsync(
        IDbConnection conn, string kind, string tenantId, string fileName, CancellationToken ct) =>
        conn.ExecuteScalarAsync<byte[]?>(new CommandDefinition(
            """
SELECT content FROM tenant_image_blobs
 WHERE kind=@Kind AND file_name=@FileName AND tenant_id=@TenantId
""",
            new { Kind = kind, FileName = fileName, TenantId = tenantId },
            cancellationToken: ct));

    public static Task SaveAsync(
        IDbConnection conn, IDbTransaction? tx, string kind, string tenantId,
        string fileName, string contentType, byte[] content, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO tenant_image_blobs
 (kind, file_name, tenant_id, content_type, byte_size, content, created_at)
VALUES
 (@Kind, @FileName, @TenantId, @ContentType, @ByteSize, @Content, @Now)
""",
            new
            {
                Kind = kind,
                FileName = fileName,
                TenantId = tenantId,
                ContentType = contentType,
                ByteSize = (long)content.Length,
                Content = content,
                Now = now,
            },
            transaction: tx, cancellationToken: ct));

    public static Task DeleteAsync(
        IDbConnection conn, IDbTransaction? tx, string kind, string tenantId,
        string fileName, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM tenant_image_blobs WHERE kind=@Kind AND file_name=@FileName AND tenant_id=@TenantId",
            new { Kind = kind, FileName = fileName, TenantId = tenantId },
            transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Best effort. Reads must still succeed when the directory is not writable,
    /// because callers serve the returned bytes directly in that case.
    /// </summary>
    public static bool TryWriteCache(string directory, string fileName, byte[] content)
    {
        // Stays empty until the temp name is built, so cleanup skips the delete when
        // CreateDirectory itself failed.
        var temp = string.Empty;
        try
        {
            Directory.CreateDirectory(directory);

            var destination = Path.Combine(directory, fileName);
            // A random suffix keeps concurrent writers of the same image from sharing one temp
            // file. Only the final move touches the destination.
            temp = $"{destination}.{Guid.NewGuid():N}.tmp";

            File.WriteAllBytes(temp, content);
            File.Move(temp, destination, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (temp.Length > 0)
            {
                try
                {
                    // A failed delete is ignored so the false result is still returned.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch (IOException) { }
            }

            return false;
        }
    }
}
