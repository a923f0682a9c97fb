/*
 * Draws a random SonificationMixSettings: up to two of four detail layers, independent chances for
 * melody, pulse and drone, and levels and lengths within fixed ranges. With a seeded Random the
 * order of the draws fixes the result, so reordering any of them changes the mix produced for the
 * same seed.
 */
using System;
using System.Linq;

namespace TreeSong.Core;

public static class SonificationMixRandomizer
{
    public static SonificationMixSettings Create(Random random)
    {
        ArgumentNullException.ThrowIfNull(random);

        var detailLayers = new bool[4];

        // Yields 0, 1 or 2, so at most two detail layers turn on and an unset index always remains
        // to pick.
        var detailLayerCount = random.Next(0, 3);

        for (var index = 0; index < detailLayerCount; index++)
        {
            // Picking only among unset indexes keeps each choice distinct, so the number enabled
            // equals the number drawn.
            var availableIndexes = Enumerable
                .Range(0, detailLayers.Length)
                .Where(layerIndex => !detailLayers[layerIndex])
                .ToArray();

            detailLayers[availableIndexes[random.Next(availableIndexes.Length)]] = true;
        }

        // Melody and pulse each have a 75% chance, the drone 80%.
        var includeMelody = random.NextDouble() < 0.75;
        var includePulse = random.NextDouble() < 0.75;
        var includeDrone = random.NextDouble() < 0.8;

        // Guarantees at least one layer sounds: melody is forced on when every draw came up empty.
        if (!includeMelody && !includePulse && !includeDrone && !detailLayers.Any(enabled => enabled))
        {
            includeMelody = true;
        }

        // Upper bounds of Random.Next are exclusive. The tempo is 14..24 times 5, giving
        // 70..120 in steps of 5. Lengths divided by 100 become seconds, for example 8..35 gives
        // 0.08..0.35.
        return new SonificationMixSettings(
            TempoBpm: random.Next(14, 25) * 5,
            MelodyEnabled: includeMelody,
            MelodyLevel: random.Next(70, 91),
            PulseEnabled: includePulse,
            PulseLevel: random.Next(35, 66),
            DroneEnabled: includeDrone,
            DroneLevel: random.Next(25, 51),
            CircularTextureEnabled: detailLayers[0],
            CircularTextureLevel: random.Next(15, 36),
            CompassGrowthEnabled: detailLayers[1],
            CompassGrowthLevel: random.Next(15, 36),
            CircularTimeLoopEnabled: detailLayers[2],
            CircularTimeLoopLevel: random.Next(15, 36),
            RingSpectrogramEnabled: detailLayers[3],
            RingSpectrogramLevel: random.Next(15, 36),
            PulseLengthSeconds: random.Next(8, 36) / 100d,
            TextureAccentLengthSeconds: random.Next(5, 41) / 100d,
            TimeLoopStepLengthSeconds: random.Next(5, 51) / 100d,
            SpectrogramBandLengthSeconds: random.Next(15, 81) / 100d,
            CircularTextureLoopEnabled: false,
            CircularTimeLoopRepeatEnabled: false,
            RingSpectrogramLoopEnabled: true);
    }
}
