using System;
using System.Linq;

namespace TreeSong.Core;

public static class SonificationMixRandomizer
{
    public static SonificationMixSettings Create(Random random)
    {
        ArgumentNullException.ThrowIfNull(random);

        var detailLayers = new bool[4];

        for (var index = 0; index < random.Next(0, 3); index++)
        {
            var availableIndexes = Enumerable
                .Range(0, detailLayers.Length)
                .Where(layerIndex => !detailLayers[layerIndex])
                .ToArray();

            // availableIndexes holds only layers not yet enabled, so each pass turns on a
            // different layer. With at most two passes over four layers it is never empty.
            detailLayers[availableIndexes[random.Next(availableIndexes.Length)]] = true;
        }

        var includeRhythm = random.NextDouble() < 0.75;
        var includeMelody = random.NextDouble() < 0.75;
        var includePad = random.NextDouble() < 0.8;

        // Make sure at least one layer is enabled, so a piece is never silent.
        if (!includeRhythm && !includeMelody && !includePad && !detailLayers.Any(enabled => enabled))
        {
            includeRhythm = true;
        }

        // Upper bounds of Random.Next are exclusive. rhythmIntensity is 14..24 times 5, giving
        // 70..120 in steps of 5. Volumes divided by 100 become fractions, for example 8..35 gives
        // 0.08..0.35.
        return new SonificationMixSettings(
            rhythmIntensity: random.Next(14, 25) * 5,
            rhythmEnabled: includeRhythm,
            melodyIntensity: random.Next(70, 91),
            melodyEnabled: includeMelody,
            padIntensity: random.Next(35, 66),
            padEnabled: includePad,
            leafTexture: random.Next(25, 51),
            growthMelodyEnabled: detailLayers[0],
            growthMelodyVolume: random.Next(15, 36),
            growthPulseEnabled: detailLayers[1],
            growthPulseVolume: random.Next(15, 36),
            growthDroneEnabled: detailLayers[2],
            growthDroneVolume: random.Next(15, 36),
            leafShimmerEnabled: detailLayers[3],
            leafShimmerVolume: random.Next(15, 36),
            rhythmVolume: random.Next(8, 36) / 100d,
            melodyVolume: random.Next(5, 41) / 100d,
            padVolume: random.Next(5, 51) / 100d,
            leafTextureVolume: random.Next(15, 81) / 100d,
            isSolo: false,
            loopEnabled: false,
            true);
    }
}
