namespace TreeSong.Core;

public static class SonificationTempo
{
    public static SoundLayer Apply(
        SoundLayer layer,
        SonificationSettings settings)
    {
        // Event times scale inversely with tempo: at the default of 92 BPM, choosing 46 doubles
        // every start and duration. A zero TempoBpm divides by zero.
        var scale = SonificationSettings.Default.TempoBpm / settings.TempoBpm;

        return layer with
        {
            Events = layer.Events
                .Select(
                    soundEvent => soundEvent with
                    {
                        StartSeconds = soundEvent.StartSeconds * scale,
                        DurationSeconds = soundEvent.DurationSeconds * scale
                    })
                .ToArray()
        };
    }
}
