using System.Runtime.InteropServices;

namespace DORVIDEX.Overlay.Windows;

/// <summary>
/// Places the overlay window over the game's client area, topmost and without activating it.
/// </summary>
internal static class OverlayWindowTracking
{
    private const nint Topmost = -1;
    private const uint NoActivate = 0x0010, NoOwnerZOrder = 0x0200;

    internal static void Position(nint window, int left, int top, int width, int height)
        => SetWindowPos(window, Topmost, left, top, width, height, NoActivate | NoOwnerZOrder);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
