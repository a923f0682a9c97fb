namespace TreeSong.Core;

/// <summary>
/// What a mapper reads: the photo, its wood region, the pith and the analysis along the primary ray.
/// </summary>
public sealed record SonificationSource(
    ImageFrame Image,
    WoodRegion WoodRegion,
    PixelPoint Pith,
    RingAnalysis PrimaryAnalysis);
