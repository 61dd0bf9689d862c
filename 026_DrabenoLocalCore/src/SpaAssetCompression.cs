using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Drabeno.LocalCore;

public static class SpaAssetCompression
{
    public const string Brotli = "br";
    public const string Gzip = "gzip";

    // Assets outside these bounds are served raw: tiny ones aren't worth the extra encoding step
    // nor the cache entry, and unbounded ones risk unbounded memory.
    internal const long MinBytes = 1024;
    internal const long MaxBytes = 16 * 1024 * 1024;
    // All encoded variants share one byte budget. When a new asset would exceed the cap the
    // whole cache is dropped.
    internal const long CacheCapBytes = 48L * 1024 * 1024;

    private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> Cache
        = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> Accounted = new(StringComparer.Ordinal);
    private static long _cachedBytes;

    internal static long CachedBytes => Interlocked.Read(ref _cachedBytes);
    internal static int CachedEntries => Cache.Count;

    public static bool IsCompressibleContentType(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType))
        {
            return false;
        }

        // Parameters are dropped before matching, so "text/html; charset=utf-8" is compared as
        // "text/html".
        string mediaType = contentType.Split(';', 2)[0].Trim();
        return mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/javascript", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/x-javascript", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/manifest+json", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/xml", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only br and gzip are considered; "*" and identity are ignored, so a header offering just
    /// those yields null.
    /// </summary>
    public static string? SelectEncoding(string? acceptEncoding)
    {
        if (string.IsNullOrWhiteSpace(acceptEncoding))
        {
            return null;
        }

        double brotliQ = -1;
        double gzipQ = -1;
        foreach (string part in acceptEncoding.Split(','))
        {
            string[] pieces = part.Split(';');
            string coding = pieces[0].Trim();
            double quality = 1;
            for (int i = 1; i < pieces.Length; i++)
            {
                string param = pieces[i].Trim();
                if (param.StartsWith("q=", StringComparison.OrdinalIgnoreCase)
                    && !double.TryParse(param.AsSpan(2), NumberStyles.Float, CultureInfo.InvariantCulture, out quality))
                {
                    // An unparsable q counts as a refusal, like q=0.
                    quality = 0;
                }
            }

            if (coding.Equals(Brotli, StringComparison.OrdinalIgnoreCase))
            {
                brotliQ = Math.Max(brotliQ, quality);
            }
            else if (coding.Equals(Gzip, StringComparison.OrdinalIgnoreCase))
            {
                gzipQ = Math.Max(gzipQ, quality);
            }
        }

        // Example: "gzip;q=0.5, br;q=0" gives brotliQ 0 and gzipQ 0.5, so gzip is chosen.
        if (brotliQ <= 0 && gzipQ <= 0)
        {
            return null;
        }

        // Brotli wins ties.
        return brotliQ >= gzipQ ? Brotli : Gzip;
    }

    /// <summary>
    /// Returns false when the caller should serve the file raw; true means the compressed body was
    /// written.
    /// </summary>
    public static async Task<bool> TryServeCompressedAsync(HttpContext context, IFileInfo file, bool cacheable)
    {
        if (!IsCompressibleContentType(context.Response.ContentType))
        {
            return false;
        }

        // Tell every downstream cache this representation depends on the Accept-Encoding request
        // header, even when we end up serving an identity fallback.
        context.Response.Headers.Append(HeaderNames.Vary, HeaderNames.AcceptEncoding);

        HttpRequest request = context.Request;
        if (!HttpMethods.IsGet(request.Method))
        {
            return false;
        }

        // Never re-encode a range request (seeks / partial transfers need the original bytes);
        // the raw SendFileAsync path handles those.
        if (request.Headers.ContainsKey(HeaderNames.Range))
        {
            return false;
        }

        // A relayed request must be proxied on, never served out of this host's own files.
        if (request.Headers.ContainsKey("X-Drabeno-Bridge-Remote")
            || request.Headers.ContainsKey("X-Drabeno-Waiter-Remote")
            || request.Headers.ContainsKey("X-Drabeno-FieldSales-Remote"))
        {
            return false;
        }

        if (file.Length is < MinBytes or > MaxBytes)
        {
            return false;
        }

        StringValues accept = request.Headers.AcceptEncoding;
        string? encoding = SelectEncoding(accept.ToString());
        if (encoding is null)
        {
            return false;
        }

        byte[] compressed;
        try
        {
            // Cached compression ignores the request's abort token, so one client leaving cannot
            // fail the shared entry that other requests are awaiting.
            compressed = cacheable
                ? await GetOrAddAsync(file, encoding).ConfigureAwait(false)
                : await CompressAsync(file, encoding, context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // File vanished or became unreadable between the stat and the read: fall back to the raw
            // path, which surfaces the same failure (or 404s) through the original code.
            return false;
        }

        context.Response.Headers.ContentEncoding = encoding;
        // The length must come from the encoded bytes, not from the file on disk.
        context.Response.ContentLength = compressed.LongLength;
        await context.Response.Body.WriteAsync(compressed, context.RequestAborted).ConfigureAwait(false);
        return true;
    }

    private static async Task<byte[]> GetOrAddAsync(IFileInfo? file, string encoding)
    {
        // Length and modification time are part of the key, so a changed file gets a new entry.
        // The old one stays until Clear.
        string key = string.Join('|', encoding, file!.PhysicalPath ?? file.Name, file.Length, file.LastModified.UtcTicks);
        // ExecutionAndPublication makes concurrent requests for one key share a single
        // compression.
        Lazy<Task<byte[]>> entry = Cache.GetOrAdd(key, _ => new Lazy<Task<byte[]>>(
            () => CompressAsync(file, encoding),
            LazyThreadSafetyMode.ExecutionAndPublication));
        byte[] bytes;
        try
        {
            bytes = await entry.Value.ConfigureAwait(false);
        }
        catch
        {
            // Only this failed entry is removed, never a newer one, so the next request retries.
            Cache.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]>>>(key, entry));
            throw;
        }

        // First adoption of this entry: account its size and enforce the shared budget.
        if (Accounted.TryAdd(key, 0) && Interlocked.Add(ref _cachedBytes, bytes.LongLength) > CacheCapBytes)
        {
            Clear();
        }

        return bytes;
    }

    internal static void Clear()
    {
        Cache.Clear();
        Accounted.Clear();
        Interlocked.Exchange(ref _cachedBytes, 0);
    }

    private static async Task<byte[]> CompressAsync(IFileInfo? file, string encoding, CancellationToken ct = default)
    {
        await using Stream source = file!.CreateReadStream();
        using MemoryStream buffer = new(capacity: (int)Math.Max(MinBytes, file.Length / 3));
        // The compressor must be disposed before ToArray to flush its final block. leaveOpen keeps
        // the buffer readable.
        await using (Stream compressor = encoding == Brotli
            ? new BrotliStream(buffer, CompressionLevel.Optimal, leaveOpen: true)
            : new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            await source.CopyToAsync(compressor, ct).ConfigureAwait(false);
        }

        return buffer.ToArray();
    }
}
