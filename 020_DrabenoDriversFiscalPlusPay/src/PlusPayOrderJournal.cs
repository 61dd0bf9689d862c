using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// PlusPay'e gönderilen siparişlerin yerel günlüğü: her kayıt JSON satırı olarak dosyaya eklenir, bir sipariş
/// kodunun son satırı geçerlidir. Süreç yarıda kapanırsa sonraki oturum siparişi buradan bulup uzlaştırır.
/// </summary>
public sealed class PlusPayOrderJournal
{
    /// <summary>Aynı dosyayı açan tüm örnekler tek kilidi paylaşır.</summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _path;
    private readonly TimeProvider _clock;

    public PlusPayOrderJournal(string? path, TimeProvider? clock = null)
    {
        _path = path ?? string.Empty;
        _clock = clock ?? TimeProvider.System;
    }

    private object Gate => Locks.GetOrAdd(Path.GetFullPath(_path), _ => new object());

    /// <summary>Sipariş kodunun son kaydının kopyası; yoksa null.</summary>
    public PlusPayOrderRecord? Find(string orderCode)
    {
        lock (Gate)
            return Load().TryGetValue(orderCode, out var r) ? r.Copy() : null;
    }

    /// <summary>İşlem kimliği tutan en yeni kayıt; yoksa null.</summary>
    public PlusPayOrderRecord? FindByTransaction(string deviceTransactionId)
    {
        lock (Gate)
            return Load().Values
                .Where(r => string.Equals(r.DeviceTransactionId, deviceTransactionId, StringComparison.Ordinal))
                .OrderByDescending(r => r.CreatedUtc)
                .FirstOrDefault()?.Copy();
    }

    /// <summary>Bu cihazın sonuçlanmamış kayıtları, eskiden yeniye.</summary>
    public IReadOnlyList<PlusPayOrderRecord> Unresolved(string? serialNo)
    {
        lock (Gate)
            return Load().Values
                .Where(r => r.IsUnresolved && string.Equals(r.SerialNo, serialNo, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.CreatedUtc).Select(r => r.Copy()).ToList();
    }

    /// <summary>
    /// Kaydı ekler ve kopyasını döndürür. Sonuçlanmış bir kayıt geri gitmez: yalnız Completed ya da Conflict'e
    /// geçebilir, Completed ise yalnız Completed olarak yeniden yazılır; reddedilen kayıtta diskteki döner.
    /// </summary>
    public PlusPayOrderRecord Save(PlusPayOrderRecord record)
    {
        lock (Gate)
        {
            if (Load().TryGetValue(record.OrderCode, out var existing)
                && !existing.IsUnresolved
                && (existing.State == PlusPayRecordState.Completed || record.State is not (PlusPayRecordState.Completed or PlusPayRecordState.Conflict))
                && existing.State != record.State)
            {
                return existing.Copy();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, JsonOptions) + "\n");
            using (var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
            return record.Copy();
        }
    }

    private Dictionary<string, PlusPayOrderRecord> Load()
    {
        var map = new Dictionary<string, PlusPayOrderRecord>(StringComparer.Ordinal);
        if (!File.Exists(_path)) return map;
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var r = JsonSerializer.Deserialize<PlusPayOrderRecord>(line, JsonOptions);
                if (r is not null && !string.IsNullOrEmpty(r.OrderCode)) map[r.OrderCode] = r;
            }
            catch (JsonException) { /* çökme sonrası yarım kalan son satır */ }
        }
        return map;
    }
}
