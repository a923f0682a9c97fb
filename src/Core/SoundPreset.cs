namespace TreeSong.Core;

/// <summary>
/// A named sound preset for a specific strategy. <see cref="IsBuiltIn"/> marks the shipped presets.
/// </summary>
public sealed record SoundPreset(string StrategyName, string Name, SoundVoice Voice, bool IsBuiltIn);
