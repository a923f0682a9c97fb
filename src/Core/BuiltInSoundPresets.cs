/*
 * Turns a strategy name into a fixed list of named synth presets. GetFor picks a table of rows by
 * exact name, and each row goes through Create. Create wraps SoundVoice.Create around the row's
 * attack, release, brightness and decay values. It also tags the preset with the strategy name and
 * a constant true flag.
 */
namespace TreeSong.Core;

public static class BuiltInSoundPresets
{
    /// <summary>
    /// The switch uses exact, case-sensitive string equality. So "growth melody" or a null name
    /// falls to the discard arm, and only a Felt mallet preset comes back, carrying that unmatched
    /// name (or null) as its strategy. Each named arm yields three presets, and the default arm
    /// yields one. Every call builds new preset objects rather than sharing instances.
    /// </summary>
    public static IReadOnlyList<SoundPreset> GetFor(string strategyName) => strategyName switch
    {
        "Growth melody" =>
        [
            Create(strategyName, "Felt mallet", SynthVoiceKind.FeltMallet, 0.010, 0.200, 0.35, 0.80),
            Create(strategyName, "Soft piano", SynthVoiceKind.SoftPiano, 0.010, 0.280, 0.45, 0.55),
            Create(strategyName, "Airy flute", SynthVoiceKind.AiryFlute, 0.060, 0.250, 0.20, 0.12)
        ],
        "Growth pulse" =>
        [
            Create(strategyName, "Low thump", SynthVoiceKind.LowThump, 0.010, 0.120, 0.18, 0.75),
            Create(strategyName, "Wooden tap", SynthVoiceKind.WoodenTap, 0.005, 0.100, 0.42, 0.90),
            Create(strategyName, "Brushed tick", SynthVoiceKind.BrushedTick, 0.005, 0.080, 0.65, 0.95)
        ],
        "Growth drone" =>
        [
            Create(strategyName, "Warm air", SynthVoiceKind.WarmAir, 0.220, 0.450, 0.20, 0.06),
            Create(strategyName, "Bowed wood", SynthVoiceKind.BowedWood, 0.120, 0.350, 0.30, 0.18),
            Create(strategyName, "Soft organ", SynthVoiceKind.SoftOrgan, 0.080, 0.300, 0.38, 0.04)
        ],
        "Circular texture" =>
        [
            Create(strategyName, "Subtle crackle", SynthVoiceKind.SubtleCrackle, 0.002, 0.050, 0.70, 0.98),
            Create(strategyName, "Brushed tick", SynthVoiceKind.BrushedTick, 0.003, 0.070, 0.55, 0.90),
            Create(strategyName, "Muted chime", SynthVoiceKind.MutedChime, 0.005, 0.180, 0.30, 0.70)
        ],
        "Compass growth" =>
        [
            Create(strategyName, "Soft strings", SynthVoiceKind.SoftStrings, 0.050, 0.220, 0.25, 0.18),
            Create(strategyName, "Airy flute", SynthVoiceKind.AiryFlute, 0.060, 0.250, 0.20, 0.12),
            Create(strategyName, "Muted chime", SynthVoiceKind.MutedChime, 0.010, 0.220, 0.28, 0.65)
        ],
        "Circular time loop" =>
        [
            Create(strategyName, "Muted chime", SynthVoiceKind.MutedChime, 0.005, 0.140, 0.25, 0.65),
            Create(strategyName, "Wooden tap", SynthVoiceKind.WoodenTap, 0.004, 0.080, 0.35, 0.90),
            Create(strategyName, "Subtle crackle", SynthVoiceKind.SubtleCrackle, 0.002, 0.050, 0.55, 0.98)
        ],
        "Ring spectrogram" =>
        [
            Create(strategyName, "Warm air", SynthVoiceKind.WarmAir, 0.120, 0.240, 0.16, 0.05),
            Create(strategyName, "Soft organ", SynthVoiceKind.SoftOrgan, 0.080, 0.220, 0.30, 0.04),
            Create(strategyName, "Bowed wood", SynthVoiceKind.BowedWood, 0.100, 0.280, 0.24, 0.12)
        ],
        _ => [Create(strategyName, "Felt mallet", SynthVoiceKind.FeltMallet, 0.010, 0.200, 0.35, 0.80)]
    };

    /// <summary>
    /// The four numbers go to SoundVoice.Create by position, in the table's column order, so a
    /// swapped column changes the voice without any error. For example, "Ring spectrogram" with
    /// "Warm air" gives a SoundPreset whose strategy is "Ring spectrogram", whose name is "Warm
    /// air", and whose voice has attack 0.120, release 0.240, brightness 0.16 and decay 0.05.
    /// </summary>
    private static SoundPreset Create(
        string strategyName,
        string name,
        SynthVoiceKind voice,
        double attack,
        double release,
        double brightness,
        double decay)
        => new(strategyName, name, SoundVoice.Create(voice, attack, release, brightness, decay), true);
}
