/*
 * Declares the request bodies and stored-row shapes for local catalog, fiscal, delivery and card
 * settings; nullable request fields let a caller leave a setting out.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.Sync.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Technical
{
    public sealed record CentralCatalogSettingsRequest(bool? EnabledOverride);

    public sealed record CentralCatalogDeviceTokenRequest(string DeviceToken);

    /// <summary>
    /// Public setters and an implicit parameterless constructor give Dapper the shape it needs to
    /// map columns by name.
    /// </summary>
    internal sealed class CentralCatalogSettingsRow
    {
        public bool? EnabledOverride { get; set; }
        public string? DeviceTokenOverride { get; set; }
    }

    /// <summary>
    /// Only EnabledOverride has no default, so the other flags can be omitted and stay null.
    /// </summary>
    public sealed record FiscalIntegrationSettingsRequest(
        bool? EnabledOverride,
        bool? CreditFiscalOnCollection = null,
        bool? DeferSaleUntilFiscal = null,
        bool? SingleCardPreAdd = null,
        bool? SingleOwnerAttempt = null,
        bool? OkcDisiOdemeEnabled = null);

    /// <summary>
    /// CardMode is unchecked free text here.
    /// </summary>
    public sealed record DeliverySettlementSettingsRequest(
        bool? SettleAtOrder = null,
        string? CardMode = null,
        bool? AllowUndecidedPayment = null);

    /// <summary>
    /// A plain bool, so an omitted value binds as false, not null.
    /// </summary>
    public sealed record HuginExternalCardSettingsRequest(bool ExternalCardAsCash);

    /// <summary>
    /// Mirrors the fiscal request's six flags one to one.
    /// </summary>
    internal sealed class FiscalIntegrationSettingsRow
    {
        public bool? EnabledOverride { get; set; }
        public bool? CreditFiscalOnCollection { get; set; }
        public bool? DeferSaleUntilFiscal { get; set; }
        public bool? SingleCardPreAdd { get; set; }
        public bool? SingleOwnerAttempt { get; set; }
        public bool? OkcDisiOdemeEnabled { get; set; }
    }
}
