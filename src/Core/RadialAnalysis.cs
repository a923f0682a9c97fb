namespace TreeSong.Core;

/// <summary>
/// An ellipse fitted to a wood mask region.
/// </summary>
public sealed record WoodRegion(PixelPoint Centre, double RadiusX, double RadiusY)
{
    /// <summary>
    /// Distance from <paramref name="origin"/> to the ellipse edge along the
    /// given angle. A floor of one pixel keeps the result usable when the
    /// origin lies at or past the boundary.
    /// </summary>
    public double DistanceToBoundary(PixelPoint origin, double angleRadians)
    {
        var dx = Math.Cos(angleRadians);
        var dy = Math.Sin(angleRadians);

        var relX = origin.X - Centre.X;
        var relY = origin.Y - Centre.Y;

        // Solve |relative + t * direction| = 1 for the positive root t.
        var rx2 = RadiusX * RadiusX;
        var ry2 = RadiusY * RadiusY;
        var a = (dx * dx) / rx2 + (dy * dy) / ry2;
        var b = 2.0 * (relX * dx / rx2 + relY * dy / ry2);
        // c is negative whenever the origin is inside the ellipse, which guarantees a positive
        // discriminant and exactly one root ahead.
        var c = (relX * relX) / rx2 + (relY * relY) / ry2 - 1.0;

        var discriminant = (b * b) - (4.0 * a * c);
        // A ray that misses or only touches the ellipse has no span inside it.
        if (discriminant <= 0)
        {
            return 1.0;
        }

        // Taking the larger root gives the exit point ahead of the origin, in pixels because the
        // direction is a unit vector. Example: a radius 10 circle with the origin at its centre
        // gives a = 0.01, b = 0, c = -1, so t = 0.2 / 0.02 = 10.
        var distance = (-b + Math.Sqrt(discriminant)) / (2.0 * a);
        return Math.Max(1.0, distance);
    }
}

/// <summary>A straight line sampled outward from an origin.</summary>
public sealed record RadialPath(
    PixelPoint Origin,
    double AngleDegrees,
    double LengthPixels)
{
    /// <summary>The direction in which the path extends, in radians.</summary>
    public double AngleRadians => AngleDegrees * Math.PI / 180.0;
}

/// <summary>
/// Luminance read along a radial path.
/// </summary>
public sealed record RadialSample(
    RadialPath Path,
    IReadOnlyList<double> LuminanceValues);

/// <summary>An estimated edge between two rings along a radial.</summary>
public sealed record RingBoundary(double DistancePixels, double Contrast);

/// <summary>The separated ring signal for one radial.</summary>
public sealed record RingAnalysis(
    RadialSample Sample,
    IReadOnlyList<double> SmoothedLuminance,
    IReadOnlyList<RingBoundary> Boundaries);
