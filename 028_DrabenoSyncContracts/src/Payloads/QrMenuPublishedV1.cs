/*
 * Describes one published QR menu snapshot for a branch as plain serializable classes. The root
 * QrMenuPublishedV1 holds table configs, menus, security settings and translations, and each menu
 * nests categories, products, modifier groups, suggestions and branding. The classes have no
 * behavior or validation. Every property is nullable, so any field left out of a payload reads
 * back as null and consumers must handle that case.
 */
using System.Collections.Generic;

namespace Drabeno.Sync.Contracts.Payloads;
/// <summary>
/// Translations has two levels of string keys, and each leaf gives a name and a description;
/// nothing here restricts what either key holds. PublishedAt and ContentDigest are plain strings
/// with no format check.
/// </summary>
public sealed class QrMenuPublishedV1 { public string? BranchId { get; set; } public string? BranchName { get; set; } public string? PublishedAt { get; set; } public string? ContentDigest { get; set; } public List<QrMenuConfigV1>? Configs { get; set; } public List<QrMenuMenuV1>? Menus { get; set; } public QrMenuSecurityV1? Security { get; set; } public Dictionary<string, Dictionary<string, QrMenuTextV1>>? Translations { get; set; } }
public sealed class QrMenuTextV1 { public string? Name { get; set; } public string? Description { get; set; } }
/// <summary>
/// Even the bools and SessionHours are nullable, so a missing value stays distinct from false or
/// zero and the reader must supply defaults. The order window bounds and TimeZone are plain
/// strings, not checked here.
/// </summary>
public sealed class QrMenuSecurityV1 { public bool? RequireOpenTable { get; set; } public int? SessionHours { get; set; } public string? OrderWindowFrom { get; set; } public string? OrderWindowUntil { get; set; } public string? TimeZone { get; set; } public bool? BillRequestEnabled { get; set; } }
/// <summary>
/// Carries single-table fields (TableId, TableName) next to a Tables list, Scope and HallId;
/// nothing here decides which of them applies or keeps them consistent.
/// </summary>
public sealed class QrMenuConfigV1 { public string? ConfigId { get; set; } public string? Code { get; set; } public string? Label { get; set; } public string? TableId { get; set; } public string? TableName { get; set; } public string? HallName { get; set; } public string? MenuKey { get; set; } public string? MenuName { get; set; } public bool? DineIn { get; set; } public bool? IsEnabled { get; set; } public bool? OrderingEnabled { get; set; } public bool? ServiceCallsEnabled { get; set; } public bool? AutoAccept { get; set; } public string? Scope { get; set; } public string? HallId { get; set; } public List<QrMenuTableV1>? Tables { get; set; } }
public sealed class QrMenuTableV1 { public string? Id { get; set; } public string? Name { get; set; } public string? HallName { get; set; } }
public sealed class QrMenuMenuV1 { public string? MenuKey { get; set; } public string? MenuName { get; set; } public List<QrMenuCategoryV1>? Categories { get; set; } public List<QrMenuProductV1>? Products { get; set; } public List<QrMenuModifierGroupV1>? ModifierGroups { get; set; } public List<QrMenuSuggestionV1>? Suggestions { get; set; } public QrMenuBrandingV1? Branding { get; set; } }
public sealed class QrMenuBrandingV1 { public string? Accent { get; set; } }
/// <summary>
/// ProductIds and Ref are plain strings, so nothing here checks that they point at products that
/// exist.
/// </summary>
public sealed class QrMenuSuggestionV1 { public string? Id { get; set; } public string? Title { get; set; } public string? Trigger { get; set; } public string? Ref { get; set; } public List<string>? ProductIds { get; set; } }
/// <summary>
/// MinSelect and MaxSelect are independent nullable ints, so nothing ensures MinSelect does not
/// exceed MaxSelect or the number of options.
/// </summary>
public sealed class QrMenuModifierGroupV1 { public string? Id { get; set; } public string? Name { get; set; } public string? SelectionType { get; set; } public int? MinSelect { get; set; } public int? MaxSelect { get; set; } public List<QrMenuModifierOptionV1>? Options { get; set; } }
public sealed class QrMenuModifierOptionV1 { public string? Id { get; set; } public string? Name { get; set; } public long? PriceDelta { get; set; } public bool? IsDefault { get; set; } }
public sealed class QrMenuCategoryV1 { public string? Id { get; set; } public string? Name { get; set; } }
/// <summary>
/// Prices are nullable longs. Modifier groups are referenced only by string id in ModifierGroupIds,
/// and nothing here checks that each id matches a group in the menu.
/// </summary>
public sealed class QrMenuProductV1 { public string? Id { get; set; } public string? Name { get; set; } public string? CategoryId { get; set; } public string? Unit { get; set; } public long? PriceMinor { get; set; } public long? ListPriceMinor { get; set; } public string? Description { get; set; } public List<string>? ModifierGroupIds { get; set; } public bool? SoldOut { get; set; } public List<string>? Allergens { get; set; } public List<string>? DietTags { get; set; } public int? Calories { get; set; } public int? PrepMinutes { get; set; } public bool? Featured { get; set; } }
