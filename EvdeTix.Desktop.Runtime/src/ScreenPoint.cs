namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Immutable point derived from screen recording or mouse events.
/// </summary>
/// <param name="X">Horizontal coordinate.</param>
/// <param name="Y">Vertical coordinate.</param>
public sealed record ScreenPoint(int X, int Y);
