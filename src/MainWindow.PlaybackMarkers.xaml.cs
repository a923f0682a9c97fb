/*
 * Builds time-indexed marker timelines from the rendered sound layers and the current ring
 * analysis, then on each timer tick moves overlay shapes on the image canvas so they follow
 * playback. PreparePlaybackMarkerTimeline resets six timeline fields and refills each one only
 * when a layer found by its mapper's name has an event count that fits the analysis data.
 * PlaybackMarkerTimer_Tick reads the playback stopwatch and passes the elapsed seconds through
 * UpdatePlaybackVisuals to six update methods that only read those fields. StopPlaybackMarker
 * stops the timer and clears both the fields and the drawn shapes. The remaining methods turn
 * pointer positions into the analysis ray's angle or endpoint, re-run analysis, or begin dragging
 * the wood region.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TreeSong.Core;

namespace TreeSong;

public partial class MainWindow : Window
{
    /// <summary>
    /// Call this before the timer ticks, because the update methods only read the fields set here.
    /// Each timeline pairs layer events with analysis data by index, so a count check guards every
    /// pairing. When a check fails, that timeline stays empty and its visual stays hidden.
    /// </summary>
    private void PreparePlaybackMarkerTimeline(
        IReadOnlyList<(SoundLayer Layer, double Gain)> layers)
    {
        // Resetting first means a missing analysis or layer leaves no stale segments from an
        // earlier mix.
        playbackMarkerTimeline = [];
        circularPlaybackTimeline = [];
        textureAccentPlaybackTimeline = [];
        growthDronePlaybackEndSeconds = 0;
        compassPlaybackTimeline = [];
        spectrogramPlaybackTimeline = [];

        if (analysis is null)
        {
            return;
        }

        // Takes the first layer named after either the melody or the pulse mapper. Event i is
        // paired with growth interval i, so the counts must match exactly.
        var growthLayer = layers
            .Select(layer => layer.Layer)
            .FirstOrDefault(layer =>
                layer.Name == melodyMapper.Name ||
                layer.Name == pulseMapper.Name);
        var growthIntervals = GrowthIntervals.Get(analysis);

        if (growthLayer is not null
            && growthLayer.Events.Count == growthIntervals.Count)
        {
            // Timing comes from the event and the distance span from the interval at the same
            // index. For example, an event at 2.0 s lasting 0.5 s over an interval from 40 to 55
            // px becomes a segment from 2.0 to 2.5 s moving 40→55 px along the ray.
            playbackMarkerTimeline = growthIntervals
                .Select((interval, index) =>
                {
                    var growthEvent = growthLayer.Events[index];

                    return new PlaybackMarkerSegment(
                        growthEvent.StartSeconds,
                        growthEvent.StartSeconds + growthEvent.DurationSeconds,
                        interval.StartDistancePixels,
                        interval.EndDistancePixels);
                })
                .ToArray();
            // The ray's origin and angle are stored here, so UpdatePlaybackMarker can turn a
            // distance into canvas coordinates. They are captured only when the growth timeline is
            // built.
            playbackMarkerOrigin = analysis.Sample.Path.Origin;
            playbackMarkerAngleRadians = analysis.Sample.Path.AngleRadians;
        }

        var circularTimeLoopLayer = layers
            .Select(layer => layer.Layer)
            .FirstOrDefault(layer => layer.Name == circularTimeLoopMapper.Name);
        // Only boundaries at least 3 px along the path are used as ring radii, and at most the
        // first ten of them.
        var circularBoundaries = analysis.Boundaries
            .Where(boundary => boundary.DistancePixels >= 3)
            .Take(10)
            .ToArray();

        // Events are taken as rings of 16. The modulo check makes every Chunk(16) full, so indices
        // 0, 1 and 15 always exist.
        if (circularTimeLoopLayer is not null
            && circularBoundaries.Length != 0
            && circularTimeLoopLayer.Events.Count % 16 == 0)
        {
            circularPlaybackTimeline = circularTimeLoopLayer.Events
                .Chunk(16)
                .Select((ringEvents, index) =>
                {
                    // A ring's length is derived from its event spacing. For example, with starts
                    // of 4.0 and 4.25 the step is 0.25 s; if the 16th event starts at 7.75, the
                    // ring ends at 8.0.
                    var startSeconds = ringEvents[0].StartSeconds;
                    var durationSeconds = ringEvents[1].StartSeconds - startSeconds;
                    var endSeconds = ringEvents[15].StartSeconds + durationSeconds;
                    // When there are more rings than boundaries, the boundaries are reused
                    // cyclically.
                    var boundary = circularBoundaries[index % circularBoundaries.Length];
                    // The result is a fraction of the path length. A boundary at 60 px on a 240 px
                    // path gives 0.25, which is later scaled by the wood boundary distance at each
                    // angle.
                    var fractionToBoundary = boundary.DistancePixels
                        / analysis.Sample.Path.LengthPixels;

                    return new CircularPlaybackSegment(startSeconds, endSeconds, fractionToBoundary);
                })
                .ToArray();
        }

        var circularTextureLayer = layers
            .Select(layer => layer.Layer)
            .FirstOrDefault(layer => layer.Name == circularTextureMapper.Name);

        if (circularTextureLayer is not null
            && image is not null
            && woodRegion is not null)
        {
            // Accents are recomputed from the same source. Event i maps to accent i mod count, so
            // with 24 events and 8 accents each accent plays three times.
            var accents = circularTextureMapper.GetAccents(
                new SonificationSource(image, woodRegion, pith, analysis));

            if (accents.Count > 0 && circularTextureLayer.Events.Count % accents.Count == 0)
            {
                textureAccentPlaybackTimeline = circularTextureLayer.Events
                    .Select((soundEvent, index) =>
                    {
                        var accent = accents[index % accents.Count];

                        return new TextureAccentPlaybackSegment(
                            soundEvent.StartSeconds,
                            soundEvent.StartSeconds + soundEvent.DurationSeconds,
                            accent.FractionToBoundary,
                            accent.AngleRadians);
                    })
                    .ToArray();
            }
        }

        var growthDroneLayer = layers
            .Select(layer => layer.Layer)
            .FirstOrDefault(layer => layer.Name == droneMapper.Name);

        if (growthDroneLayer is not null)
        {
            // Only the latest end time across the drone layer is kept. The glow has no start check
            // and shows from time zero until this moment.
            growthDronePlaybackEndSeconds = growthDroneLayer.Events.Max(soundEvent =>
                soundEvent.StartSeconds + soundEvent.DurationSeconds);
        }

        var compassLayer = layers
            .Select(layer => layer.Layer)
            .FirstOrDefault(layer => layer.Name == compassGrowthMapper.Name);

        if (compassLayer is not null && image is not null && woodRegion is not null)
        {
            // Voice events are regenerated with the current settings and paired with layer events
            // by index. Each spoke angle is the path angle plus VoiceIndex × 45°, so voice 2 lies
            // a quarter-turn from the ray.
            var compassEvents = compassGrowthMapper.GetVoiceEvents(
                new SonificationSource(image, woodRegion, pith, analysis),
                CreateSonificationSettings());

            if (compassLayer.Events.Count == compassEvents.Count)
            {
                compassPlaybackTimeline = compassEvents
                    .Select((voiceEvent, index) =>
                    {
                        var soundEvent = compassLayer.Events[index];

                        return new CompassPlaybackSegment(
                            soundEvent.StartSeconds,
                            soundEvent.StartSeconds + soundEvent.DurationSeconds,
                            analysis.Sample.Path.AngleRadians
                            + voiceEvent.VoiceIndex * Math.PI / 4);
                    })
                    .ToArray();
            }
        }

        var spectrogramLayer = layers
            .Select(layer => layer.Layer)
            .FirstOrDefault(layer => layer.Name == ringSpectrogramMapper.Name);

        if (spectrogramLayer is not null
            && spectrogramLayer.Events.Count > RingSpectrogramMapper.PitchBands
            && spectrogramLayer.Events.Count % RingSpectrogramMapper.PitchBands == 0)
        {
            // Events are grouped in blocks of seven, so the gap between the first two blocks is
            // the step. The guard above ensures a second block, so index 7 exists.
            var stepSeconds = spectrogramLayer.Events[RingSpectrogramMapper.PitchBands].StartSeconds
                - spectrogramLayer.Events[0].StartSeconds;
            // One segment is built per block of PitchBands events, lasting one step from its
            // block's start. The angle wraps every TimeSteps blocks; if TimeSteps were 16, block 4
            // would point π/2 from zero and block 16 would return to zero.
            spectrogramPlaybackTimeline = Enumerable.Range(0, spectrogramLayer.Events.Count / RingSpectrogramMapper.PitchBands)
                .Select(time => new SpectrogramPlaybackSegment(
                    spectrogramLayer.Events[time * RingSpectrogramMapper.PitchBands].StartSeconds,
                    spectrogramLayer.Events[time * RingSpectrogramMapper.PitchBands].StartSeconds + stepSeconds,
                    2 * Math.PI * (time % RingSpectrogramMapper.TimeSteps) / RingSpectrogramMapper.TimeSteps))
                .ToArray();
        }
    }

    /// <summary>
    /// If audio has stopped, every visual is cleared. While the current mix plays, reaching the end
    /// of the growth timeline completes playback instead of drawing; otherwise drawing continues
    /// until the audio stops.
    /// </summary>
    private void PlaybackMarkerTimer_Tick(object? sender, EventArgs e)
    {
        if (!audioPlayer.IsPlaying)
        {
            StopPlaybackMarker();
            return;
        }

        // Elapsed time comes from the stopwatch, not from the audio player's position.
        var elapsedSeconds = mainPlaybackStopwatch.Elapsed.TotalSeconds;

        if (isPlayingCurrentMix
            && playbackMarkerTimeline.Count > 0
            && elapsedSeconds >= playbackMarkerTimeline[^1].EndSeconds)
        {
            CompleteCurrentMixPlayback();
            return;
        }

        UpdatePlaybackVisuals(elapsedSeconds);
    }

    /// <summary>
    /// Each update works on its own and hides or clears its visual when it has nothing to show.
    /// </summary>
    private void UpdatePlaybackVisuals(double elapsedSeconds)
    {
        UpdatePlaybackMarker(elapsedSeconds);
        UpdateCircularTimeLoopPlaybackMarker(elapsedSeconds);
        UpdateTextureAccentPlaybackMarkers(elapsedSeconds);
        UpdateGrowthDronePlaybackGlow(elapsedSeconds);
        UpdateCompassPlaybackSpokes(elapsedSeconds);
        UpdateSpectrogramPlaybackSpoke(elapsedSeconds);
    }

    private void UpdatePlaybackMarker(double elapsedSeconds)
    {
        // The marker is hidden only outside the whole timeline's span. In a gap between segments,
        // the last started segment clamps to 1, so the marker rests at that segment's end
        // distance.
        if (playbackMarkerTimeline.Count == 0
            || elapsedSeconds < playbackMarkerTimeline[0].StartSeconds
            || elapsedSeconds > playbackMarkerTimeline[^1].EndSeconds)
        {
            PlaybackMarker.Visibility = Visibility.Collapsed;
            return;
        }

        // This is the latest segment that has already started; the guard above ensures one has.
        var segment = playbackMarkerTimeline.Last(segment =>
            elapsedSeconds >= segment.StartSeconds);
        // For a segment from 2.0 to 2.5 s moving 40→55 px, at 2.2 s the fraction is 0.4 and the
        // distance is 46 px.
        var fractionComplete = Math.Clamp(
            (elapsedSeconds - segment.StartSeconds)
            / (segment.EndSeconds - segment.StartSeconds),
            0,
            1);
        var distancePixels = segment.StartDistancePixels
            + (segment.EndDistancePixels - segment.StartDistancePixels)
            * fractionComplete;
        // Distance along the ray becomes canvas coordinates. The marker is then offset by half its
        // size, so its centre sits on the point.
        var x = playbackMarkerOrigin.X
            + Math.Cos(playbackMarkerAngleRadians) * distancePixels;
        var y = playbackMarkerOrigin.Y
            + Math.Sin(playbackMarkerAngleRadians) * distancePixels;

        Canvas.SetLeft(PlaybackMarker, x - PlaybackMarker.Width / 2);
        Canvas.SetTop(PlaybackMarker, y - PlaybackMarker.Height / 2);
        PlaybackMarker.Visibility = Visibility.Visible;
    }

    private void UpdateCircularTimeLoopPlaybackMarker(double elapsedSeconds)
    {
        if (circularPlaybackTimeline.Count == 0
            || elapsedSeconds < circularPlaybackTimeline[0].StartSeconds
            || elapsedSeconds > circularPlaybackTimeline[^1].EndSeconds
            || woodRegion is null)
        {
            CircularTimeLoopPlaybackMarker.Visibility = Visibility.Collapsed;
            return;
        }

        // Picks the latest ring that has started, using the same rule as the growth marker.
        var segment = circularPlaybackTimeline.Last(segment =>
            elapsedSeconds >= segment.StartSeconds);
        var fractionComplete = Math.Clamp(
            (elapsedSeconds - segment.StartSeconds)
            / (segment.EndSeconds - segment.StartSeconds),
            0,
            1);
        // The marker makes one full turn per ring. Its radius is the wood boundary distance at the
        // current angle times the ring fraction, so it traces a scaled outline of the boundary
        // rather than a circle.
        var angleRadians = 2 * Math.PI * fractionComplete;
        var boundaryDistancePixels = woodRegion.DistanceToBoundary(pith, angleRadians);
        var distancePixels = boundaryDistancePixels * segment.FractionToBoundary;
        var x = pith.X + Math.Cos(angleRadians) * distancePixels;
        var y = pith.Y + Math.Sin(angleRadians) * distancePixels;

        Canvas.SetLeft(CircularTimeLoopPlaybackMarker, x - CircularTimeLoopPlaybackMarker.Width / 2);
        Canvas.SetTop(CircularTimeLoopPlaybackMarker, y - CircularTimeLoopPlaybackMarker.Height / 2);
        CircularTimeLoopPlaybackMarker.Visibility = Visibility.Visible;
    }

    private void UpdateTextureAccentPlaybackMarkers(double elapsedSeconds)
    {
        // The canvas is rebuilt every tick: it is cleared, then refilled with new ellipses for the
        // accents active now.
        TextureAccentCanvas.Children.Clear();

        if (textureAccentPlaybackTimeline.Count == 0 || woodRegion is null)
        {
            return;
        }

        // Sizes are multiplied by the inverse of the image's horizontal scale, so at 2× zoom a
        // 10-unit diameter becomes 5 canvas units.
        var displayScale = 1 / imageScaleTransform.ScaleX;

        // Overlapping accents are all drawn. Over its event, each one grows from 10 to 16 units
        // and fades from 0.9 to 0.35 opacity.
        foreach (var accent in textureAccentPlaybackTimeline
            .Where(accent => elapsedSeconds >= accent.StartSeconds
                && elapsedSeconds <= accent.EndSeconds))
        {
            var fractionComplete = (elapsedSeconds - accent.StartSeconds)
                / (accent.EndSeconds - accent.StartSeconds);
            var boundaryDistancePixels = woodRegion.DistanceToBoundary(
                pith,
                accent.AngleRadians);
            var distancePixels = boundaryDistancePixels * accent.FractionToBoundary;
            var diameter = (10 + 6 * fractionComplete) * displayScale;
            var marker = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = Brushes.Goldenrod,
                Stroke = Brushes.White,
                StrokeThickness = displayScale,
                Opacity = 0.9 - 0.55 * fractionComplete
            };
            var x = pith.X + Math.Cos(accent.AngleRadians) * distancePixels;
            var y = pith.Y + Math.Sin(accent.AngleRadians) * distancePixels;

            Canvas.SetLeft(marker, x - marker.Width / 2);
            Canvas.SetTop(marker, y - marker.Height / 2);
            TextureAccentCanvas.Children.Add(marker);
        }
    }

    private void UpdateGrowthDronePlaybackGlow(double elapsedSeconds)
    {
        // An end time of zero means no drone layer was found.
        if (growthDronePlaybackEndSeconds <= 0
            || elapsedSeconds > growthDronePlaybackEndSeconds
            || woodRegion is null)
        {
            GrowthDronePlaybackGlow.Visibility = Visibility.Collapsed;
            return;
        }

        var displayScale = 1 / imageScaleTransform.ScaleX;
        // glowPhase swings between 0 and 1 with a period of 1.6 s. The extent beyond the radii
        // runs from 8 to 18 units, the stroke from 1.5 to 3.5, and the opacity from 0.12 to 0.32.
        var glowPhase = 0.5 + 0.5 * Math.Sin(elapsedSeconds * Math.PI * 1.25);
        var additionalExtentPixels = (8 + 10 * glowPhase) * displayScale;

        GrowthDronePlaybackGlow.Width = woodRegion.RadiusX * 2 + additionalExtentPixels * 2;
        GrowthDronePlaybackGlow.Height = woodRegion.RadiusY * 2 + additionalExtentPixels * 2;
        GrowthDronePlaybackGlow.StrokeThickness = (1.5 + 2 * glowPhase) * displayScale;
        GrowthDronePlaybackGlow.Opacity = 0.12 + 0.2 * glowPhase;
        Canvas.SetLeft(
            GrowthDronePlaybackGlow,
            woodRegion.Centre.X - GrowthDronePlaybackGlow.Width / 2);
        Canvas.SetTop(
            GrowthDronePlaybackGlow,
            woodRegion.Centre.Y - GrowthDronePlaybackGlow.Height / 2);
        GrowthDronePlaybackGlow.Visibility = Visibility.Visible;
    }

    private void UpdateCompassPlaybackSpokes(double elapsedSeconds)
    {
        // Spokes are cleared and redrawn on every tick.
        CompassPlaybackCanvas.Children.Clear();

        if (compassPlaybackTimeline.Count == 0 || woodRegion is null)
        {
            return;
        }

        var displayScale = 1 / imageScaleTransform.ScaleX;
        // Distinct merges active voices that share an angle, so each direction gets a single
        // spoke.
        var activeAngles = compassPlaybackTimeline
            .Where(segment => elapsedSeconds >= segment.StartSeconds
                && elapsedSeconds <= segment.EndSeconds)
            .Select(segment => segment.AngleRadians)
            .Distinct();

        foreach (var angleRadians in activeAngles)
        {
            var distancePixels = woodRegion.DistanceToBoundary(pith, angleRadians);
            var spoke = new Line
            {
                X1 = pith.X,
                Y1 = pith.Y,
                X2 = pith.X + Math.Cos(angleRadians) * distancePixels,
                Y2 = pith.Y + Math.Sin(angleRadians) * distancePixels,
                Stroke = Brushes.LightGreen,
                StrokeThickness = 2.5 * displayScale,
                Opacity = 0.72
            };

            CompassPlaybackCanvas.Children.Add(spoke);
        }
    }

    private void UpdateSpectrogramPlaybackSpoke(double elapsedSeconds)
    {
        // The spoke and its dots are cleared every tick, so nothing shows outside the timeline
        // span.
        SpectrogramPlaybackCanvas.Children.Clear();

        if (spectrogramPlaybackTimeline.Count == 0
            || elapsedSeconds < spectrogramPlaybackTimeline[0].StartSeconds
            || elapsedSeconds > spectrogramPlaybackTimeline[^1].EndSeconds
            || woodRegion is null)
        {
            return;
        }

        var segment = spectrogramPlaybackTimeline.Last(segment =>
            elapsedSeconds >= segment.StartSeconds);
        var displayScale = 1 / imageScaleTransform.ScaleX;
        // The spoke stops at 90% of the boundary distance along its angle.
        var endpointDistance = woodRegion.DistanceToBoundary(pith, segment.AngleRadians) * 0.9;
        var spoke = new Line
        {
            X1 = pith.X,
            Y1 = pith.Y,
            X2 = pith.X + Math.Cos(segment.AngleRadians) * endpointDistance,
            Y2 = pith.Y + Math.Sin(segment.AngleRadians) * endpointDistance,
            Stroke = Brushes.MediumPurple,
            StrokeThickness = 2 * displayScale,
            Opacity = 0.8
        };

        SpectrogramPlaybackCanvas.Children.Add(spoke);

        // One dot is drawn per pitch band, spaced evenly and leaving the spoke's ends clear. With
        // seven bands, dot k sits at (k+1)/8 of the spoke length.
        for (var frequencyStep = 0; frequencyStep < RingSpectrogramMapper.PitchBands; frequencyStep++)
        {
            var distancePixels = endpointDistance
                * (frequencyStep + 1)
                / (RingSpectrogramMapper.PitchBands + 1.0);
            var diameter = 8 * displayScale;
            var marker = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = Brushes.Plum,
                Stroke = Brushes.White,
                StrokeThickness = displayScale,
                Opacity = 0.82
            };
            var x = pith.X + Math.Cos(segment.AngleRadians) * distancePixels;
            var y = pith.Y + Math.Sin(segment.AngleRadians) * distancePixels;

            Canvas.SetLeft(marker, x - marker.Width / 2);
            Canvas.SetTop(marker, y - marker.Height / 2);
            SpectrogramPlaybackCanvas.Children.Add(marker);
        }
    }

    /// <summary>
    /// Stops the timer, empties every timeline and hides every shape. Markers reappear only after
    /// PreparePlaybackMarkerTimeline rebuilds the timelines.
    /// </summary>
    private void StopPlaybackMarker()
    {
        playbackMarkerTimer.Stop();
        playbackMarkerTimeline = [];
        circularPlaybackTimeline = [];
        textureAccentPlaybackTimeline = [];
        growthDronePlaybackEndSeconds = 0;
        compassPlaybackTimeline = [];
        spectrogramPlaybackTimeline = [];
        PlaybackMarker.Visibility = Visibility.Collapsed;
        CircularTimeLoopPlaybackMarker.Visibility = Visibility.Collapsed;
        GrowthDronePlaybackGlow.Visibility = Visibility.Collapsed;
        TextureAccentCanvas.Children.Clear();
        CompassPlaybackCanvas.Children.Clear();
        SpectrogramPlaybackCanvas.Children.Clear();
    }

    /// <summary>
    /// Clearing the endpoint makes the ray follow the slider angle. Atan2 gives −180 to 180
    /// degrees, and negative values are shifted into 0 to 360; for example, −90 becomes 270.
    /// </summary>
    private void SetAngleFromPoint(System.Windows.Point point)
    {
        analysisEndpoint = null;
        var dx = point.X - pith.X;
        var dy = point.Y - pith.Y;
        var angle = Math.Atan2(dy, dx) * 180 / Math.PI;

        if (angle < 0)
        {
            angle += 360;
        }

        // The flag is raised only while the slider value is written. Reanalyze is then called
        // directly, once.
        isUpdatingControls = true;
        AngleSlider.Value = angle;
        isUpdatingControls = false;
        Reanalyze("Updated the radial growth path.");
    }

    private void SetAnalysisEndpoint(System.Windows.Point point)
    {
        // The endpoint is clamped to the image, but the 8-pixel minimum is checked on the raw
        // point. A click that close to the pith changes nothing.
        var endpoint = ClampToImage(point);

        if (Distance(point, pith) < 8)
        {
            return;
        }

        // The endpoint is stored first, because UpdateAngleFromAnalysisEndpoint reads the field to
        // set the slider before re-analysis.
        analysisEndpoint = endpoint;
        UpdateAngleFromAnalysisEndpoint();
        Reanalyze("Updated the analysis ray endpoint.");
    }

    private void UpdateAngleFromAnalysisEndpoint()
    {
        // Does nothing when no endpoint is set, leaving the slider as it is.
        if (analysisEndpoint is not { } endpoint)
        {
            return;
        }

        var angle = Math.Atan2(endpoint.Y - pith.Y, endpoint.X - pith.X)
            * 180 / Math.PI;

        if (angle < 0)
        {
            angle += 360;
        }

        isUpdatingControls = true;
        AngleSlider.Value = angle;
        isUpdatingControls = false;
    }

    /// <summary>
    /// Returns the pith moved by the analysed path length along the path angle. Without an analysis
    /// it returns the pith itself.
    /// </summary>
    private PixelPoint GetAnalysisEndpoint()
    {
        if (analysis is not null)
        {
            return new PixelPoint(
                pith.X + Math.Cos(analysis.Sample.Path.AngleRadians)
                    * analysis.Sample.Path.LengthPixels,
                pith.Y + Math.Sin(analysis.Sample.Path.AngleRadians)
                    * analysis.Sample.Path.LengthPixels);
        }

        return pith;
    }

    /// <summary>
    /// Returns null when no endpoint is set; otherwise returns the endpoint's distance from the
    /// pith.
    /// </summary>
    private double? GetAnalysisPathLength()
    {
        if (analysisEndpoint is not { } endpoint)
        {
            return null;
        }

        return Distance(new System.Windows.Point(endpoint.X, endpoint.Y), pith);
    }

    /// <summary>
    /// Stores the grab offset from the region's centre, so the region moves without jumping under
    /// the pointer. Mouse capture on ImageCanvas keeps move events arriving beyond the boundary
    /// shape. Marking the event handled stops it from routing any further.
    /// </summary>
    private void WoodBoundary_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (woodRegion is null)
        {
            return;
        }

        var point = e.GetPosition(ImageCanvas);
        woodRegionDragOffset = new PixelPoint(
            point.X - woodRegion.Centre.X,
            point.Y - woodRegion.Centre.Y);
        isDraggingWoodRegion = true;
        ImageCanvas.CaptureMouse();
        e.Handled = true;
    }
}
