/*
 * Carries one restaurant check reopen event as flat nullable fields. It links the reopened check
 * to its original sale, return, fiscal cancel document and new check id, and records the from and
 * to tables and the close and reopen times as strings.
 */
namespace Drabeno.Sync.Contracts.Payloads;
public sealed class RestaurantCheckReopenedV1 { public string? ReopenId { get; set; } public string? CheckId { get; set; } public string? CheckNo { get; set; } public string? CheckType { get; set; } public string? Method { get; set; } public string? OriginalSaleId { get; set; } public long? OriginalTotalMinor { get; set; } public string? ReturnId { get; set; } public string? FiscalCancelDocumentNo { get; set; } public string? NewCheckId { get; set; } public string? ReasonCode { get; set; } public string? Reason { get; set; } public string? FromTableId { get; set; } public string? FromTableName { get; set; } public string? ToTableId { get; set; } public string? ToTableName { get; set; } public string? ActorUserId { get; set; } public string? TerminalId { get; set; } public string? BusinessDate { get; set; } public string? ClosedAt { get; set; } public string? ReopenedAt { get; set; } }
