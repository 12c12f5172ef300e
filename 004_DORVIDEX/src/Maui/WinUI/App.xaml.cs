using Microsoft.UI.Xaml;

namespace DORVIDEX.Maui.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{
		// While the installer holds this global mutex, the app exits at once. If the mutex exists
		// but cannot be opened, it still counts as an installation in progress.
		try { if (System.Threading.Mutex.TryOpenExisting("Global\\dorviDex.Desktop.Installing", out var installation)) { installation.Dispose(); Environment.Exit(0); } }
		catch (UnauthorizedAccessException) { Environment.Exit(0); }
		// If HudLinkActivation.Start returns false, this instance exits before any UI is created.
		if (!HudLinkActivation.Start(Environment.GetCommandLineArgs())) Environment.Exit(0);
		UnhandledException += (_, e) =>
		{
		};
		this.InitializeComponent();
	}
	protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
