/*
 * Declares private nested types for the window: records that pair a playback time span with
 * geometry values (pixel distances, boundary fractions or angles), a record joining a path with
 * its bitmap, and an enum naming the four sides a wood region can be resized from.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace TreeSong;

public partial class MainWindow : Window
{
    /// <summary>
    /// Being records, two segments with equal field values compare equal.
    /// </summary>
    private sealed record PlaybackMarkerSegment(
        double StartSeconds,
        double EndSeconds,
        double StartDistancePixels,
        double EndDistancePixels);

    private sealed record CircularPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double FractionToBoundary);

    private sealed record TextureAccentPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double FractionToBoundary,
        double AngleRadians);

    private sealed record CompassPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double AngleRadians);

    private sealed record SpectrogramPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double AngleRadians);

    private sealed record VideoFrame(string Path, BitmapSource Bitmap);

    private enum WoodRegionResizeDirection
    {
        Top,
        Left,
        Bottom,
        Right
    }
}
