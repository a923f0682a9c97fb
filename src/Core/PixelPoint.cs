namespace TreeSong.Core;

/// <summary>A 2D position in pixel space.</summary>
public readonly record struct PixelPoint(double X, double Y);
