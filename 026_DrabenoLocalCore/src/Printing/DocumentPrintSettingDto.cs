/*
 * Carries document print settings: per-code enabled flags sent for update, and per-code rows that
 * add catalog group, label and lock for display.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Printing;

/// <summary>"Belge Yazdırma" ayarlarının okuma/yazma modelleri.</summary>
public sealed record DocumentPrintSettingItem(string Code, bool Enabled);

public sealed record UpdateDocumentPrintSettingsRequest(IReadOnlyList<DocumentPrintSettingItem> Items);

public sealed record DocumentPrintSettingDto(string Code, string Group, string Label, bool Enabled, bool Locked);
