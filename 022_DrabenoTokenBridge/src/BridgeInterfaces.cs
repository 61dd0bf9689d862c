using System;
using System.Collections.Generic;

namespace Drabeno.TokenBridge
{
    /// <summary>Sepet günlüğü: her durum geçişi tam anlık görüntü olarak eklenir.</summary>
    public interface IBasketJournal
    {
        IReadOnlyList<BasketRecord> Load();
        void Append(BasketRecord record);
    }

    public interface IBridgeClock
    {
        DateTime UtcNow { get; }
    }

    public interface IBridgeLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception? ex = null);
    }

    /// <summary>/mock/* uçlarının denetlediği sahte cihaz.</summary>
    public interface IMockControl
    {
        void SetConnected(bool connected);
        void SetDeviceIndex(int index);
        void Enqueue(IReadOnlyList<MockBehavior> behaviors);
    }

    /// <summary>Token cihazına erişen sağlayıcı (gerçek SDK ya da mock).</summary>
    public interface ITokenProvider : IDisposable
    {
        string Mode { get; }
        bool SdkPresent { get; }
        string SdkVersion { get; }
        string? Problem { get; }

        void Start(ITokenProviderEvents events);
        int GetActiveDeviceIndex();
        string? GetFiscalInfo();
        int SendBasket(string basketJson);
        void Reconnect();
    }

    /// <summary>Sağlayıcının motora bildirdiği cihaz olayları.</summary>
    public interface ITokenProviderEvents
    {
        void OnDeviceState(bool isConnected, string fiscalId);
        void OnSerialIn(int type, string value);
    }
}
