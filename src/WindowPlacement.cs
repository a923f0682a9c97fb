namespace TreeSong;

/// <summary>
/// The size and position of the main window.
/// </summary>
public sealed record WindowPlacement(double Width, double Height, double Left, double Top);
