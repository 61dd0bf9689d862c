using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Online;

/// <summary>A mapped product on a live row.</summary>
public sealed record MappingWizardMapped(
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("name")] string? Name);

/// <summary>One row of the live mapping board.</summary>
public sealed record MappingWizardItem(
    [property: JsonPropertyName("itemKey")] string ItemKey,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("priceMinor")] long? PriceMinor,
    [property: JsonPropertyName("seenCount")] int SeenCount,
    [property: JsonPropertyName("pendingOrders")] int PendingOrders,
    [property: JsonPropertyName("inMenu")] bool InMenu,
    [property: JsonPropertyName("available")] bool? Available,
    [property: JsonPropertyName("mapped")] MappingWizardMapped? Mapped,
    [property: JsonPropertyName("suggestions")] IReadOnlyList<MappingSuggestion> Suggestions);

/// <summary>Result of the live mapping-board endpoint.</summary>
public sealed record MappingWizardResult(
    [property: JsonPropertyName("providerCode")] string ProviderCode,
    [property: JsonPropertyName("hubConfigured")] bool HubConfigured,
    [property: JsonPropertyName("menuLoaded")] bool MenuLoaded,
    [property: JsonPropertyName("hubError")] string? HubError,
    [property: JsonPropertyName("items")] IReadOnlyList<MappingWizardItem> Items);

// ── Bulk mapping ─────────────────────────────────────────────────────────

/// <summary>One mapping to apply in a bulk action.</summary>
public sealed record MappingApplyItem(
    [property: JsonPropertyName("providerItemId")] string ProviderItemId,
    [property: JsonPropertyName("productId")] string ProductId);
