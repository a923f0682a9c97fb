/*
 * Interfaces for estimating the wood region of an image, finding ring boundaries in a radial
 * sample, mapping sources to sound layers and rendering balanced layers.
 */
namespace TreeSong.Core;

public interface IWoodRegionEstimator
{
    WoodRegion Estimate(ImageFrame image);
}

public interface IRingBoundaryDetector
{
    RingAnalysis Detect(RadialSample sample);
}

public interface ISonificationMapper
{
    string Name { get; }

    SoundLayer CreateLayer(
        SonificationSource source,
        SonificationSettings settings);
}

public interface IAudioRenderer
{
    AudioBuffer Render(
        IEnumerable<(SoundLayer layer, double balance)> layers);
}
