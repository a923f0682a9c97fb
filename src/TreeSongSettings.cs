namespace TreeSong;

/// <summary>
/// User settings kept between sessions.
/// </summary>
internal sealed record TreeSongSettings(WindowPlacement? Window, bool? AutoPreviewChanges, string? LastProjectPath);
