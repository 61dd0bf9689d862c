namespace Drabeno.LocalCore.Pos;

/// <summary>
/// Açıklama/not önayarı tek kalem kaydı. <see cref="Text"/> ve
/// <see cref="Scope"/> zorunlu; <see cref="SortOrder"/> verilmezse 100,
/// <see cref="IsActive"/> verilmezse true kabul edilir.
/// </summary>
public sealed record SaveNotePresetRequest(
    string Text,
    string Scope,
    int? SortOrder,
    bool? IsActive);
