/*
 * Enumerations naming sound source kinds, synth tones and the twelve synth voices that built-in
 * presets select.
 */
namespace TreeSong.Core;


public enum SoundSourceKind
{
    Synth,
    Sample
}

public enum SynthTone
{
    Pluck,
    Pulse,
    Pad
}

public enum SynthVoiceKind
{
    FeltMallet,
    SoftPiano,
    AiryFlute,
    LowThump,
    WoodenTap,
    BrushedTick,
    WarmAir,
    BowedWood,
    SoftOrgan,
    SoftStrings,
    MutedChime,
    SubtleCrackle
}
