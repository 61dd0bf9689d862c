/*
 * Describes one payment correction for a sale as nullable fields. The corrected payment legs
 * travel in two separate lists, one for sale legs and one for restaurant check legs, and the two
 * leg types differ in shape.
 */
using System.Collections.Generic;

namespace Drabeno.Sync.Contracts.Payloads;
/// <summary>
/// CorrectionSeq is a nullable long and OccurredAtUtc is a string, so this class enforces neither
/// ordering nor timestamp format.
/// </summary>
public sealed class SalePaymentsCorrectedV1 { public string? SaleId { get; set; } public string? CorrectionId { get; set; } public long? CorrectionSeq { get; set; } public string? Reason { get; set; } public string? OccurredAtUtc { get; set; } public List<SalePaymentCorrectedLegV1>? Payments { get; set; } public string? RestaurantCheckId { get; set; } public List<RestaurantCheckPaymentCorrectedLegV1>? RestaurantCheckPayments { get; set; } }
public sealed class SalePaymentCorrectedLegV1 { public string? Id { get; set; } public string? Method { get; set; } public long? AmountMinor { get; set; } public long? ChangeGivenMinor { get; set; } public bool? ExternallyCollected { get; set; } public string? PaymentMethodKod { get; set; } public string? FiscalTenderOverride { get; set; } public string? Reference { get; set; } public string? CustomerId { get; set; } public string? OdenmezKisiId { get; set; } public string? OdenmezKisiAdi { get; set; } public bool? OkcDisi { get; set; } }
/// <summary>
/// Uses TenderedMinor and ChangeMinor where the sale leg uses AmountMinor and ChangeGivenMinor, so
/// the two leg lists cannot be mapped onto each other by field name alone.
/// </summary>
public sealed class RestaurantCheckPaymentCorrectedLegV1 { public string? Id { get; set; } public string? Method { get; set; } public long? TenderedMinor { get; set; } public long? ChangeMinor { get; set; } public bool? ExternallyCollected { get; set; } }
