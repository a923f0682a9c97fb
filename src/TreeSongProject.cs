using System;
using System.Collections.Generic;
using TreeSong.Core;

namespace TreeSong;

/// <summary>
/// Versioned editable project: WoodRegion, pith, mix and named sound presets.
/// </summary>
internal sealed record TreeSongProject(
    int Version,
    string ImageFileName,
    WoodRegion WoodRegion,
    PixelPoint Pith,
    double AngleDegrees,
    IReadOnlyList<RingBoundary> RingBoundaries,
    SonificationMixSettings Mix,
    IReadOnlyList<ProjectSoundPreset> SoundPresets,
    PixelPoint? AnalysisEndpoint = null);

/// <summary>
/// One named SoundVoice per strategy; this record itself does not enforce unique StrategyName and
/// Name pairs.
/// </summary>
internal sealed record ProjectSoundPreset(string StrategyName, string Name, SoundVoice Voice);
