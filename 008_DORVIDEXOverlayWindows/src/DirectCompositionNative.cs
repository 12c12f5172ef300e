/*
 * Wraps the native calls for a click-through overlay. HostWindow creates the hidden popup through
 * HwndSource and routes its messages to a hook; DCompositionCreateDevice yields a Device whose
 * targets and visuals bind composed content to that window; EnableMousePassthrough then adds the
 * layered and transparent styles. The remaining user32 imports read window geometry, DPI,
 * visibility, ownership and the list of top-level windows. COM objects are released explicitly
 * through Release instead of waiting for the finalizer.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DORVIDEX.Overlay.Windows;

/// <summary>
/// The user32 and DirectComposition (dcomp.h) declarations that DirectCompositionOverlay calls.
/// </summary>
internal static class DirectCompositionNative
{
    /// <summary>
    /// Message ids for the window hook; HTTRANSPARENT as a hit-test result passes the hit to
    /// windows beneath, and MaNoActivate as the answer to WmMouseActivate keeps a click from
    /// activating the window.
    /// </summary>
    internal const int WmSize = 0x0005, WmClose = 0x0010, WmEraseBackground = 0x0014, WmMouseActivate = 0x0021,
        WmNcHitTest = 0x0084, WmDpiChanged = 0x02E0, HTTRANSPARENT = -1, MaNoActivate = 3;
    /// <summary>
    /// Passed to GetWindow to get a window's owner.
    /// </summary>
    internal const uint GwOwner = 4;
    /// <summary>
    /// WsPopup needs unchecked because 0x80000000 does not fit in a positive int; LwaAlpha makes
    /// SetLayeredWindowAttributes apply its alpha argument.
    /// </summary>
    private const int GwlExStyle = -20, WsPopup = unchecked((int)0x80000000), WsExTopmost = 0x00000008,
        WsExTransparent = 0x00000020, WsExToolWindow = 0x00000080, WsExLayered = 0x00080000,
        WsExNoRedirectionBitmap = 0x00200000, WsExNoActivate = 0x08000000, LwaAlpha = 2;

    /// <summary>
    /// A hidden, borderless, topmost tool window without a redirection bitmap, so only the
    /// DirectComposition tree bound to it is drawn.
    /// </summary>
    internal sealed class HostWindow : HwndSource
    {
        /// <summary>
        /// The hook is added once the base constructor has created the window; WsExNoActivate keeps
        /// the window from taking focus.
        /// </summary>
        internal HostWindow(HwndSourceHook hook) : base(new HwndSourceParameters("DORVIDEX Overlay")
        {
            WindowStyle = WsPopup,
            ExtendedWindowStyle = WsExTopmost | WsExToolWindow | WsExNoActivate | WsExNoRedirectionBitmap,
        }) => AddHook(hook);
    }

    /// <summary>
    /// For IUnknown interfaces the methods must be listed in vtable order, so none can be removed
    /// or reordered ahead of the last one called.
    /// </summary>
    [ComImport, Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Device
    {
        void Commit();
        void WaitForCommitCompletion();
        void GetFrameStatistics(nint statistics);
        /// <summary>
        /// The topmost flag chooses whether the visual tree is drawn above or below the window's
        /// child windows.
        /// </summary>
        void CreateTargetForHwnd(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool topmost, out Target target);
        void CreateVisual(out Visual visual);
    }

    [ComImport, Guid("EACDD04C-117E-4E17-88F4-D1B12B0E3D89"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Target
    {
        /// <summary>
        /// Passing null detaches the current tree from the target.
        /// </summary>
        void SetRoot(Visual? visual);
    }

    /// <summary>Only handed to WebView2 and the target, so none of its methods is declared.</summary>
    [ComImport, Guid("4D93059D-097B-4651-9A60-F0F25116E2F3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Visual
    {
    }

    /// <summary>
    /// Matches the layout of the Win32 RECT struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Matches the layout of the Win32 POINT struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { public int X, Y; }

    /// <summary>
    /// The callback returns false to stop the enumeration early.
    /// </summary>
    internal delegate bool EnumWindowsProc(nint window, nint parameter);

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, and the IID is passed by
    /// reference.
    /// </summary>
    [DllImport("dcomp.dll", PreserveSig = false)]
    internal static extern void DCompositionCreateDevice(nint dxgiDevice, in Guid iid, out Device device);

    /// <summary>Releases a COM object early; null is ignored.</summary>
    internal static void Release(object? value)
    {
        // Drops the runtime wrapper's reference at once; using the same wrapper afterwards throws.
        if (value is not null)
            Marshal.ReleaseComObject(value);
    }

    /// <summary>
    /// Makes the window layered and transparent to hit testing, so clicks reach the game below.
    /// </summary>
    internal static void EnableMousePassthrough(nint window)
    {
        // ORs the new bits into the current extended style, so the existing bits are kept.
        SetWindowLongPtr(window, GwlExStyle, GetWindowLongPtr(window, GwlExStyle) | WsExLayered | WsExTransparent);
        // Alpha 255 keeps the window fully opaque; a layered window is not drawn until its
        // attributes are set.
        SetLayeredWindowAttributes(window, 0, 255, LwaAlpha);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")]
    internal static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")]
    internal static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint window);
    [DllImport("user32.dll")]
    internal static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")]
    internal static extern nint GetWindow(nint window, uint command);
}
