namespace DORVIDEX.Maui;

/// <summary>
/// The application as plain MAUI builds it (its WinUI window handling in App.xaml.cs is left out):
/// it opens the main window, and the overlay and then the runtime stop when that window goes.
/// </summary>
public sealed class App(LocalRuntime runtime, DesktopOverlay overlay) : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "dorviDex — priravio's Observer Utility",
            Width = 1500, Height = 950, MinimumWidth = 320, MinimumHeight = 480,
        };
        window.Destroying += async (_, _) =>
        {
            try
            {
                try { await overlay.StopAsync(); }
                finally { await runtime.DisposeAsync(); }
            }
            catch (Exception) { /* the process exits right away */ }
        };
        return window;
    }
}
