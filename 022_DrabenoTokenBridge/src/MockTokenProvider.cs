/*
 * Simulates a Token POS device with no hardware attached. Each SendBasket records the basket JSON
 * and takes the next queued MockBehavior, or the configured default. It returns a result code at
 * once, while the device "reply" arrives later on a one-shot timer through the
 * ITokenProviderEvents passed to Start. One lock guards the connection state, the behavior queue,
 * the sent and held baskets, the timers and the receipt counter. Baskets sent while disconnected,
 * or under QueuedUntilReconnect, are held. They are answered as approved receipts when
 * SetConnected(true) changes the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// Gerçek cihaz olmadan Token POS'u taklit eden sahte sağlayıcı; her SendBasket
    /// çağrısına sıradaki (ya da varsayılan) davranışla yanıt verir.
    /// </summary>
    public sealed class MockTokenProvider : ITokenProvider, IDisposable
    {
        /// <summary>
        /// A null argument falls back to default options. Device index and starting connection are
        /// copied into fields, so SetDeviceIndex and SetConnected change only this instance.
        /// </summary>
        public MockTokenProvider(MockTokenOptions options = null)
        {
            _options = options ?? new MockTokenOptions();
            _deviceIndex = _options.DeviceIndex;
            _connected = _options.StartConnected;
        }

        public string Mode => "mock";
        public bool SdkPresent => true;
        public string SdkVersion => "mock";
        public string Problem => null;

        /// <summary>Gönderilen sepet JSON'ları.</summary>
        public IReadOnlyList<string> SentBaskets { get { lock (_lock) return _sentBaskets.ToList(); } }
        /// <summary>
        /// Counts every SendBasket call, including ones that threw or were held, because the basket
        /// is recorded before its behavior is applied.
        /// </summary>
        public int SendCount { get { lock (_lock) return _sentBaskets.Count; } }

        /// <summary>Sonraki SendBasket çağrılarına verilecek davranışları sıraya ekler.</summary>
        public void Enqueue(params MockBehavior[] behaviors)
        {
            // Behaviors are consumed first in, first out, one per SendBasket call; once the queue
            // is empty, DefaultBehavior applies to every call.
            lock (_lock)
                foreach (var m in behaviors)
                    _queue.Enqueue(m);
        }

        /// <summary>Bağlıysa cihaz durumunu bildirir.</summary>
        public void Start(ITokenProviderEvents events)
        {
            // Callbacks scheduled elsewhere read _events when they run. Before Start it is null,
            // and every callback is silently dropped by the ?. calls.
            _events = events;
            bool connected;
            lock (_lock) connected = _connected;
            // The initial state notification goes through a zero-delay timer, so it arrives
            // asynchronously, after Start has returned.
            if (connected)
                Fire(() => events.OnDeviceState(true, _options.FiscalId));
        }

        /// <summary>Bağlantıyı açar/kapatır; yeniden bağlanınca kuyruktaki sepetler için fiş bildirir.</summary>
        public void SetConnected(bool connected)
        {
            var queued = new List<(string BasketId, string BasketJson)>();
            lock (_lock)
            {
                // Setting the current state again does nothing: no event is raised and no held
                // receipts are released.
                if (_connected == connected) return;
                _connected = connected;
                if (connected)
                {
                    // Held baskets are copied and cleared under the lock, so each one is answered
                    // once; a disconnect leaves them held.
                    queued = _pendingReceipts.ToList();
                    _pendingReceipts.Clear();
                }
            }
            // The state change is reported synchronously on the caller's thread, before any of the
            // delayed receipts below.
            _events?.OnDeviceState(connected, _options.FiscalId);

            foreach (var receipt in queued)
            {
                // Each held basket is answered as an approved type 3 message (status 0, with a
                // receipt number) after CallbackDelay, whatever behavior held it.
                var snapshot = receipt;
                Fire(() =>
                    _events?.OnSerialIn(3, BuildReceipt(snapshot.BasketJson, 0, withReceiptNo: true)),
                    _options.CallbackDelay);
            }
        }

        public void SetDeviceIndex(int index)
        {
            lock (_lock)
            {
                _deviceIndex = index;
            }
        }

        /// <summary>Seri port olayını doğrudan tetikler.</summary>
        public void RaiseSerialIn(int type, string value)
        {
            _events?.OnSerialIn(type, value);
        }

        public int GetActiveDeviceIndex()
        {
            // Returns -1 while disconnected; otherwise the index from options or from the last
            // SetDeviceIndex call.
            lock (_lock) return _connected ? _deviceIndex : -1;
        }

        public string GetFiscalInfo()
        {
            lock (_lock)
            {
                // Null while disconnected. Otherwise it is compact JSON with no PLUs and one entry
                // per configured section, each priced at zero.
                if (!_connected) return null;
                return new JObject
                {
                    ["businessMode"] = 0,
                    ["pluCount"] = 0,
                    ["plus"] = new JArray(),
                    ["receiptLimit"] = null,
                    ["sectionCount"] = _options.Sections.Count,
                    ["sections"] = new JArray(_options.Sections.Select(s => new JObject
                    {
                        ["limit"] = s.Limit,
                        ["name"] = s.Name,
                        ["price"] = 0,
                        ["sectionNo"] = s.SectionNo,
                        ["taxPercent"] = s.TaxPercent,
                        ["type"] = s.Type,
                    })),
                }.ToString(Formatting.None);
            }
        }

        /// <summary>Token_api.json şemasındaki sepeti alır.</summary>
        public int SendBasket(string basketJson)
        {
            MockBehavior behavior;
            bool connected;
            lock (_lock)
            {
                // Recording comes first, so calls that throw or are held still appear in
                // SentBaskets.
                _sentBaskets.Add(basketJson);
                // A behavior is dequeued even when the device turns out to be disconnected, so
                // that queued behavior is used up on a held basket.
                behavior = _queue.Count > 0 ? _queue.Dequeue() : _options.DefaultBehavior;
                connected = _connected;
            }

            if (!connected)
            {
                // While disconnected, the basket is held and 0 is returned; SetConnected(true)
                // later answers it as approved.
                lock (_lock) _pendingReceipts.Add((ReadBasketId(basketJson), basketJson));
                return 0;
            }

            var delay = _options.CallbackDelay;
            switch (behavior)
            {
                // Thrown synchronously to the caller; no callback is scheduled.
                case MockBehavior.SendThrows:
                    throw new InvalidOperationException("MockTokenProvider: sendBasket istisnası (simülasyon).");
                case MockBehavior.SendReturnsZero:
                    return 0;
                // Held even though connected. Only a real disconnect-then-reconnect releases it,
                // since SetConnected with an unchanged state returns early.
                case MockBehavior.QueuedUntilReconnect:
                    lock (_lock) _pendingReceipts.Add((ReadBasketId(basketJson), basketJson));
                    return 0;
                case MockBehavior.NoCallback:
                    // Returns success but schedules nothing, so no reply ever reaches the events.
                    return 1;  // geri çağırım asla gelmez
                case MockBehavior.ScreenClosed:
                    // Sends a type 9 message whose body is an empty JSON object.
                    Fire(() => _events?.OnSerialIn(9, "{}"), delay);
                    return 1;
                case MockBehavior.Fail:
                    // Failure reply: status -1 on the receipt and on every payment item, with
                    // receiptNo 0.
                    Fire(() => _events?.OnSerialIn(3, BuildReceipt(basketJson, -1, withReceiptNo: false)), delay);
                    return 1;
                case MockBehavior.Void:
                    // Status 99 on an otherwise complete receipt that has a receipt number.
                    Fire(() => _events?.OnSerialIn(3, BuildReceipt(basketJson, 99, withReceiptNo: true)), delay);
                    return 1;
                case MockBehavior.SuccessWithoutReceiptNo:
                    // Approved (status 0), but receiptNo is 0; the counter still advances.
                    Fire(() => _events?.OnSerialIn(3, BuildReceipt(basketJson, 0, withReceiptNo: false)), delay);
                    return 1;
                case MockBehavior.DuplicateApprove:
                    // The body is built once, so both deliveries are identical, including UUID and
                    // receipt number; the second comes 30 ms after the first.
                    var body = BuildReceipt(basketJson, 0, withReceiptNo: true);
                    Fire(() => _events?.OnSerialIn(3, body), delay);
                    Fire(() => _events?.OnSerialIn(3, body), delay + TimeSpan.FromMilliseconds(30));
                    return 1;
                case MockBehavior.CancelledOnDevice:
                    // A hand-built reply in the shape TokenSerialMessage.IsCancelledOnDevice
                    // accepts: status and documentType -1, empty UUID and invoiceID, no
                    // paymentItems, and a "CANCELLED bnk:" list whose entry has code 2.
                    var id = ReadBasketId(basketJson);
                    Fire(() => _events?.OnSerialIn(3,
                        "{\"basketID\":\"" + id + "\",\"documentType\":-1,\"InstanceIdentifier\":\"\",\"invoiceID\":\"\",\"isWayBill\":false,\"message\":\"CANCELLED bnk:[{\\\"code\\\":2,\\\"id\\\":0,\\\"ts\\\":1796040649}]\",\"status\":-1,\"UUID\":\"\"}"),
                        delay);
                    return 1;
                case MockBehavior.FailThenApprove:
                    // A failure and then, 80 ms later, an approval for the same basket; each reply
                    // builds its own receipt and takes its own counter value.
                    Fire(() => _events?.OnSerialIn(3, BuildReceipt(basketJson, -1, withReceiptNo: false)), delay);
                    Fire(() => _events?.OnSerialIn(3, BuildReceipt(basketJson, 0, withReceiptNo: true)),
                        delay + TimeSpan.FromMilliseconds(80));
                    return 1;
                case MockBehavior.Approve:
                // Approve and any value not listed above both schedule a normal approval.
                default:
                    Fire(() => _events?.OnSerialIn(3, BuildReceipt(basketJson, 0, withReceiptNo: true)), delay);
                    return 1;
            }
        }

        /// <summary>Bağlıysa cihaz durumunu yeniden bildirir.</summary>
        public void Reconnect()
        {
            // Unlike SetConnected, this only repeats the device-state event while connected and
            // releases no held receipts.
            bool connected;
            lock (_lock) connected = _connected;
            if (connected)
                Fire(() => _events?.OnDeviceState(true, _options.FiscalId));
        }

        private readonly object _lock = new();
        private readonly MockTokenOptions _options;
        private readonly Queue<MockBehavior> _queue = new();
        private readonly List<string> _sentBaskets = new();
        private readonly List<(string BasketId, string BasketJson)> _pendingReceipts = new();
        private ITokenProviderEvents _events;
        private bool _connected;
        private int _deviceIndex;
        /// <summary>
        /// Pre-incremented in BuildReceipt, so the first receipt number is 900001; it advances even
        /// for receipts sent without a number.
        /// </summary>
        private long _receiptCounter = 900000;
        private readonly List<Timer> _timers = new();
        private bool _disposed;

        /// <summary>
        /// A missing or null basketID gives an empty string; malformed JSON throws from
        /// JObject.Parse, so on the held-basket path SendBasket throws.
        /// </summary>
        private static string ReadBasketId(string json)
        {
            var o = JObject.Parse(json);
            return (string)o["basketID"] ?? string.Empty;
        }

        /// <summary>
        /// Echoes basketID, documentType and paymentItems from the basket. Amounts are divided by
        /// 100, so 1250 becomes 12.50. Every payment item gets the receipt's status, message is
        /// empty only for status 0, and the UUID is new on each call.
        /// </summary>
        private string BuildReceipt(string basketJson, int status, bool withReceiptNo = true)
        {
            var basket = JObject.Parse(basketJson);
            long receiptNo;
            lock (_lock) receiptNo = ++_receiptCounter;
            var payments = basket["paymentItems"] as JArray ?? new JArray();

            return new JObject
            {
                ["basketID"] = basket["basketID"],
                ["documentType"] = basket["documentType"],
                ["InstanceIdentifier"] = "mock",
                ["invoiceID"] = "",
                ["message"] = status == 0 ? "" : "mock",
                ["paymentCount"] = payments.Count,
                ["paymentItems"] = new JArray(payments.Select(p => new JObject
                {
                    ["amount"] = ((decimal?)p["amount"] ?? 0m) / 100m,
                    ["BatchNo"] = 0,
                    ["currencyId"] = 949,
                    ["description"] = p["description"],
                    ["operatorId"] = 0,
                    ["status"] = status,
                    ["TxnNo"] = 0,
                    ["type"] = p["type"],
                })),
                ["receiptNo"] = withReceiptNo ? receiptNo : 0L,
                ["UUID"] = Guid.NewGuid().ToString(),
                ["zNo"] = 1,
                ["status"] = status,
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Schedules action once (the period is infinite) on a timer thread; a null delay means
        /// zero. Exceptions from the action are caught and discarded.
        /// </summary>
        private void Fire(Action action, TimeSpan? delay = null)
        {
            var due = delay ?? TimeSpan.Zero;
            var timer = new Timer(_ =>
            {
                if (_disposed) return;
                try { action(); }
                catch (Exception) { }
            }, state: null, due, Timeout.InfiniteTimeSpan);
            // The timer is kept in _timers so Dispose can dispose it.
            lock (_lock) _timers.Add(timer);
        }

        /// <summary>Tüm zamanlayıcıları temizle.</summary>
        public void Dispose()
        {
            // Set before the timers are disposed, so a callback already dispatched sees the flag
            // and returns without acting.
            _disposed = true;
            lock (_lock)
            {
                foreach (var t in _timers) t.Dispose();
                _timers.Clear();
            }
        }

        /// <summary>
        /// Formats with the invariant culture, so 1234567 gives "1234567" whatever the thread
        /// culture.
        /// </summary>
        public static string Invariant(long v)
        {
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
