namespace TreeSong.Core;

public static class SonificationTempo
{
    public static SoundLayer Apply(
        SoundLayer layer,
        SonificationSettings settings)
    {
        // Event times scale inversely with tempo: at a default of 120 BPM, choosing 60 doubles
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
