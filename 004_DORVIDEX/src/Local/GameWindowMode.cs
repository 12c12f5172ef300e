namespace DORVIDEX.Local;

/// <summary>
/// Unchanged adds no window argument, so CS2 keeps its own setting.
/// </summary>
public enum GameWindowMode
{
    Unchanged,
    Borderless,
    Windowed,
    Fullscreen,
}
