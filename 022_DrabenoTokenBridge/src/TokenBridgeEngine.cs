/*
 * Keeps an in-memory ledger of sales baskets sent to a fiscal device through an ITokenProvider,
 * mirrored to an append-only IBasketJournal. It gates each send on device readiness and settles
 * baskets from device callbacks. Start loads the journal, starts one background worker and then
 * the provider. OnDeviceState and RequestRefresh queue RefreshDeviceInfo on that worker, which
 * reads the device index and fiscal info. PostBasket validates the request, checks preconditions
 * and journals a Sending record before calling SendBasket outside _gate, and OnSerialIn later
 * moves records to their outcome. Engine state is guarded by _gate, SDK calls are serialized by
 * _sdkGate, and every state change rings the _changed source that WaitForResultAsync awaits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// Thread safe çekirdek.
    ///
    /// Sepetleri cihaza gönderir, defterde tutar ve cihaz callback'leriyle
    /// sonuçlandırır. SDK'ya hiç verilmemiş bir sepete gelen callback sonuca
    /// terfi edemez — yalnız <c>Conflict</c> olup açıklanır.
    /// </summary>
    public sealed class TokenBridgeEngine : ITokenProviderEvents, IDisposable
    {
        /// <summary>
        /// The only device index that EvaluateReady and CheckPreconditions accept; any other known
        /// index gives DEVICE_MODEL_UNSUPPORTED.
        /// </summary>
        private const int SupportedDeviceIndex = 0;           // Beko X30 TR

        private readonly ITokenProvider _provider;
        private readonly IBasketJournal _journal;
        private readonly IBridgeClock _clock;
        private readonly IBridgeLog _log;
        private readonly TokenBridgeOptions _options;

        /// <summary>
        /// Guards _baskets, _orphans, every device field, _generation and _changed; every public
        /// read and callback takes it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Taken on its own around provider calls. The shown code never holds _gate and _sdkGate at
        /// once, so a slow SDK call never blocks status reads or callbacks.
        /// </summary>
        private readonly object _sdkGate = new object();      // SDK çağrıları serileştirilir

        /// <summary>
        /// Keyed by BasketId with ordinal comparison. No entry is ever removed here, so the ledger
        /// holds every basket seen since Start, journal history included.
        /// </summary>
        private readonly Dictionary<string, BasketRecord> _baskets = new Dictionary<string, BasketRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Callbacks that matched no basket, capped at 50 by AddOrphan with the oldest dropped
        /// first.
        /// </summary>
        private readonly List<CallbackLogEntry> _orphans = new List<CallbackLogEntry>();
        /// <summary>
        /// Filled by Enqueue and drained only by the single WorkLoop thread; Dispose closes it with
        /// CompleteAdding.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Thread _worker;

        private bool _connected;
        private string _fiscalId;
        /// <summary>
        /// -1 means the model is not known yet; it is reset on disconnect and set again by
        /// RefreshDeviceInfo.
        /// </summary>
        private int _deviceIndex = -1;
        private bool _fiscalInfoLoaded;
        private int _pluCount;
        private DateTime? _lastChangeUtc;
        private List<SectionInfo> _sections = new List<SectionInfo>();
        /// <summary>
        /// Bumped by every device-state event and refresh request. A RefreshDeviceInfo run carries
        /// the value it was queued with and drops its results once the counter has moved on: a run
        /// queued at 5 is ignored after a reconnect raises it to 6.
        /// </summary>
        private int _generation;                              // getFiscalInfo yanıt eşleme
        private string _infoProblem;
        private bool _started;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so the body of Dispose runs only once.
        /// </summary>
        private int _disposed;

        /// <summary>Durum değişim "zili" — bkz. <see cref="WaitForResultAsync"/>.</summary>
        private TaskCompletionSource<bool> _changed = NewChangeSource();

        /// <summary>
        /// Only provider and journal must be supplied; null options, clock and log fall back to
        /// defaults. Nothing runs until Start.
        /// </summary>
        public TokenBridgeEngine(ITokenProvider provider,
                                 IBasketJournal journal,
                                 TokenBridgeOptions options = null,
                                 IBridgeClock clock = null,
                                 IBridgeLog log = null)
        {
            _provider = provider;
            _journal = journal;
            _options = options ?? new TokenBridgeOptions();
            _clock = clock ?? SystemBridgeClock.Instance;
            _log = log ?? NullBridgeLog.Instance;
        }

        public TokenBridgeOptions Options { get { return _options; } }
        public string Mode { get { return _provider.Mode; } }
        public bool SdkPresent { get { return _provider.SdkPresent; } }
        public string SdkVersion { get { return _provider.SdkVersion; } }

        // ------------------------------------------------------------------
        // Start
        // ------------------------------------------------------------------

        /// <summary>
        /// Diskteki defteri yükle, sonucu belli olmayan sepetleri işaretle,
        /// worker thread'i başlat, SDK'yı başlat.
        /// </summary>
        public void Start()
        {
            // Start is one-shot; a second call throws before the journal is read again.
            if (_started) throw new InvalidOperationException("Motor zaten başlatıldı.");
            _started = true;

            // Defteri oku.
            foreach (var rec in _journal.Load())
            {
                // A record still holding a slot had no known outcome when the previous process
                // ended. It is flagged and kept, so CheckPreconditions keeps refusing new baskets
                // until a callback or Abandon settles it.
                if (rec.State.HoldsSlot())
                {
                    rec.BridgeRestartedSinceSend = true;
                    _log.Warn("Önceki oturumdan belirsiz sepet: " + rec.BasketId
                              + " state=" + rec.State + " (işlem " + rec.DeviceTransactionId
                              + "). Slot tutuluyor.");
                }
                // If Load yields several records with one BasketId, the last one read stays in the
                // dictionary.
                _baskets[rec.BasketId] = rec;
            }

            // The worker starts before the provider, so refresh work queued by events raised
            // inside _provider.Start is consumed right away.
            _worker = new Thread(WorkLoop) { IsBackground = true, Name = "token-bridge-worker" };
            _worker.Start();

            // The engine registers itself as the event sink; OnDeviceState and OnSerialIn arrive
            // through this interface.
            _provider.Start(this);
        }

        // ------------------------------------------------------------------
        // Durum
        // ------------------------------------------------------------------

        public DeviceSnapshot GetDevice()
        {
            // Built entirely under _gate so connection, model, sections and in-flight basket
            // describe one moment.
            lock (_gate) { return BuildSnapshot(); }
        }

        private DeviceSnapshot BuildSnapshot()
        {
            // Yalnız sonucu belli olmayan sepet slot tutar.
            var inFlight = _baskets.Values.FirstOrDefault(b => b.State.HoldsSlot());

            var snap = new DeviceSnapshot
            {
                BridgeVersion = _options.BridgeVersion,
                Mode = _provider.Mode,
                SdkPresent = _provider.SdkPresent,
                SdkVersion = _provider.SdkVersion,
                Connected = _connected,
                FiscalId = _fiscalId,
                DeviceIndex = _deviceIndex,
                Model = TokenDeviceIndex.ModelName(_deviceIndex),
                FiscalInfoLoaded = _fiscalInfoLoaded,
                Sections = _sections.Select(s => new SectionInfo
                {
                    SectionNo = s.SectionNo,
                    Name = s.Name,
                    TaxPercent = s.TaxPercent,
                    Type = s.Type,
                    Limit = s.Limit
                }).ToList(),
                PluCount = _pluCount,
                LastChangeUtc = _lastChangeUtc,
                InFlightBasketId = inFlight != null ? inFlight.BasketId : null,
                Problem = _provider.Problem ?? _infoProblem,
            };

            // Ready follows the device half of CheckPreconditions in the same order, so
            // ReadyReason equals the refusal reason a PostBasket would get for device-side causes.
            var readiness = EvaluateReady(inFlight);
            snap.Ready = readiness.Ready;
            snap.ReadyReason = readiness.Reason;
            return snap;
        }

        /// <summary>
        /// Satışa hazır mı? SAF hesap — yan etkisi yok.
        /// </summary>
        private (bool Ready, string Reason) EvaluateReady(BasketRecord inFlight)
        {
            // The first failing check wins. A disconnected device with an unknown model reports
            // DEVICE_DISCONNECTED, not DEVICE_MODEL_UNKNOWN.
            if (!_provider.SdkPresent) return (false, "SDK_MISSING");
            if (!_connected) return (false, "DEVICE_DISCONNECTED");
            if (_deviceIndex == -1) return (false, "DEVICE_MODEL_UNKNOWN");
            if (_deviceIndex != SupportedDeviceIndex) return (false, "DEVICE_MODEL_UNSUPPORTED");
            if (!_fiscalInfoLoaded) return (false, "FISCAL_INFO_NOT_LOADED");
            if (inFlight != null) return (false, "BASKET_IN_FLIGHT");
            return (true, null);
        }

        // ------------------------------------------------------------------
        // ITokenProviderEvents
        // ------------------------------------------------------------------

        public void OnDeviceState(bool isConnected, string fiscalId)
        {
            int generation;
            lock (_gate)
            {
                _connected = isConnected;
                // A blank fiscal id keeps the previous one, so an event without an id does not
                // erase the known id.
                _fiscalId = string.IsNullOrWhiteSpace(fiscalId) ? _fiscalId : fiscalId;
                _lastChangeUtc = _clock.UtcNow;
                // Every state event invalidates sections and PLU count. They come back only
                // through RefreshDeviceInfo, which is queued just for connect events.
                _fiscalInfoLoaded = false;      // yeniden oku
                _infoProblem = null;
                _sections = new List<SectionInfo>();
                _pluCount = 0;
                // On reconnect the old model index stays until RefreshDeviceInfo reads it again.
                if (!isConnected) _deviceIndex = -1;
                // The new generation makes any refresh already queued or running stale.
                generation = ++_generation;
                Changed();
            }

            _log.Info("Cihaz durumu: connected=" + isConnected + " fiscalId=" + fiscalId);

            // Queued after leaving _gate, so the SDK reads run on the worker and never inside the
            // lock.
            if (isConnected)
                Enqueue(() => RefreshDeviceInfo(generation));
        }

        /// <summary>Cihaz bilgisinin yeniden okunmasını ister.</summary>
        public void RequestRefresh()
        {
            int generation;
            lock (_gate)
            {
                // Ignored while disconnected; no generation bump and no work queued.
                if (!_connected) return;
                // Sections and PLU count stay visible while reloading, but the cleared flag blocks
                // sends until the read succeeds.
                _fiscalInfoLoaded = false;
                generation = ++_generation;
                Changed();
            }
            Enqueue(() => RefreshDeviceInfo(generation));
        }

        // ------------------------------------------------------------------
        // Cihaz modeli + getFiscalInfo
        // ------------------------------------------------------------------

        private void RefreshDeviceInfo(int generation)
        {
            // Runs up to FiscalInfoRetryDelays.Length + 1 reads. With three delays, attempts 0 to
            // 3 are made, and failure of attempt 3 sets FISCAL_INFO_UNAVAILABLE.
            for (int attempt = 0; ; attempt++)
            {
                if (_stop.IsCancellationRequested) return;
                // Stops when a newer event has superseded this run or the device has disconnected.
                if (!IsCurrent(generation)) return;

                try
                {
                    int deviceIndex;
                    string json;
                    // Both reads share one _sdkGate hold so no other SDK call runs between them.
                    lock (_sdkGate)
                    {
                        deviceIndex = _provider.GetActiveDeviceIndex();
                        json = _provider.GetFiscalInfo();
                    }

                    lock (_gate)
                    {
                        // The model is published even when fiscal info later fails, so a snapshot
                        // can report DEVICE_MODEL_UNSUPPORTED instead of DEVICE_MODEL_UNKNOWN.
                        if (generation == _generation && deviceIndex != _deviceIndex)
                        {
                            _deviceIndex = deviceIndex;
                            Changed();
                        }
                    }

                    // Parsing happens outside both locks.
                    var parsed = ParseFiscalInfo(json);
                    if (parsed != null)
                    {
                        lock (_gate)
                        {
                            // A result from a superseded run is discarded instead of overwriting
                            // newer state.
                            if (generation != _generation) return;
                            _deviceIndex = deviceIndex;
                            _sections = parsed.Value.Sections;
                            _pluCount = parsed.Value.PluCount;
                            _fiscalInfoLoaded = true;
                            _infoProblem = null;
                            Changed();
                        }
                        _log.Info("getFiscalInfo okundu: model=" + TokenDeviceIndex.ModelName(deviceIndex)
                                  + " kısım=" + parsed.Value.Sections.Count
                                  + " plu=" + parsed.Value.PluCount);
                        return;
                    }

                    _log.Warn("getFiscalInfo boş/bozuk döndü (deneme " + (attempt + 1) + ").");
                }
                catch (Exception e)
                {
                    _log.Error("getFiscalInfo hatası (deneme " + (attempt + 1) + ").", e);
                }

                // Reached after a null parse or an exception; the last attempt records the problem
                // instead of waiting again.
                if (attempt >= _options.FiscalInfoRetryDelays.Length)
                {
                    lock (_gate)
                    {
                        if (generation != _generation) return;
                        _infoProblem = "FISCAL_INFO_UNAVAILABLE";
                        Changed();
                    }
                    return;
                }

                try
                {
                    // Cancelling _stop during the wait makes Wait throw, and the catch ends the
                    // run.
                    Task.Delay(_options.FiscalInfoRetryDelays[attempt], _stop.Token).Wait();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private bool IsCurrent(int generation)
        {
            // A run counts as current only while its generation is the latest and the device is
            // still connected.
            lock (_gate) return generation == _generation && _connected;
        }

        /// <summary>
        /// <c>getFiscalInfo()</c> JSON'unu ayrıştırır. Okunan alanlar:
        /// <c>{ "sections": [ { "sectionNo": 0, "name": "...", "taxPercent": 2000,
        ///   "type": 3, "limit": 10000000 } ], "pluCount": 8, ... }</c>.
        ///
        /// Kısım yoksa ya da JSON bozuksa <c>null</c> döner (geçerli bilgi yok).
        /// Pure + static: test edilebilir.
        /// </summary>
        internal static (List<SectionInfo> Sections, int PluCount)? ParseFiscalInfo(string json)
        {
            // Null, empty or whitespace input means no usable info.
            if (string.IsNullOrWhiteSpace(json)) return null;

            JObject obj;
            try
            {
                // Valid JSON whose top level is an array or scalar also yields null.
                obj = JToken.Parse(json) as JObject;
                if (obj == null) return null;

                var sections = new List<SectionInfo>();
                var arr = obj["sections"] as JArray;
                if (arr != null)
                {
                    // Non-object array entries are skipped silently.
                    foreach (JObject s in arr.OfType<JObject>())
                    {
                        sections.Add(new SectionInfo
                        {
                            SectionNo = (int?)s["sectionNo"] ?? 0,
                            Name = (string)s["name"],
                            TaxPercent = (int?)s["taxPercent"] ?? 0,
                            Type = (int?)s["type"] ?? 0,
                            Limit = (int?)s["limit"] ?? 0
                        });
                    }
                }

                // An object without sections counts as no info, so such a device stays
                // FISCAL_INFO_NOT_LOADED.
                if (sections.Count == 0) return null;
                // taxPercent is kept as given; the SECTION_MISMATCH message divides it by 100, so
                // 2000 shows as %20. A missing pluCount gives 0.
                return (sections, (int?)obj["pluCount"] ?? 0);
            }
            catch (Exception e) when (e is JsonException || e is InvalidCastException || e is FormatException)
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // PostBasket
        // ------------------------------------------------------------------

        /// <summary>
        /// Sepeti ön koşullardan geçirip cihaza gönderir.
        ///
        /// Idempotency — aynı BasketId tekrar gelirse YENİDEN GÖNDERİLMEZ;
        /// bilinen kayıt döner.
        /// </summary>
        public PostBasketResult PostBasket(BasketRequest request)
        {
            // Shape errors throw before any lock or record is created, so nothing is stored for a
            // malformed request.
            ValidateShape(request);

            BasketRecord rec;
            string basketJson;

            lock (_gate)
            {
                // ---- idempotency ----------------------------------------
                if (_baskets.TryGetValue(request.BasketId, out var existing))
                {
                    _log.Info("Bilinen sepet yeniden istendi, tekrar GÖNDERİLMEDİ: " + existing.BasketId + " state=" + existing.State);
                    return new PostBasketResult
                    {
                        Outcome = PostOutcome.AlreadyKnown,
                        Record = existing.Clone()
                    };
                }

                // Device index and fiscal id are captured as they stand at post time.
                rec = new BasketRecord
                {
                    BasketId = request.BasketId,
                    DeviceTransactionId = request.DeviceTransactionId,
                    SaleId = request.SaleId,
                    CreatedUtc = _clock.UtcNow,
                    TotalMinor = request.ExpectedTotalMinor,
                    PaymentTypes = request.Payments.Select(p => p.Type).ToList(),
                    DeviceIndex = _deviceIndex,
                    FiscalId = _fiscalId
                };

                // Device state and basket contents are checked under _gate, so they cannot change
                // between the check and the Sending mark.
                var refusal = CheckPreconditions(request);
                if (refusal != null)
                {
                    rec.State = BasketState.NotSent;
                    rec.Reason = refusal.Value.Reason;
                    rec.Detail = refusal.Value.Detail;
                    rec.FinishedUtc = _clock.UtcNow;
                    // Refusals are stored and journaled so a repeat of the same id returns
                    // AlreadyKnown with the same reason.
                    _baskets[rec.BasketId] = rec;
                    TryPersist(rec);
                    Changed();
                    _log.Warn("Sepet REDDEDİLDİ (SDK'ya verilmedi): " + rec.BasketId + " " + refusal.Value.Reason
                              + " — " + refusal.Value.Detail);
                    return new PostBasketResult { Outcome = PostOutcome.Refused, Record = rec.Clone() };
                }

                // The device JSON is built only for requests that passed every precondition.
                basketJson = TokenBasketJson.Build(request);

                // SDK çağrılmadan ÖNCE işaretle ve günlüğe yaz: SDK fiş basarsa
                // ama süreç sonra çökerse bile kanıt kalsın.
                rec.State = BasketState.Sending;
                // The journal is written before the SDK call. If the process dies after the device
                // prints, a Sending record remains and Start flags it on the next run.
                rec.Reason = "SENDING";
                rec.SdkCalledUtc = _clock.UtcNow;
                // This append is strict, unlike TryPersist; any failure cancels the send.
                try { _journal.Append(rec); }
                catch (Exception e)
                {
                    // Günlüğe yazılamadıysa GÖNDERİLMEZ — denetim izsiz satış yok.
                    _log.Error("Günlüğe yazılamadı; sepet GÖNDERİLMEDİ.", e);
                    rec.State = BasketState.NotSent;
                    rec.Reason = "JOURNAL_WRITE_FAILED";
                    rec.Detail = "Sepet kaydı diske yazılamadığı için cihaza gönderilmedi.";
                    rec.FinishedUtc = _clock.UtcNow;
                    // The failed record is kept in memory only, since the journal just rejected a
                    // write.
                    _baskets[rec.BasketId] = rec;
                    Changed();
                    return new PostBasketResult { Outcome = PostOutcome.Refused, Record = rec.Clone() };
                }

                // Stored before _gate is released, so a repeat of this BasketId during the SDK
                // call gets AlreadyKnown and a concurrent post sees this record in
                // CheckPreconditions.
                _baskets[rec.BasketId] = rec;
                Changed();
            }

            // ---- SDK çağrısı — _gate kilidi DIŞINDA.
            int? sdkReturn = null;
            Exception sendException = null;
            try
            {
                // Called outside _gate, so OnSerialIn can run, and even settle this very record,
                // while SendBasket is still inside the device SDK.
                lock (_sdkGate)
                {
                    sdkReturn = _provider.SendBasket(basketJson);
                }
            }
            catch (Exception e)
            {
                sendException = e;
                _log.Error("sendBasket istisna fırlattı: " + rec.BasketId, e);
            }

            lock (_gate)
            {
                rec.SdkReturn = sdkReturn;

                // If a callback already made the record terminal during the SDK call, only
                // SdkReturn is added and the callback's outcome stands.
                if (!rec.State.IsTerminal())
                {
                    if (sendException != null)
                    {
                        rec.State = BasketState.SendRejected;
                        rec.Reason = "SDK_EXCEPTION";
                        rec.Detail = "sendBasket istisna fırlattı; sepet SDK kuyruğuna alınmış olabilir (belirsiz).";
                    }
                    else if (sdkReturn == 1)
                    {
                        rec.State = BasketState.Accepted;
                        rec.Reason = "AWAITING_CALLBACK";
                        rec.Detail = null;
                    }
                    else
                    {
                        // DİKKAT: 0 "gönderilmedi" DEMEK DEĞİL.
                        rec.State = BasketState.SendRejected;
                        rec.Reason = "SDK_RETURNED_0";
                        rec.Detail = "sendBasket 0 döndü. Token şablonuna göre cihaz bağlı değilse sepet SIRAYA ALINIR "
                                     + "ve bağlanınca gönderilir — bu yüzden 'gönderilmedi' DENEMEZ (belirsiz).";
                    }
                }

                TryPersist(rec);
                Changed();

                // Submitted is returned whatever SendBasket did; the caller must read Record.State
                // and Reason.
                return new PostBasketResult { Outcome = PostOutcome.Submitted, Record = rec.Clone() };
            }
        }

        private static void ValidateShape(BasketRequest r)
        {
            if (r == null) throw new ArgumentException("İstek boş.");
            // BasketId must parse as a GUID; the ordinal dictionary key is the string exactly as
            // sent.
            if (!Guid.TryParse(r.BasketId, out _)) throw new ArgumentException("basketId geçerli bir UUID olmalı.");
            if (string.IsNullOrWhiteSpace(r.DeviceTransactionId)) throw new ArgumentException("deviceTransactionId zorunlu.");
            if (string.IsNullOrWhiteSpace(r.SaleId)) throw new ArgumentException("saleId zorunlu.");
        }

        /// <summary>
        /// Returns the first failing reason and detail, or null when the basket may be sent. It
        /// runs under _gate from PostBasket.
        /// </summary>
        private (string Reason, string Detail)? CheckPreconditions(BasketRequest r)
        {
            // Önce cihaz durumu, sonra sepet içeriği.
            if (!_provider.SdkPresent)
                return ("SDK_MISSING", _provider.Problem ?? "Token SDK (IntegrationHub.dll) bu bilgisayarda yüklenemedi.");
            if (!_connected)
                return ("DEVICE_DISCONNECTED", "Token cihazı bağlı değil (kablo/USB).");
            if (_deviceIndex == -1)
                return ("DEVICE_MODEL_UNKNOWN", "Cihaz modeli henüz okunamadı.");
            if (_deviceIndex != SupportedDeviceIndex)
                return ("DEVICE_MODEL_UNSUPPORTED", TokenDeviceIndex.ModelName(_deviceIndex) + " bu sürümde desteklenmiyor (yalnız Beko X30 TR). Satış gönderilmedi.");
            if (!_fiscalInfoLoaded)
                return ("FISCAL_INFO_NOT_LOADED", "Cihaz kısım/ürün bilgisi henüz okunmadı (getFiscalInfo).");
            var unresolved = _baskets.Values.FirstOrDefault(b => b.State.HoldsSlot());
            if (unresolved != null)
                return ("BASKET_IN_FLIGHT",
                        "Cihazda sonucu belli olmayan bir sepet var (" + unresolved.BasketId + ", " + unresolved.State + "). Yeni sepet gönderilmedi.");

            // Content checks run only once the device side is ready, so a bad basket on a
            // disconnected device reports the device reason.
            if (r.Items.Count == 0) return ("EMPTY_BASKET", "Sepette kalem yok.");
            if (r.Payments.Count == 0) return ("NO_PAYMENT", "Ödeme yok (X30 TR'de sepet + ödeme birlikte gider).");
            if (r.DocumentType != 0)
                return ("DOCUMENT_TYPE_UNSUPPORTED", "documentType " + r.DocumentType + " desteklenmiyor (yalnız 0 = satış).");

            long lineSum = 0;
            foreach (var item in r.Items)
            {
                // Each of price, quantity and line total must be above zero; the first bad item
                // ends the check.
                if (item.PriceMinor <= 0 || item.Quantity <= 0 || item.LineTotalMinor <= 0)
                    return ("ITEM_INVALID", "'" + item.Name + "': fiyat/miktar/satır toplamı pozitif olmalı.");
                // The item needs a section matching both its number and its tax value; a right
                // section number with a wrong rate is still SECTION_MISMATCH.
                if (!_sections.Any(s => s.SectionNo == item.SectionNo && s.TaxPercent == item.TaxPercent))
                    return ("SECTION_MISMATCH",
                            string.Format("'{0}': cihazda kısım {1} / KDV %{2:0.##} eşleşmesi yok.", item.Name, item.SectionNo, item.TaxPercent / 100d));
                lineSum += item.LineTotalMinor;
            }

            long adjustValue = 0;
            var adjust = r.Adjust;
            // A null adjust or one with a value of zero or less is ignored. A positive value must
            // be a discount, meaning DiscountOrSurcharge equals 0.
            if (adjust != null && adjust.ValueMinor > 0)
            {
                if (adjust.DiscountOrSurcharge != 0)
                    return ("SURCHARGE_UNSUPPORTED", "Ek ücret desteklenmiyor; yalnız indirim.");
                adjustValue = adjust.ValueMinor;
            }
            // Example: line totals 1500 and 500 with a discount of 200 give 1800.
            // ExpectedTotalMinor must be 1800 and the payments must sum to 1800.
            long basketTotal = lineSum - adjustValue;

            // Each payment must be positive on its own, so 2000 plus -200 is refused even though
            // it sums to 1800.
            if (r.Payments.Any(p => p.AmountMinor <= 0)) return ("PAYMENT_INVALID", "Ödeme tutarı pozitif olmalı.");
            long paymentSum = r.Payments.Sum(p => p.AmountMinor);

            if (basketTotal <= 0) return ("TOTAL_NOT_POSITIVE", "Sepet toplamı sıfır/negatif.");
            // Both equalities must hold; either mismatch gives TOTAL_MISMATCH with all three
            // amounts in the detail.
            if (basketTotal != r.ExpectedTotalMinor || paymentSum != basketTotal)
                return ("TOTAL_MISMATCH",
                        $"Tutarlar tutmuyor: kalemler−indirim={basketTotal}, beklenen={r.ExpectedTotalMinor}, ödemeler={paymentSum} (kuruş).");

            return null;
        }

        // ------------------------------------------------------------------
        // Callback'ler
        // ------------------------------------------------------------------

        public void OnSerialIn(int type, string value)
        {
            // Parsing runs before _gate is taken.
            var msg = TokenSerialMessage.Parse(type, value);

            lock (_gate)
            {
                // An exception from Apply is logged and dropped, and Changed still fires so
                // waiters recheck.
                try { Apply(msg); }
                catch (Exception e) { _log.Error("Callback işlenemedi (tip " + type + ").", e); }
                Changed();
            }
        }

        private void Apply(TokenSerialMessage msg)
        {
            // The raw value is cut to MaxCallbackValueChars before storage.
            var entry = new CallbackLogEntry { Type = msg.Type, AtUtc = _clock.UtcNow, Value = Trim(msg.Raw) };

            BasketRecord rec = null;
            // A message without a basket id leaves rec null; only type 9 can still find an owner.
            if (!string.IsNullOrEmpty(msg.BasketId)) _baskets.TryGetValue(msg.BasketId, out rec);

            switch (msg.Type)
            {
                // A sale result must name a known basket; an unknown id goes to the orphan list
                // and changes no record.
                case 3:
                    if (rec == null) { AddOrphan(entry, "tip 3, bilinmeyen basketID"); break; }
                    Log(rec, entry);
                    ApplySaleResult(rec, msg);
                    break;

                case 9:
                    // Kimliksiz gelirse tek belirsiz sepet varsa ona yazılır.
                    if (rec == null) rec = SingleInFlight();
                    if (rec == null) { AddOrphan(entry, "tip 9, uçuşta sepet yok"); break; }
                    Log(rec, entry);
                    ApplyScreenClosed(rec);
                    break;

                default:
                    // Diğer tipler yalnız kayda geçer.
                    if (rec != null) Log(rec, entry);
                    else AddOrphan(entry, "tip " + msg.Type);
                    break;
            }
        }

        /// <summary>
        /// Type 3 → sonuç. Status null ise sonuç sayılmaz (Conflict). SDK'ya
        /// hiç verilmemiş sepete gelen callback Conflict olarak açıklanır.
        /// </summary>
        private void ApplySaleResult(BasketRecord rec, TokenSerialMessage msg)
        {
            BasketState state;
            string reason;

            // The message is mapped to a candidate state first, then checked against the record's
            // current state below.
            if (!msg.Parsed || msg.Status == null)
            {
                state = BasketState.Conflict;
                reason = "CALLBACK_UNPARSEABLE";
            }
            else if (msg.Status == 0 && msg.ReceiptNo != null && msg.ReceiptNo > 0)
            {
                state = BasketState.Completed;
                reason = "CALLBACK_STATUS_0";
            }
            else if (msg.Status == 0)
            {
                // 0 ama fiş no yok → doğrulanmadı.
                state = BasketState.Conflict;
                reason = "CALLBACK_SUCCESS_WITHOUT_RECEIPT_NO";
            }
            else if (msg.Status == -1)
            {
                state = BasketState.Failed;
                // Status -1 is Failed either way; the reason tells whether the message carried the
                // device-cancel signature.
                reason = msg.IsCancelledOnDevice() ? "CALLBACK_CANCELLED_ON_DEVICE" : "CALLBACK_STATUS_-1";
            }
            else if (msg.Status == 99)
            {
                state = BasketState.Voided;
                reason = "CALLBACK_STATUS_99";
            }
            else
            {
                state = BasketState.Conflict;
                reason = "CALLBACK_STATUS_UNKNOWN_" + msg.Status.Value;
            }

            // SDK'ya hiç verilmemiş sepete sonuç yazılmaz.
            if (rec.State == BasketState.NotSent)
            {
                // A NotSent record was never handed to the SDK, so any sale callback for it
                // becomes Conflict, whatever its status, with receipt fields kept for
                // investigation.
                _log.Error("KRİTİK: SDK'ya verilmeyen (NotSent) sepet için callback geldi: " + rec.BasketId, null);
                rec.LateConflictingCallback = true;
                rec.State = BasketState.Conflict;
                rec.Reason = "CALLBACK_FOR_NOT_SENT";
                ApplyReceipt(rec, msg);
                rec.FinishedUtc = _clock.UtcNow;
                TryPersist(rec);
                return;
            }

            // Terminal sepet: kararlı. Aynı sonuç tekrarı sayılır; çelişkili
            // callback loglanır, yalnız geç başarı sepeti Conflict'e çevirir.
            if (rec.State.IsTerminal())
            {
                // The same terminal state again is only counted as a duplicate.
                if (rec.State == state)
                {
                    rec.DuplicateCallbacks++;
                    // Vazgeç imzalı sepete farklı içerikli ikinci -1 gelirse
                    // kesin iptal sayılmaz.
                    if (rec.Reason == "CALLBACK_CANCELLED_ON_DEVICE" && reason != rec.Reason)
                    {
                        // A second -1 without the cancel signature downgrades the reason to a
                        // plain -1 and flags the conflict; the state stays Failed.
                        _log.Warn("Vazgeç imzalı sepete farklı içerikli ikinci -1 geldi: " + rec.BasketId + " — kesin iptal sayılmıyor.");
                        rec.Reason = "CALLBACK_STATUS_-1";
                        rec.LateConflictingCallback = true;
                    }
                    TryPersist(rec);
                    return;
                }

                // Any differing result flags the record, but only a late success changes its
                // state.
                rec.LateConflictingCallback = true;
                if (state == BasketState.Completed && rec.State != BasketState.Completed)
                {
                    // En tehlikeli durum: geç başarı → olası FİŞLİ satış.
                    _log.Error("KRİTİK: '" + rec.State + "' kapanmış sepete GEÇ BAŞARI callback'i geldi — fiş KESİLMİŞ olabilir: " + rec.BasketId, null);
                    // Example: a Failed record receiving status 0 with receipt 42 becomes
                    // Conflict, reason LATE_SUCCESS_AFTER_FAILED, with receipt 42 stored.
                    rec.Reason = "LATE_SUCCESS_AFTER_" + rec.State.ToString().ToUpperInvariant();
                    rec.State = BasketState.Conflict;
                    ApplyReceipt(rec, msg);
                }
                else
                {
                    _log.Warn("Terminal '" + rec.State + "' sepete çelişen callback (" + state + "): " + rec.BasketId + " — durum DEĞİŞMEDİ.");
                }
                TryPersist(rec);
                return;
            }

            // A non-terminal record simply takes the mapped outcome, Conflict included.
            rec.State = state;
            rec.Reason = reason;
            rec.FinishedUtc = _clock.UtcNow;
            ApplyReceipt(rec, msg);
            TryPersist(rec);

            _log.Info("Sepet sonuçlandı: " + rec.BasketId + " → " + state + " (fiş " + rec.ReceiptNo + ", Z " + rec.ZNo + ").");
        }

        private static void ApplyReceipt(BasketRecord rec, TokenSerialMessage msg)
        {
            // All four receipt fields are overwritten, with nulls if the message lacks them.
            rec.CallbackStatus = msg.Status;
            rec.ReceiptNo = msg.ReceiptNo;
            rec.ZNo = msg.ZNo;
            rec.ReceiptUuid = msg.Uuid;
        }

        /// <summary>
        /// Type 9 — sepet, cihazda satış ekranı kapalıyken geldi.
        /// </summary>
        private void ApplyScreenClosed(BasketRecord rec)
        {
            // A type 9 arriving after an outcome is counted as a duplicate and never replaces that
            // outcome.
            if (rec.State.IsTerminal())
            {
                rec.DuplicateCallbacks++;
                TryPersist(rec);
                return;
            }

            rec.State = BasketState.ScreenClosed;
            rec.Reason = "CALLBACK_TYPE_9";
            rec.Detail = "Cihazda satış ekranı kapalıyken sepet geldi; cihaz işlemedi.";
            rec.FinishedUtc = _clock.UtcNow;
            TryPersist(rec);
            _log.Warn("Sepet cihazda İŞLENMEDİ (satış ekranı kapalı): " + rec.BasketId);
        }

        /// <summary>
        /// Tam olarak bir sonucu belli olmayan sepet varsa onu, yoksa null döner.
        /// </summary>
        private BasketRecord SingleInFlight()
        {
            var inFlight = _baskets.Values.Where(b => b.State.HoldsSlot()).ToList();
            // Two or more pending baskets make the owner ambiguous, so null is returned.
            return inFlight.Count == 1 ? inFlight[0] : null;
        }

        private void Log(BasketRecord rec, CallbackLogEntry entry)
        {
            rec.Callbacks.Add(entry);
            // Keeps the newest MaxCallbacksPerBasket entries, dropping the oldest first.
            if (rec.Callbacks.Count > _options.MaxCallbacksPerBasket)
                rec.Callbacks.RemoveAt(0);
        }

        private void AddOrphan(CallbackLogEntry entry, string why)
        {
            _log.Warn("Sahipsiz callback (" + why + "): tip " + entry.Type);
            _orphans.Add(entry);
            // At most 50 orphans are held; the 51st pushes out the oldest.
            if (_orphans.Count > 50) _orphans.RemoveAt(0);
        }

        private string Trim(string raw)
        {
            if (raw == null) return null;
            // Values up to the limit are kept whole; longer ones keep their first
            // MaxCallbackValueChars characters.
            return raw.Length > _options.MaxCallbackValueChars ? raw.Substring(0, _options.MaxCallbackValueChars) : raw;
        }

        // ------------------------------------------------------------------
        // Sorgu / iptal
        // ------------------------------------------------------------------

        public BasketRecord GetBasket(string basketId)
        {
            // Returns a clone so callers cannot change the ledger; an unknown id gives null.
            lock (_gate) return _baskets.TryGetValue(basketId, out var r) ? r.Clone() : null;
        }

        public BasketRecord FindByDeviceTransactionId(string deviceTransactionId)
        {
            // The first match in dictionary order; if several records share a transaction id,
            // which one is returned is not defined.
            lock (_gate)
                return _baskets.Values.FirstOrDefault(b => b.DeviceTransactionId == deviceTransactionId)?.Clone();
        }

        public IReadOnlyList<BasketRecord> ListBaskets(bool unresolvedOnly, int take)
        {
            lock (_gate)
            {
                IEnumerable<BasketRecord> q = _baskets.Values;
                if (unresolvedOnly)
                    q = q.Where(b => b.State.HoldsSlot() || b.State == BasketState.Conflict);
                // Newest first by CreatedUtc, limited to take records.
                return q.OrderByDescending(b => b.CreatedUtc).Take(take).Select(b => b.Clone()).ToList();
            }
        }

        /// <summary>
        /// Bir sepet sonuçlanana (veya timeout/iptal) dek bekler. Asenkron —
        /// worker thread'i BLOKLAMAZ.
        /// </summary>
        public async Task<BasketRecord> WaitForResultAsync(string basketId, TimeSpan timeout, CancellationToken ct)
        {
            // The deadline uses the injected clock, so a test clock controls when the wait ends.
            var deadline = _clock.UtcNow + timeout;
            while (true)
            {
                Task changed;
                lock (_gate)
                {
                    if (!_baskets.TryGetValue(basketId, out var rec)) return null;
                    // An unknown id gives null at once; a record that no longer holds a slot is
                    // returned immediately.
                    if (!rec.State.HoldsSlot()) return rec.Clone();
                    // The current bell is captured under _gate. Changed completes it and installs
                    // a new one, so a change made right after the lock is still seen.
                    changed = _changed.Task;
                }

                var remaining = deadline - _clock.UtcNow;
                // On timeout or cancellation the current record is returned, possibly still
                // pending, instead of throwing.
                if (remaining <= TimeSpan.Zero || ct.IsCancellationRequested)
                {
                    lock (_gate)
                    {
                        return _baskets.TryGetValue(basketId, out var rec) ? rec.Clone() : null;
                    }
                }

                // En fazla 1 sn bekle, sonra zili yeniden sor.
                var slice = Task.Delay(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), ct);
                // Waits for a change or at most one second, so the clock-based deadline is
                // rechecked even when nothing changes.
                try { await Task.WhenAny(changed, slice).ConfigureAwait(false); }
                catch (OperationCanceledException) { /* zaman dolum/iptal — döngü doğal çıkış */ }
            }
        }

        /// <summary>
        /// Operatör cihaz ekranından işlemin oluşmadığını doğruladıktan sonra
        /// sepeti bırakır. Fiş kanıtı olan sepet bırakılamaz.
        /// </summary>
        public BasketRecord Abandon(string basketId, AbandonRequest request)
        {
            // The operator's confirmation is checked before any lock or lookup.
            if (!request.ConfirmedNotProcessedOnDevice)
                throw new InvalidOperationException("Cihaz ekranından işlemin oluşmadığı doğrulanmadan sepet bırakılamaz.");

            lock (_gate)
            {
                if (!_baskets.TryGetValue(basketId, out var rec)) return null;

                // Only pending or Conflict records can be abandoned; any other outcome throws.
                if (!rec.State.HoldsSlot() && rec.State != BasketState.Conflict)
                    throw new InvalidOperationException("Sepet zaten sonuçlanmış (" + rec.State + "); bırakılamaz.");

                // A record that HasReceiptEvidence reports on keeps its state and slot, and the
                // caller gets TokenBridgeRefusalException instead.
                if (rec.HasReceiptEvidence())
                {
                    // Fiş kanıtı varken slot BOŞALTILMAZ.
                    _log.Warn("Sepet bırakma REDDEDİLDİ (fiş kanıtı var): " + rec.BasketId + " durum=" + rec.State
                              + " neden=" + rec.Reason + " fiş=" + rec.ReceiptNo + " operatör=" + request.Operator);
                    throw new TokenBridgeRefusalException(
                        "TOKEN_BASKET_HAS_RECEIPT",
                        "Sepette fiş kanıtı var (fiş " + (rec.ReceiptNo?.ToString() ?? "-") + ", neden " + rec.Reason
                        + "); fiş kesilmiş olabilir — bırakılamaz. Cihaz ekranından/fişten doğrulayıp kurtarma yolunu kullanın.");
                }

                _log.Warn("Sepet OPERATÖR tarafından bırakıldı: " + rec.BasketId + " önceki=" + rec.State + " operatör=" + request.Operator);
                // The previous state is only in the log; the record keeps no copy of it.
                rec.State = BasketState.Abandoned;
                rec.Reason = "OPERATOR_ABANDONED";
                rec.Detail = "Operatör (" + (request.Operator ?? "?") + ") cihaz ekranından işlemin oluşmadığını doğruladı.";
                rec.FinishedUtc = _clock.UtcNow;
                TryPersist(rec);
                Changed();
                return rec.Clone();
            }
        }

        /// <summary>Stop/start DEĞİL; SDK'nın <c>reconnect</c>'i.</summary>
        public void Reconnect()
        {
            // Serialized with every other SDK call through _sdkGate.
            lock (_sdkGate) _provider.Reconnect();
        }

        public IReadOnlyList<CallbackLogEntry> GetOrphans()
        {
            // Returns a copy so the list can be read without holding _gate.
            lock (_gate) return _orphans.ToList();
        }

        // ------------------------------------------------------------------

        private void TryPersist(BasketRecord record)
        {
            // Unlike the first append in PostBasket, a failure here is only logged, and the
            // in-memory record stays authoritative.
            try { _journal.Append(record); }
            catch (Exception e) { _log.Error("Günlük yazılamadı (" + record.BasketId + " → " + record.State + "); bellekteki durum geçerli.", e); }
        }

        /// <summary>
        /// Continuations run asynchronously, so waiters woken by TrySetResult do not run inline
        /// while the caller still holds _gate.
        /// </summary>
        private static TaskCompletionSource<bool> NewChangeSource()
            => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        private void Changed()
        {
            // Caller kilit altında. Eski "zil"i fırlatıp yenisini kur; bekleyenler
            // bunu gördüğünde yeniden koşar ve hep TAZE snapshot görür.
            var previous = _changed;
            // The new source is installed before the old one completes, so a woken waiter that
            // re-enters captures the fresh bell.
            _changed = NewChangeSource();
            previous.TrySetResult(true);
        }

        private void Enqueue(Action work)
        {
            // Work offered after Dispose has closed the queue is dropped without error.
            try { if (!_work.IsAddingCompleted) _work.Add(work); }
            catch (InvalidOperationException) { /* CompleteAdding/Complete race — sessizce vazgeç */ }
        }

        /// <summary>
        /// Worker thread TEK iş parçacığı; <c>Dispose</c> ile CancellationToken
        /// (ve <c>CompleteAdding</c> sonrası normal bitiş) üzerinden durur.
        /// </summary>
        private void WorkLoop()
        {
            try
            {
                // One consumer only, so queued refreshes run one at a time in arrival order.
                foreach (var work in _work.GetConsumingEnumerable(_stop.Token))
                {
                    // A failing item is logged and the loop moves on to the next.
                    try { work(); }
                    catch (Exception e) { _log.Error("Arka plan işi başarısız.", e); }
                }
            }
            catch (OperationCanceledException)
            {
                // normal — Dispose devrede
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;   // idempotent

            // Cancelling first ends pending retry delays and the consuming loop before the queue
            // is closed.
            _stop.Cancel();
            _work.CompleteAdding();
            // Worker yavaş bir iş yapıyorsa sonsuz BEKLEME; en fazla 2 sn join.
            try { _worker?.Join(TimeSpan.FromSeconds(2)); } catch (System.Threading.ThreadStateException) { }
            // The provider is disposed after the worker has had up to two seconds to finish.
            _provider.Dispose();
            _stop.Dispose();
        }
    }
}
