using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Cihaz çözümü, entegrasyon ayarları, deneme kaydının güncellenmesi ve kasa/cihaz sorguları.
/// </summary>
public sealed partial class FiscalCoordinator
{
    private const string MockProvider = MockFiscalReceipt.DriverKey;

    // === Ayarlar ===

    private async Task<bool> IsIntegrationEnabledAsync(IDbConnection conn, string tenantId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<IntegrationSettingsRow>(new CommandDefinition(
            "SELECT enabled_override AS EnabledOverride FROM fiscal_integration_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        // Kiracı ayarı yoksa ya da NULL ise yapılandırmadaki varsayılan geçer.
        return row?.EnabledOverride ?? _defaultIntegrationEnabled;
    }

    private static async Task<FiscalDeviceBehavior> ReadDeviceBehaviorAsync(IDbConnection conn, string tenantId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<DeviceBehaviorRow>(new CommandDefinition(
            "SELECT single_card_pre_add AS SingleCardPreAdd FROM fiscal_integration_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        return new FiscalDeviceBehavior(row?.SingleCardPreAdd ?? false);
    }

    // === Cihaz çözümü ===

    /// <summary>
    /// Denemenin kayıtlı profilinin cihazı. Profilsiz (eski) denemeler yapılandırmadaki cihaza gider;
    /// silinmiş, pasif ya da izin verilmeyen mock profil için <c>null</c>.
    /// </summary>
    private async Task<IFiscalDevice?> ResolveDeviceExactAsync(IDbConnection conn, string? profileId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(profileId)) return _legacyDevice;
        var profile = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(new CommandDefinition(
            FiscalDeviceProfileSql.SelectSql(_dialect) + " WHERE id=@Id AND enabled=1 AND deleted_at IS NULL",
            new { Id = profileId }, cancellationToken: ct));
        if (!Usable(profile)) return null;
        return CreateDevice(profile!, await ReadDeviceBehaviorAsync(conn, profile!.TenantId, ct));
    }

    private bool Usable(FiscalDeviceProfileRow? profile) =>
        profile is not null && (_allowMockDevice || profile.Provider != MockProvider);

    // One driver per profile version, initialised and paired before its first operation (ProfileFiscalDevice).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IFiscalDevice> _profileDevices = new();

    private IFiscalDevice CreateDevice(FiscalDeviceProfileRow profile, FiscalDeviceBehavior behavior) =>
        _profileDevices.GetOrAdd($"{profile.Id}:{profile.RowVersion}:{behavior.SingleCardPreAdd}", _ =>
        {
            var apiKey = profile.ApiKeyEncrypted is null ? null : _secretProtector.Unprotect(profile.ApiKeyEncrypted);
            return new ProfileFiscalDevice(_deviceFactory.Create(profile, apiKey!, behavior), profile);
        });

    /// <summary>
    /// Kasanın satış cihazını çözer. Sıra: istenen profil; ortak cihaz zorunluysa (ya da izinli ve kasa
    /// ortak kullanımı tercih ediyorsa) şubenin varsayılanı; kasaya bağlı profil; ortak kullanım izinliyse
    /// ya da şubede tek satış kasası varsa şubenin varsayılanı. Hiç profil yoksa yapılandırmadaki cihaz
    /// (mock yalnız izinliyse) kullanılır. <paramref name="physicalTerminalId"/> verilirse cihazı o kasanın
    /// üzerinden çözülür.
    /// </summary>
    private async Task<DeviceResolution> ResolveDeviceAsync(IDbConnection conn, string tenantId, string branchId,
        string? terminalId, string? deviceProfileId, CancellationToken ct, string? physicalTerminalId = null)
    {
        if (!string.IsNullOrWhiteSpace(physicalTerminalId))
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { Id = physicalTerminalId, TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
            if (exists == 0) return new DeviceResolution(null, null, DeviceResolveKind.SelectedTerminalNotFound);
            terminalId = physicalTerminalId;
        }

        var context = await conn.QuerySingleAsync<ResolutionContextRow>(new CommandDefinition(ResolutionContextSql,
            new
            {
                TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Pos = "POS", Delivery = "DELIVERY",
                IncludeMock = _allowMockDevice ? 1 : 0, MockProvider,
            }, cancellationToken: ct));
        var args = new { Id = deviceProfileId, TenantId = tenantId, TerminalId = terminalId, BranchId = branchId };
        var select = FiscalDeviceProfileSql.SelectSql(_dialect);
        async Task<FiscalDeviceProfileRow?> LoadAsync(string where)
        {
            var row = await conn.QueryFirstOrDefaultAsync<FiscalDeviceProfileRow>(new CommandDefinition(select + where, args, cancellationToken: ct));
            return Usable(row) ? row : null;
        }

        var inputs = new ResolutionInputs(
            tenantId, branchId, terminalId, deviceProfileId, context.EnabledOverride,
            new SharingSettings(context.AllowSharedDevice ?? false, context.ForceSharedDevice ?? false),
            new FiscalDeviceBehavior(context.SingleCardPreAdd ?? false),
            context.TerminalFiscalShared == 1, context.ActiveTerminalCount, context.PushDeviceCount > 0,
            deviceProfileId is null ? null : await LoadAsync(RequestedProfileWhereSql),
            terminalId is null ? null : await LoadAsync(BoundProfileWhereSql),
            await LoadAsync(UnboundDefaultProfileWhereSql));

        var (profile, kind) = Choose(inputs);
        if (profile is not null)
            return new DeviceResolution(CreateDevice(profile, inputs.Behavior), profile.Id, DeviceResolveKind.Resolved,
                inputs.Behavior.SingleCardPreAdd);
        if (kind != DeviceResolveKind.NoFiscalDevice) return new DeviceResolution(null, null, kind);
        // Profil sistemi boş: yapılandırmadaki sürücü (Fiscal:Driver) kullanılır; mock yalnız açıkça izinliyse.
        if (_legacyDevice.DriverKey != MockProvider)
            return new DeviceResolution(_legacyDevice, null, DeviceResolveKind.Resolved, inputs.Behavior.SingleCardPreAdd);
        return _allowMockDevice
            ? new DeviceResolution(_legacyDevice, null, DeviceResolveKind.LegacyMock, inputs.Behavior.SingleCardPreAdd)
            : new DeviceResolution(null, null, DeviceResolveKind.NoFiscalDevice);
    }

    private static (FiscalDeviceProfileRow? Profile, DeviceResolveKind Kind) Choose(ResolutionInputs i)
    {
        if (i.RequestedProfileId is not null)
            return i.Requested is null ? (null, DeviceResolveKind.RequestedProfileNotFound) : (i.Requested, DeviceResolveKind.Resolved);
        var shared = i.Sharing.ForceShared || (i.Sharing.AllowShared && i.TerminalPrefersShared);
        var chosen = shared
            ? i.UnboundDefault ?? i.Bound
            : i.Bound ?? (i.Sharing.AllowShared || i.ActiveTerminalCount <= 1 ? i.UnboundDefault : null);
        if (chosen is not null) return (chosen, DeviceResolveKind.Resolved);
        // Şubede cihaz var ama bu kasaya düşen yok.
        return i.AnyPushDevice ? (null, DeviceResolveKind.NoDeviceForTerminal) : (null, DeviceResolveKind.NoFiscalDevice);
    }

    private void LogSingleCardPreAddPilot(DeviceResolution resolution)
    {
        if (resolution.SingleCardPreAdd)
            _log.LogInformation("Tek kart ön-ekleme (pilot) açık. profile={ProfileId} driver={Driver}",
                resolution.ProfileId, resolution.Device?.DriverKey);
    }

    private static FiscalError NoDeviceForTerminalError() =>
        new(FiscalErrorKind.NotConfigured, "FISCAL_NO_DEVICE_FOR_TERMINAL",
            "Bu kasaya mali cihaz tanımlı değil. Yöneticinize başvurun (Ayarlar ▸ Mali Cihaz).",
            "kasaya bağlı profil yok ve ortak kullanım kapalı");

    private static FiscalError NoFiscalDeviceError() =>
        new(FiscalErrorKind.NotConfigured, "FISCAL_NO_DEVICE",
            "Mali cihaz tanımlı değil. Ayarlar ▸ Mali Cihaz'dan cihaz ekleyin.", "etkin mali cihaz profili yok");

    private static FiscalError ProfileNotFoundError() =>
        new(FiscalErrorKind.NotConfigured, "FISCAL_PROFILE_NOT_FOUND",
            "Seçilen mali cihaz profili bulunamadı ya da pasif. Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.", "profil yok/pasif");

    /// <summary>
    /// Hatanın kendi sınıfı öncelikli; sınıflanmamışsa cihaz saklanan kodu sınıflar.
    /// </summary>
    private static FiscalCondition ConditionOf(IFiscalDevice? device, FiscalError? error)
    {
        if (error is null) return FiscalCondition.Unknown;
        if (error.Condition != FiscalCondition.Unclassified) return error.Condition;
        return device is null || string.IsNullOrWhiteSpace(error.Code) ? FiscalCondition.Unknown : device.ClassifyStoredCode(error.Code);
    }

    // === Deneme kaydı ===

    private Task UpdateFiscalTxAsync(IDbConnection conn, string requestId, string status, FiscalError? error,
        FiscalReceipt? receipt, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE fiscal_transactions
               SET status=@Status, device_response_code=COALESCE(@Code, device_response_code),
                   error_message_masked=COALESCE(@Detail, error_message_masked), is_retryable=@Retryable,
                   fiscal_receipt_no=COALESCE(@ReceiptNo, fiscal_receipt_no), fiscal_reference=COALESCE(@Reference, fiscal_reference),
                   finished_at=CASE WHEN @Status='FiscalRecoveryRequired' THEN finished_at ELSE @Now END
             WHERE id=@Id
            """,
            new
            {
                Id = requestId, Status = status, Code = error?.Code, Detail = error?.TechnicalDetailMasked,
                Retryable = error?.IsRetryable == true ? 1 : 0, ReceiptNo = receipt?.FiscalReceiptNo,
                Reference = receipt?.FiscalReference, Now = _clock.GetUtcNow(),
            }, cancellationToken: ct));

    /// <summary>
    /// Cihaz satışı reddetti/başarısız: deneme ve satış FiscalFailed olur. <paramref name="cancelOutcome"/>
    /// belgenin cihazda hiç açılmadığı (iptal sayılan) sonucu bildirir.
    /// </summary>
    private async Task<FiscalOutcome> FailAsync(IDbConnection conn, string requestId, string saleId, FiscalError error,
        CancellationToken ct, IFiscalDevice device, bool cancelOutcome = false)
    {
        await UpdateFiscalTxAsync(conn, requestId, "FiscalFailed", error, null, ct);
        await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct, error);
        var condition = ConditionOf(device, error);
        var unreachable = error.Kind is FiscalErrorKind.TransportFailed or FiscalErrorKind.DeviceUnavailable
            or FiscalErrorKind.NotConnected or FiscalErrorKind.DeviceNotConnected or FiscalErrorKind.Timeout;
        var notReady = condition is FiscalCondition.NoPaper or FiscalCondition.OutOfPaper or FiscalCondition.PaperOut
            or FiscalCondition.BatteryLow or FiscalCondition.ExternalOutOfPaper or FiscalCondition.ExternalCoverOpen
            or FiscalCondition.DeviceNotReady;
        var certainty = error.Kind == FiscalErrorKind.DeviceBusy ? "DefinitelyNotSent"
            : notReady ? "DeviceNotReady"
            : error.RequiresRecovery || error.Unmapped ? null : "DefiniteRejection";
        _log.LogWarning("Mali satış başarısız. saleId={SaleId} kod={Code} tür={Kind} detay={Detail}",
            saleId, error.Code, error.Kind, error.TechnicalDetailMasked);
        return new FiscalOutcome("FiscalFailed", null, error.UserMessage, unreachable, notReady, error.Code, certainty,
            cancelOutcome, condition);
    }

    private async Task SucceedAsync(IDbConnection conn, string requestId, string saleId, FiscalReceipt receipt, CancellationToken ct)
    {
        using var tx = conn.BeginTransaction();
        try
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_transactions SET status='FiscalCompleted', fiscal_receipt_no=@ReceiptNo, fiscal_reference=@Reference,\r\n" +
                "       device_response_code='OK', finished_at=@Now WHERE id=@Id",
                new { Id = requestId, ReceiptNo = receipt.FiscalReceiptNo, Reference = receipt.FiscalReference, Now = _clock.GetUtcNow() },
                tx, cancellationToken: ct));
            await SetSaleFiscalStatusAsync(conn, tx, saleId, "FiscalCompleted", ct);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Fişteki kart referansları, cihazda çekilen kart ödemelerine sırayla yazılır (iadede kullanılır).
    /// </summary>
    private static async Task PersistCardRefsAsync(IDbConnection conn, List<PaymentRow> payments,
        IReadOnlyList<CardPaymentRef>? cardRefs, CancellationToken ct)
    {
        if (cardRefs is not { Count: > 0 }) return;
        var cards = payments.Where(p => IsOnDeviceCard(p.method, p.externally_collected, p.okc_disi)).ToList();
        for (var i = 0; i < cards.Count && i < cardRefs.Count; i++)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sale_payments SET acquirer_id=@Acquirer, bank_reference_no=@Ref WHERE id=@Id",
                new { Acquirer = cardRefs[i].AcquirerId, Ref = cardRefs[i].BankReferenceNo, Id = cards[i].id }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Fiş cihazda kesildikten sonra sonucu kaydeder; hata yutulur ve false döner (fiş zaten kesildi,
    /// çağıran başarı bildirir). İptal belirteci kullanılmaz.
    /// </summary>
    private async Task<bool> TryPostReceiptAsync(string saleId, string what, Func<CancellationToken, Task> action)
    {
        try
        {
            await action(CancellationToken.None);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Mali fiş sonrası kayıt yazılamadı: {What}. saleId={SaleId}", what, saleId);
            return false;
        }
    }

    /// <summary>
    /// Harici kartı mali fişe nakit yazan cihazda (Hugin) harici tahsil edilen kart bacakları fişte nakit
    /// görünür; bu iz kayda geçirilir.
    /// </summary>
    private async Task MarkExternalCardRecordedAsCashAfterReceiptAsync(IDbConnection conn, string saleId, IFiscalDevice device)
    {
        if (!device.Capabilities.HasFlag(FiscalDeviceCapabilities.ExternalCardAsCash)) return;
        try
        {
            var external = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sale_payments WHERE sale_id=@Id AND method='CARD' AND externally_collected=1",
                new { Id = saleId }));
            if (external > 0)
                _log.LogInformation("Harici kart bacakları mali fişte NAKİT olarak yazıldı. saleId={SaleId} bacak={Count} driver={Driver}",
                    saleId, external, device.DriverKey);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Harici kart/nakit izi okunamadı (mali sonuç etkilenmedi). saleId={SaleId}", saleId);
        }
    }

    /// <summary>
    /// Eski (tek adımlı) sahiplenme: satış kendi işleminde sahiplenilir.
    /// </summary>
    private async Task<bool> TryAcquireFiscalOwnershipAsync(IDbConnection conn, string saleId, CancellationToken ct)
    {
        using var tx = conn.BeginTransaction();
        try
        {
            var claimed = await TryClaimOwnershipAsync(conn, tx, saleId, ct);
            tx.Commit();
            return claimed;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // === Cihaz işlemleri ===

    /// <summary>
    /// Cihazdaki açık belgeyi iptal eder. <paramref name="callerRecordsCancel"/> false ise iptal edilen
    /// belgenin yerel satış kaydı burada kapatılır; true ise çağıran kapatır.
    /// </summary>
    private async Task<FiscalResult<FiscalCancelInfo>> CancelActiveDocumentCoreAsync(string tenantId, string branchId,
        string terminalId, string? deviceProfileId, bool callerRecordsCancel, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var resolution = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, deviceProfileId, ct);
        if (resolution.Device is null)
            return FiscalResult<FiscalCancelInfo>.Fail(resolution.Kind switch
            {
                DeviceResolveKind.RequestedProfileNotFound => ProfileNotFoundError(),
                DeviceResolveKind.NoFiscalDevice => NoFiscalDeviceError(),
                _ => NoDeviceForTerminalError(),
            });
        var device = resolution.Device;
        var lease = await _deviceActivity.TryAcquireExclusiveAsync(resolution.ProfileId!, TimeSpan.Zero, ct);
        if (lease is null) return FiscalResult<FiscalCancelInfo>.Fail(DeviceBusyError());
        using var held = lease.Hold();

        var active = callerRecordsCancel ? null
            : await device.GetActiveDocumentAsync(ct) is { IsSuccess: true, Value: { } doc } ? doc : null;
        var cancel = await device.CancelActiveDocumentAsync(ct);
        if (!cancel.IsSuccess) return FiscalResult<FiscalCancelInfo>.Fail(cancel.Error!);
        var info = cancel.Value ?? new FiscalCancelInfo(null, null);
        if (active is not null && await FindOpenDocumentOwnerAsync(conn, active, ct) is { } owner)
            await MarkDeviceDocumentCancelledAsync(conn, owner, info.CancelDocumentNo!, ct);
        _log.LogInformation("Cihazdaki açık belge iptal edildi. terminal={TerminalId} iptalBelgeNo={CancelNo}", terminalId, info.CancelDocumentNo);
        return FiscalResult<FiscalCancelInfo>.Ok(info);
    }

    /// <summary>
    /// Nakit tahsil edilmiş, basımı başlamamış açık belge: cihazda iptal edilir, yerel satışı geri alınır;
    /// tahsil edilen nakdin iadesi kasiyere bildirilir. Cihaz ödemenin işlendiğini söylerse belge yerel
    /// satışıyla tamamlanır.
    /// </summary>
    private async Task<DeviceOptimizeResult> CancelPendingCashSaleAsync(IDbConnection conn, IFiscalDevice device,
        ActiveFiscalDocument active, StuckOwnerRow? owner, CancellationToken ct)
    {
        var cancel = await device.CancelActiveDocumentAsync(ct);
        if (cancel.IsSuccess)
        {
            var cancelNo = cancel.Value?.CancelDocumentNo;
            if (owner is not null) await MarkDeviceDocumentCancelledAsync(conn, owner, cancelNo!, ct);
            _log.LogInformation("Nakitli açık belge cihazda iptal edildi. saleId={SaleId} doc={Doc} iptalBelgeNo={CancelNo}",
                owner?.SaleId, active.DocumentId, cancelNo);
            return DeviceOptimizeResult.Cancelled(owner?.SaleId!,
                "Cihazdaki nakit tahsilatlı açık belge iptal edildi; alınan nakdi müşteriye iade edin. Yazarkasa serbest.", cancelNo);
        }
        if (ConditionOf(device, cancel.Error) == FiscalCondition.AlreadyPayment && owner is not null)
            return await FinalizeStuckDocumentAsync(conn, owner, active.DocumentId, ct);
        return DeviceOptimizeResult.Failed(cancel.Error!.UserMessage ?? "Cihazdaki nakitli belge iptal edilemedi.", cancel.Error.Code);
    }

    /// <summary>Kasadaki cihazda nakit tahsil edilmiş askıda belge varsa çözer.</summary>
    public async Task<DeviceOptimizeResult> ResolvePendingCashRefundAsync(string tenantId, string branchId, string terminalId,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var resolved = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, null, ct);
        if (resolved.Device is null) return DeviceOptimizeResult.None("Bu kasaya tanımlı mali cihaz yok.");
        var lease = await _deviceActivity.TryAcquireExclusiveAsync(resolved.ProfileId!, TimeSpan.Zero, ct);
        if (lease is null) return DeviceOptimizeResult.Failed(FiscalDeviceActivityGate.BusyMessage, FiscalDeviceActivityGate.BusyCode);
        using var held = lease.Hold();
        var read = await resolved.Device.GetActiveDocumentAsync(ct);
        if (!read.IsSuccess) return DeviceOptimizeResult.Failed(read.Error!.UserMessage ?? "Cihaz durumu okunamadı.", read.Error.Code);
        var active = read.Value;
        if (active is null || !active.HasCollectedCash || active.PrintStarted || active.CollectedEft.Count > 0 || active.DeviceProcessing)
            return DeviceOptimizeResult.None("Cihazda bekleyen nakit iadesi yok.");
        return await CancelPendingCashSaleAsync(conn, resolved.Device, active, await FindOpenDocumentOwnerAsync(conn, active, ct), ct);
    }

    // === Kasa/cihaz sorguları ===

    /// <summary>Kasanın satışta kullanacağı profil; profil sistemi dışı cihazda ya da cihaz yoksa <c>null</c>.</summary>
    public async Task<string?> ResolveSaleProfileIdAsync(string tenantId, string branchId, string terminalId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return (await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, null, ct)).ProfileId;
    }

    public async Task<FiscalDeviceDescription> DescribeDeviceAsync(string tenantId, string branchId, string terminalId,
        string? physicalTerminalId = null, CancellationToken ct = default)
    {
        using var conn = _factory.Create();
        conn.Open();
        var enabled = await IsIntegrationEnabledAsync(conn, tenantId, ct);
        var resolution = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, null, ct, physicalTerminalId);
        var device = resolution.Device;
        var invoice = device is not null && device.Capabilities.HasFlag(FiscalDeviceCapabilities.CustomerInvoice);
        var mode = !enabled ? "disabled" : device is null ? "none" : "device";
        return new FiscalDeviceDescription(device?.DriverKey ?? "none", resolution.ProfileId!, enabled, enabled && invoice,
            invoice ? null : device is null ? "Bu kasaya mali cihaz tanımlı değil." : CustomerInvoiceUnsupportedMessage, mode);
    }

    /// <summary>
    /// Kasanın mali modu: "disabled" (entegrasyon kapalı), "none" (cihaz yok) ya da "device";
    /// kasa bulunamazsa <c>null</c>.
    /// </summary>
    public async Task<string?> GetTerminalFiscalModeAsync(string tenantId, string terminalId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@TenantId", new { Id = terminalId, TenantId = tenantId },
            cancellationToken: ct));
        if (branchId is null) return null;
        if (!await IsIntegrationEnabledAsync(conn, tenantId, ct)) return "disabled";
        var resolution = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, null, ct);
        return resolution.Device is null ? "none" : "device";
    }

    /// <summary>
    /// <see cref="GetTerminalFiscalModeAsync"/> sonucunu <see cref="FiscalModeCacheTtl"/> boyunca tutar;
    /// <see cref="InvalidateFiscalModeCache"/> nesli değiştirince kayıt okunmaz.
    /// </summary>
    public async Task<string?> GetTerminalFiscalModeCachedAsync(string tenantId, string terminalId, CancellationToken ct)
    {
        var key = (tenantId, terminalId);
        var generation = Interlocked.Read(ref _fiscalModeGeneration);
        var now = _clock.GetUtcNow().UtcTicks;
        if (_fiscalModeCache.TryGetValue(key, out var hit) && hit.Item2 == generation && now - hit.Item3 < FiscalModeCacheTtl.Ticks)
            return hit.Item1.Length == 0 ? null : hit.Item1;
        var mode = await GetTerminalFiscalModeAsync(tenantId, terminalId, ct);
        _fiscalModeCache[key] = (mode ?? string.Empty, generation, now);
        return mode;
    }

    /// <summary>
    /// Satış öncesi cihaz kontrolü: cihaz yoksa ya da entegrasyon kapalıysa hazır; kasaya düşen cihaz
    /// yoksa, cihaz meşgul/okunamıyor, önceki satışın belgesi askıda ya da sepetteki KDV oranı cihazda
    /// tanımsızsa engellenir. Basımı başlamamış, tahsilatsız sahipsiz belge iptal edilir.
    /// </summary>
    public async Task<FiscalPreflightResult> PreflightAsync(string tenantId, string branchId, string terminalId,
        IReadOnlyList<int> vatRatesBp, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        if (!await IsIntegrationEnabledAsync(conn, tenantId, ct)) return FiscalPreflightResult.Ready();
        var resolution = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, null, ct);
        if (resolution.Kind == DeviceResolveKind.NoFiscalDevice) return FiscalPreflightResult.Ready();
        if (resolution.Device is null)
            return FiscalPreflightResult.Blocked("no_device", NoDeviceForTerminalError().UserMessage);
        var device = resolution.Device;

        var lease = await _deviceActivity.TryAcquireExclusiveAsync(resolution.ProfileId!, TimeSpan.Zero, ct);
        if (lease is null) return FiscalPreflightResult.Blocked("device_busy", FiscalDeviceActivityGate.BusyMessage);
        using var held = lease.Hold();

        var read = await device.GetActiveDocumentAsync(ct);
        if (read.IsSuccess && read.Value is { } active)
        {
            if (active.DeviceProcessing)
                return FiscalPreflightResult.Blocked("device_processing",
                    "Yazarkasa önceki satışı hâlâ işliyor. Bitmesini bekleyip tekrar deneyin.");
            var pendingDoc = await FindPendingDocumentSaleAsync(conn, active, ct);
            if (active.PrintStarted || active.CollectedEft.Count > 0 || active.HasCollectedCash || pendingDoc is not null)
                return FiscalPreflightResult.Blocked("pending_document",
                    "Yazarkasada tamamlanmamış bir belge var. \"Yazarkasayı Optimize Et\" ile çözün.", pendingDoc: pendingDoc);
            var cancel = await device.CancelActiveDocumentAsync(ct);
            if (!cancel.IsSuccess)
                return FiscalPreflightResult.Blocked("pending_document", cancel.Error!.UserMessage ?? "Cihazdaki açık belge iptal edilemedi.");
            _log.LogInformation("Ön kontrol: sahipsiz basılmamış açık belge iptal edildi. doc={Doc}", active.DocumentId);
            return FiscalPreflightResult.Cancelled(cancel.Value?.CancelDocumentNo ?? "-",
                "Yazarkasada kalan basılmamış açık belge iptal edildi; yazarkasa serbest.");
        }

        if (vatRatesBp.Count > 0)
        {
            var rates = await device.GetSupportedVatRatesAsync(ct);
            if (rates.IsSuccess && rates.Value is { Count: > 0 } defined)
            {
                var undefined = vatRatesBp.Distinct().Where(r => !defined.Contains(r)).OrderBy(r => r).ToList();
                if (undefined.Count > 0)
                    return FiscalPreflightResult.Blocked("vat_rate_not_defined",
                        $"Sepetteki {string.Join(", ", undefined.Select(bp => $"%{bp / 100.0:0.##}"))} KDV oranı yazarkasada tanımlı değil.",
                        undefined);
            }
        }
        return FiscalPreflightResult.Ready();
    }
}
