using System.Collections.Generic;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// Bellek içi dayanıklılık (test ve harness için).
    /// </summary>
    public sealed class InMemoryBasketJournal : IBasketJournal
    {
        /// <summary>
        /// Keyed by basket id with ordinal comparison, so each basket keeps only its latest
        /// snapshot and ids differing only in case stay distinct.
        /// </summary>
        private readonly Dictionary<string, BasketRecord> _records = new Dictionary<string, BasketRecord>(System.StringComparer.Ordinal);
        private readonly object _lock = new object();

        public IReadOnlyList<BasketRecord> Load()
        {
            lock (_lock)
            {
                var list = new List<BasketRecord>(_records.Count);
                foreach (var r in _records.Values)
                {
                    // Copies go out and copies are stored, so callers can never mutate the
                    // journal's state through a returned or appended record.
                    list.Add(r.Clone());
                }

                return list;
            }
        }

        public void Append(BasketRecord record)
        {
            lock (_lock)
            {
                // Tam durum anlık görüntüsü olarak yazılır; kimlik tekil olarak üzerine yazılır.
                _records[record.BasketId] = record.Clone();
            }
        }
    }
}
