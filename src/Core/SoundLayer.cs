namespace TreeSong.Core;

/// <summary>
/// The events of one strategy; without a Voice each event sounds with its tone's voice.
/// </summary>
public sealed record SoundLayer(
    string Name,
    IReadOnlyList<MusicalEvent> Events,
    SoundVoice? Voice = null);
