namespace Drabeno.LocalCore.Pos;

/// <summary>Açıklama/not önayarı tek kalemi.</summary>
public sealed record NotePresetResponse(
    string Id,
    string Text,
    string Scope,
    int SortOrder,
    bool IsActive);
