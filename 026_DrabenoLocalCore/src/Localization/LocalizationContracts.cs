/*
 * Defines immutable request records that carry per-locale name and description translations for
 * content entities.
 */
namespace Drabeno.LocalCore.Localization;

public sealed record ContentTranslationInput(
    string EntityType,
    string EntityId,
    string Locale,
    string? Name,
    string? Description);

public sealed record SaveContentTranslationsRequest(
    IReadOnlyList<ContentTranslationInput>? Items);
