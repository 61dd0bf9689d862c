/*
 * Defines fixed string vocabularies for ProCari pricing models, discount types, stacking and reset
 * policies, spend periods and sales channels, each with its values in an All list, plus the
 * records for settings, tiers and scopes. Channel sets are stored as comma-separated text: Join
 * builds a canonical string from a collection, and Split turns such a string back into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drabeno.LocalCore.ProCari
{
    // String-based enums (no ints, no conversion).
    public static class ProCariModels
    {
        public const string Fixed = "FIXED";
        public const string Progressive = "PROGRESSIVE";
        public const string OrderCountTiered = "ORDER_COUNT_TIERED";
        public const string SpendTiered = "SPEND_TIERED";
        public const string OrderAmountTiered = "ORDER_AMOUNT_TIERED";
        public static readonly IReadOnlyList<string> All = [Fixed, Progressive, OrderCountTiered, SpendTiered, OrderAmountTiered];
        /// <summary>
        /// The pattern match compares with exact, case-sensitive string equality, so only the three
        /// tiered constants return true; "FIXED", lowercase "spend_tiered" and null all return
        /// false.
        /// </summary>
        public static bool IsTiered(string model) => model is OrderCountTiered or SpendTiered or OrderAmountTiered;
    }
    public static class ProCariDiscountTypes
    {
        public const string Percent = "PERCENT";
        public const string Amount = "AMOUNT";
        /// <summary>
        /// Nothing here converts or checks values; callers that need validation can test membership
        /// in this list.
        /// </summary>
        public static readonly IReadOnlyList<string> All = [Percent, Amount];
    }
    public static class ProCariStackingPolicies
    {
        public const string BestDiscount = "BEST_DISCOUNT";
        public const string Stack = "STACK";
        public const string ProOnly = "PRO_ONLY";
        public const string OtherOnly = "OTHER_ONLY";
        public static readonly IReadOnlyList<string> All = [BestDiscount, Stack, ProOnly, OtherOnly];
    }
    public static class ProCariResetPolicies
    {
        public const string Never = "NEVER";
        public const string Monthly = "MONTHLY";
        public const string Yearly = "YEARLY";
        public const string InactivityDays = "INACTIVITY_DAYS";
        public const string FixedDate = "FIXED_DATE";
        public static readonly IReadOnlyList<string> All = [Never, Monthly, Yearly, InactivityDays, FixedDate];
    }
    public static class ProCariSpendPeriods
    {
        public const string Lifetime = "LIFETIME";
        public const string CalendarMonth = "CALENDAR_MONTH";
        public const string Rolling30Days = "ROLLING_30_DAYS";
        public const string CalendarYear = "CALENDAR_YEAR";
        public const string Custom = "CUSTOM";
        public static readonly IReadOnlyList<string> All = [Lifetime, CalendarMonth, Rolling30Days, CalendarYear, Custom];
    }
    // The sales channel vocabulary.
    public static class ProCariChannels
    {
        public const string Pos = "POS";                                   // Satış Ekranı Normal Sipariş
        public const string RestaurantTable = "RESTAURANT_TABLE";          // Satış Ekranı Masa Takip
        public const string Takeaway = "TAKEAWAY";                         // Paket Servis
        public const string Delivery = "DELIVERY";                         // Adrese Teslimat
        public const string Kiosk = "KIOSK";                               // Kiosk
        public const string Qr = "QR";                                     // QR Order
        public const string FieldSales = "FIELD_SALES";                    // Plasiyer / mobile field sales
        public const string OnlineYemeksepeti = "ONLINE_YEMEKSEPETI";      // Online - Yemeksepeti
        public const string OnlineTrendyol = "ONLINE_TRENDYOL";            // Online - Trendyol
        public const string OnlineGetir = "ONLINE_GETIR";                  // Online - Getir
        public const string OnlineMigros = "ONLINE_MIGROS";                // Online - Migros
        public const string OnlineOther = "ONLINE_OTHER";                  // Online - Other

        /// <summary>
        /// All twelve channel constants appear here in declaration order; Split does not filter its
        /// output against this list, so unknown channel names pass through.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
        [
            Pos, RestaurantTable, Takeaway, Delivery, Kiosk, Qr, FieldSales,
            OnlineYemeksepeti, OnlineTrendyol, OnlineGetir, OnlineMigros, OnlineOther
        ];

        // Default channel set.
        public static readonly IReadOnlyList<string> Defaults = [Pos, RestaurantTable, Takeaway, Delivery];

        /// <summary>
        /// Duplicates are removed and the rest sorted by ordinal comparison, so the same set always
        /// yields the same string whatever the input order; for example [TAKEAWAY, POS, POS]
        /// becomes "POS,TAKEAWAY". Matching is case-sensitive, so "pos" and "POS" both survive, and
        /// an empty input yields an empty string.
        /// </summary>
        public static string Join(IEnumerable<string> channels)
            => string.Join(',', channels.Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal));

        /// <summary>
        /// Null, empty or whitespace-only input yields an empty array; otherwise entries are
        /// trimmed and blanks dropped, so " POS, ,TAKEAWAY" gives [POS, TAKEAWAY]. Duplicates are
        /// kept, unlike Join.
        /// </summary>
        public static IReadOnlyList<string> Split(string? csv)
            => string.IsNullOrWhiteSpace(csv)
                ? Array.Empty<string>()
                : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    // ---- DTOs ------------------------------------------------------------
    public sealed record ProCariSettingsRequest(bool Enabled);
    /// <summary>
    /// The record performs no checks: DiscountType is free text and both numeric fields accept any
    /// long, including zero and negatives.
    /// </summary>
    public sealed record ProCariTierDto(long ThresholdFrom, string DiscountType, long DiscountValue);
    /// <summary>
    /// All three members are plain strings with no validation.
    /// </summary>
    public sealed record ProCariScopeDto(string ScopeType, string ScopeId, string Mode);
}
