using System;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>Which Token device channel a job should use.</summary>
public enum TokenChannel
{
    /// <summary>The device connected to this till, through its Token akıllı geçiş köprüsü.</summary>
    UsbBridge,

    /// <summary>The cloud channel.</summary>
    Cloud,
}

/// <summary>How the driver shapes basket quantities for the device.</summary>
/// <remarks>
/// The Token protocol carries quantity and unit price as integers. This setting controls
/// what the device receives for an item: its quantity with the unit price, or the line
/// total over a unit quantity.
/// </remarks>
public enum TokenQuantityMode
{
    /// <summary>Each item is sent at unit quantity with its line total as price; other quantities go into the item name.</summary>
    LineTotalAtUnitQuantity,

    /// <summary>Device receives the real unit price and the quantity in thousandths.</summary>
    UnitPriceWithQuantity,

    /// <summary>Real unit price for whole countable quantities where it multiplies exactly to the line total, else a line-total "Adet" item.</summary>
    UnitPriceWhenExact,

    /// <summary>Device receives the unit price per kilogram and the weight in thousandths (grams).</summary>
    WeightKilograms = UnitPriceWithQuantity,
}

/// <summary>How a bridge call failed.</summary>
public enum BridgeFailure
{
    /// <summary>The call succeeded.</summary>
    None,

    /// <summary>The bridge could not be reached at all (kapalı/ulaşılamıyor).</summary>
    NotReached,

    /// <summary>The outcome of the call is unknown.</summary>
    Indeterminate,

    /// <summary>The bridge rejected the key.</summary>
    Unauthorized,

    /// <summary>Same as <see cref="Unauthorized"/>.</summary>
    Auth = Unauthorized,

    /// <summary>The bridge was reached but did not answer in time.</summary>
    Unreachable,

    /// <summary>The bridge has no such record or endpoint (404).</summary>
    NotConfigured,

    /// <summary>A success status came with a body that is not the expected model.</summary>
    BadResponse,

    /// <summary>Anything else the bridge refused.</summary>
    BridgeError,
}

/// <summary>Connection settings for a Token Yazar Kasa reached through its akıllı geçiş bridge.</summary>
public sealed record TokenConnectionOptions(
    string BridgeBaseUrl,
    string BridgeKey,
    string SerialNumber,
    int TimeoutSeconds,
    TimeSpan SaleResultTimeout,
    bool AllowMockBridge,
    TokenQuantityMode QuantityMode)
{
    /// <summary>Default akıllı geçiş köprüsü address.</summary>
    public const string DefaultBridgeBaseUrl = "http://127.0.0.1:8731";

    /// <summary>Default wait for a final sale result.</summary>
    public static readonly TimeSpan DefaultSaleResultTimeout = TimeSpan.FromSeconds(180);
}
