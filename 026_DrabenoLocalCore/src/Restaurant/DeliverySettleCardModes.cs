/*
 * Holds the three allowed delivery settle mode strings and a check that a given value is one of
 * them.
 */
namespace Drabeno.LocalCore.Restaurant;

using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.Sync.Contracts.Payloads;

// Delivery settle payment-method modes.
public static class DeliverySettleCardModes
{
    public const string Auto = "AUTO";
    public const string External = "EXTERNAL";
    public const string KeepOpen = "KEEP_OPEN";
    public static readonly string[] All = [Auto, External, KeepOpen];
    /// <summary>
    /// The match is exact and case-sensitive: null or "auto" is invalid, and only "AUTO",
    /// "EXTERNAL" and "KEEP_OPEN" pass.
    /// </summary>
    public static bool IsValid(string? value) => value is not null && Array.IndexOf(All, value) >= 0;
}
