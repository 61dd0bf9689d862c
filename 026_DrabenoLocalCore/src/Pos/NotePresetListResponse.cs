namespace Drabeno.LocalCore.Pos;

/// <summary><c>GET /drabeno/local/note-presets</c> yanıtı.</summary>
public sealed record NotePresetListResponse(IReadOnlyList<NotePresetResponse> Items);
