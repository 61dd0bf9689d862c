using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// Sepet günlüğü.
    /// Her durum geçişi tam bir anlık görüntü olarak <b>fsync'li</b> JSONL'e eklenir; kimlik
    /// üzerine yazılır (son kayıt geçerli).
    /// </summary>
    public sealed class FileBasketJournal : IBasketJournal
    {
        /// <summary>Süresiz büyümeyi önleyen makul eşik (≈8 MiB); aşılınca yüklemede kompaksiyon yapılır.</summary>
        public const long DefaultCompactThresholdBytes = 8L * 1024 * 1024;

        private readonly string _path;
        private readonly TimeSpan _retention;
        private readonly IBridgeClock _clock;
        private readonly long _compactThresholdBytes;
        private readonly object _lock = new object();

        /// <summary>
        /// Creates the parent directory up front so the first Append cannot fail on a missing
        /// folder; a bare file name resolves against the working directory.
        /// </summary>
        public FileBasketJournal(string path, TimeSpan retention, IBridgeClock? clock = null, long compactThresholdBytes = DefaultCompactThresholdBytes)
        {
            _path = path;
            _retention = retention;
            _clock = clock ?? SystemBridgeClock.Instance;
            _compactThresholdBytes = compactThresholdBytes;

            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public IReadOnlyList<BasketRecord> Load()
        {
            lock (_lock)
            {
                // Sepet başına son kayıt kazanır; dosya sırası ilk ekleme sırasını korur.
                var latest = new Dictionary<string, BasketRecord>(StringComparer.Ordinal);
                var order = new List<string>();
                if (File.Exists(_path))
                {
                    // Replays every line; a basket's latest snapshot replaces earlier ones, while
                    // its position stays where its first line appeared.
                    foreach (var line in File.ReadLines(_path, Encoding.UTF8))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        BasketRecord? record;
                        try
                        {
                            record = JsonConvert.DeserializeObject<BasketRecord>(line);
                        }
                        catch (JsonException)
                        {
                            // Yarım yazılmış son satır (çökme) olası — atla, devam et.
                            continue;
                        }

                        // Lines that parse but carry no basket id cannot be keyed, so they are
                        // skipped rather than failing the whole load.
                        if (record == null || string.IsNullOrEmpty(record.BasketId))
                        {
                            continue;
                        }

                        if (!latest.ContainsKey(record.BasketId))
                        {
                            order.Add(record.BasketId);
                        }
                        latest[record.BasketId] = record;
                    }
                }

                var result = new List<BasketRecord>(latest.Count);
                foreach (var id in order)
                {
                    result.Add(latest[id]);
                }

                // Compaction runs only inside Load, under the lock, and only once the file exceeds
                // the threshold; Append alone never shrinks the file.
                if (File.Exists(_path) && new FileInfo(_path).Length > _compactThresholdBytes)
                {
                    Compact(result);
                }

                return result;
            }
        }

        public void Append(BasketRecord record)
        {
            // One record per line with no BOM, so each append is a self-contained JSONL line that
            // Load can parse independently.
            var json = JsonConvert.SerializeObject(record, Formatting.None) + "\n";
            var bytes = new UTF8Encoding(false).GetBytes(json); // bayt bütünleşikliği (çok baytlı Türkçe metinler)
            lock (_lock)
            {
                // WriteThrough + Flush(true): OS öbeği + donanım önbelleği (Windows'ta güvenilir fsync). Kilit altı,
                // yazmaları serileştirir.
                using (var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) forces the bytes to disk before Append returns, so a record that
                    // was acknowledged survives a crash.
                    fs.Flush(true);
                }
            }
        }

        /// <summary>Tüm kayıtlar bellekte — eski terminal sepetleri elenir, atomik (tmp + taşı) yeniden yazılır.</summary>
        private void Compact(List<BasketRecord> records)
        {
            // Example: with a retention of 7 days at 10:00 on the 8th, a terminal basket finished
            // before 10:00 on the 1st is dropped; non-terminal baskets are always kept.
            var cutoff = _clock.UtcNow - _retention;
            var keep = new List<BasketRecord>();
            foreach (var record in records)
            {
                // CreatedUtc stands in when FinishedUtc is null, so a terminal record without a
                // finish time still ages out.
                var oldTerminal = record.State.IsTerminal()
                    && (record.FinishedUtc ?? record.CreatedUtc) < cutoff;
                if (!oldTerminal)
                {
                    keep.Add(record);
                }
            }

            var tmp = _path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                foreach (var record in keep)
                {
                    var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(record, Formatting.None) + "\n");
                    fs.Write(bytes, 0, bytes.Length);
                }
                // The tmp file is fully flushed before it replaces the journal, so a crash
                // mid-write leaves the old journal intact.
                fs.Flush(true);
            }

            // File.Replace swaps the tmp file in over the journal in one step, so a crash
            // leaves either the old journal or the compacted one.
            File.Replace(tmp, _path, null);
            // The caller's list is rewritten in place, so Load returns exactly the records that
            // were kept.
            records.Clear();
            records.AddRange(keep);
        }
    }
}
