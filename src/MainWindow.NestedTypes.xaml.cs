using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using NAudio.Dsp;
using NAudio.Wave;
using System.Buffers.Binary;
using System.Buffers;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaPoint = System.Windows.Point;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using ComplexSample = NAudio.Dsp.Complex;
using DrawingColor = System.Windows.Media.Color;
using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;
using System.Windows.Threading;
using WinMessageBox = System.Windows.MessageBox;
using WinMessageBoxButton = System.Windows.MessageBoxButton;
using WinMessageBoxImage = System.Windows.MessageBoxImage;

namespace TreeSong;

public partial class MainWindow : Window
{
    private sealed partial record PlaybackMarkerSegment(
        double StartSeconds,
        double EndSeconds,
        double StartDistancePixels,
        double EndDistancePixels);

    /// <summary>
    /// Pairs a time span with a fraction toward a boundary. Unlike the texture accent segment, it
    /// carries no angle.
    /// </summary>
    private sealed record CircularPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double FractionToBoundary);

    /// <summary>
    /// Same fields as the circular segment plus an angle in radians.
    /// </summary>
    private sealed record TextureAccentPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double FractionToBoundary,
        double AngleRadians);

    /// <summary>
    /// Compass and spectrogram segments hold identical fields but stay separate types, so one
    /// cannot be passed where the other is expected.
    /// </summary>
    private sealed record CompassPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double AngleRadians);

    private sealed record SpectrogramPlaybackSegment(
        double StartSeconds,
        double EndSeconds,
        double AngleRadians);

    /// <summary>
    /// Keeps each bitmap together with its path.
    /// </summary>
    private sealed record VideoFrame(string Path, BitmapSource Bitmap);

    /// <summary>
    /// One value for each side of a wood region.
    /// </summary>
    private enum WoodRegionResizeDirection
    {
        Top,
        Left,
        Bottom,
        Right
    }
}
