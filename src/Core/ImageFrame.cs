/*
 * Wraps a row-major BGRA byte buffer and samples it: GetRgb reads one pixel, while the fractional
 * GetLuminance blends the luminance of four neighbouring pixels bilinearly, each scaled to 0..1.
 * Coordinates outside the frame snap to the nearest edge pixel.
 */
namespace TreeSong.Core;

public sealed class ImageFrame
{
    public ImageFrame(int width, int height, byte[] bgraPixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // A 3x2 frame needs exactly 24 bytes.
        if (bgraPixels.Length != width * height * 4)
        {
            throw new ArgumentException("Pixels must use four bytes per pixel.", nameof(bgraPixels));
        }

        Width = width;
        Height = height;
        BgraPixels = bgraPixels;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] BgraPixels { get; }

    public (byte Red, byte Green, byte Blue) GetRgb(int x, int y)
    {
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);
        // For example, x=2, y=1 at width 3 gives ((1*3)+2)*4 = 20; the bytes run blue, green, red,
        // so red sits at offset+2.
        int offset = ((y * Width) + x) * 4;
        return (BgraPixels[offset + 2], BgraPixels[offset + 1], BgraPixels[offset]);
    }

    public double GetLuminance(double x, double y)
    {
        int left = Math.Clamp((int)Math.Floor(x), 0, Width - 1);
        int top = Math.Clamp((int)Math.Floor(y), 0, Height - 1);
        // On the last column or row, right equals left, so edge samples blend a pixel with itself.
        int right = Math.Min(left + 1, Width - 1);
        int bottom = Math.Min(top + 1, Height - 1);
        double horizontal = Math.Clamp(x - left, 0d, 1d);
        double vertical = Math.Clamp(y - top, 0d, 1d);
        double upper = Lerp(
            GetLuminance(left, top),
            GetLuminance(right, top),
            horizontal);
        double lower = Lerp(
            GetLuminance(left, bottom),
            GetLuminance(right, bottom),
            horizontal);
        return Lerp(upper, lower, vertical);
    }

    private double GetLuminance(int x, int y)
    {
        var (red, green, blue) = GetRgb(x, y);
        // The weights sum to 1, so white yields 1.0.
        return (0.2126 * red + 0.7152 * green + 0.0722 * blue) / 255d;
    }

    private static double Lerp(double start, double end, double amount) =>
        start + ((end - start) * amount);
}
