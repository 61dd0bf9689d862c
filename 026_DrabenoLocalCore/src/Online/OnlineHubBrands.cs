namespace Drabeno.LocalCore.Online;

using System.Text.Json;

using Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Bulut hub'ı için kaydedilmiş bir marka: kimlik, ad ve mağaza anahtarı ile
/// isteğe bağlı kiracı/şube bilgisi ve kaydın kim tarafından ne zaman yapıldığı.
/// </summary>
public sealed record OnlineHubBrand(
    string Id, string Name, string StoreKey,
    string? TenantId, string? BranchId,
    DateTimeOffset SavedAtUtc, string? SavedByUserId);

public sealed class OnlineHubBrandStore
{
    public const string FileName = "online-hub-brands.dat";
    public const int MaxBrands = 10;

    /// <summary>
    /// Serializes Load and Save within this instance only.
    /// </summary>
    private readonly object _gate = new();

    public OnlineHubBrandStore(IAppDataPaths paths) =>
        FilePath = Path.Combine(paths.ConfigDirectory, FileName);

    public string FilePath { get; }

    public IReadOnlyList<OnlineHubBrand> Load()
    {
        lock (_gate)
        {
            if (!File.Exists(FilePath)) return Array.Empty<OnlineHubBrand>();
            try
            {
                var plain = OnlineHubConnectionStore.Unprotect(File.ReadAllBytes(FilePath));
                // A null result from Unprotect is treated as no saved data.
                if (plain is null) return Array.Empty<OnlineHubBrand>();
                var list = JsonSerializer.Deserialize<List<OnlineHubBrand>>(plain) ?? [];
                // Entries with an invalid store key or a blank id or name are dropped silently, so
                // the returned list may be shorter than the stored one.
                return [.. list.Where(b =>
                    OnlineHubConnectionStore.IsValidStoreKey(b.StoreKey) &&
                    !string.IsNullOrWhiteSpace(b.Id) && !string.IsNullOrWhiteSpace(b.Name))];
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // A missing, unreadable or unparsable file all read as an empty list, and callers
                // cannot tell these cases apart.
                return Array.Empty<OnlineHubBrand>();
            }
        }
    }

    /// <summary>
    /// Liste boşsa dosyayı siler (marka kaydı tamamen kalkar). En fazla
    /// <see cref="MaxBrands"/> eleman beklenir; burada ikinci bir kırpma yok.
    /// </summary>
    public void Save(IReadOnlyList<OnlineHubBrand> brands)
    {
        lock (_gate)
        {
            if (brands.Count == 0)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a side file and then moving it over means a failed write leaves the
            // previous file intact.
            var tempPath = FilePath + ".tmp";
            File.WriteAllBytes(tempPath, OnlineHubConnectionStore.Protect(JsonSerializer.SerializeToUtf8Bytes(brands)));
            File.Move(tempPath, FilePath, overwrite: true);
        }
    }

    /// <summary>
    /// Marka listesinin sıradan bağımsız parmak izi; anahtarın kendisi yerine
    /// yalnızca parmak izi kullanılır.
    /// </summary>
    public static string Fingerprint(IEnumerable<OnlineHubBrand> brands) =>
        string.Join(';', brands.OrderBy(b => b.Id, StringComparer.Ordinal)
            .Select(b => $"{b.Id}:{b.Name}:{OnlineHubConnectionStore.Fingerprint(b.StoreKey)}"));
}
