/*
 * Describes a single playable sound voice, and builds synth voices either from explicit envelope
 * settings or from a preset tone.
 */
namespace TreeSong.Core;

public sealed record SoundVoice(
    SoundSourceKind SourceKind,
    SynthVoiceKind SynthVoice,
    string? SamplePath,
    bool PitchSample,
    int SampleRootMidiNote,
    double SampleStartSeconds,
    double SampleLengthSeconds,
    double AttackSeconds,
    double ReleaseSeconds,
    double Brightness,
    double Decay,
    double PitchSemitones,
    double PitchVariationSemitones)
{
    /// <summary>
    /// Any tone without its own arm gets FeltMallet with Create's default settings: 0.03 attack,
    /// 0.2 release, 0.3 brightness, 0.4 decay.
    /// </summary>
    public static SoundVoice ForTone(SynthTone tone) => tone switch
    {
        SynthTone.Pluck => Create(SynthVoiceKind.FeltMallet, 0.010, 0.18, 0.35, 0.75),
        SynthTone.Pulse => Create(SynthVoiceKind.LowThump, 0.010, 0.100, 0.18, 0.70),
        SynthTone.Pad => Create(SynthVoiceKind.WarmAir, 0.200, 0.350, 0.22, 0.08),
        _ => Create(SynthVoiceKind.FeltMallet)
    };

    /// <summary>
    /// Synth-only voice: no sample path, sample start and length zero, root note 57, and no pitch
    /// offset or variation.
    /// </summary>
    public static SoundVoice Create(
        SynthVoiceKind synthVoice,
        double attackSeconds = 0.03,
        double releaseSeconds = 0.2,
        double brightness = 0.3,
        double decay = 0.4) =>
        new(SoundSourceKind.Synth, synthVoice, null, true, 57, 0, 0, attackSeconds, releaseSeconds, brightness, decay, 0, 0);
}
