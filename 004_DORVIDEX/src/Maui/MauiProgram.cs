/*
 * Builds the MAUI app with a Blazor web view and registers each service as a singleton, so every
 * consumer shares one instance. After the build, a few services are resolved straight away so
 * their constructors run at startup rather than on first use. The runtime's presence task is also
 * started at that point.
 */
using Dorvidex.RemoteBridge;
using DORVIDEX.ApiClient;
using DORVIDEX.Live.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.FileProviders;
using DORVIDEX.Local;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Maui.Updates;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Threading.Channels;
namespace DORVIDEX.Maui;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>();

		builder.Services.AddMauiBlazorWebView();
		builder.Services.AddSingleton<DesktopUpdates>();
			builder.Services.AddSingleton<CloudSession>();
			builder.Services.AddSingleton<CloudMatchImportService>();
			builder.Services.AddSingleton<WorkspaceSync>();
			builder.Services.AddSingleton<CloudHudAccess>();
			builder.Services.AddSingleton<PlayercamCasterBridge>();
			builder.Services.AddSingleton(HudAppLinks.Shared);
			builder.Services.AddSingleton<UserPreferenceSync>();
			// The session gets a function that yields its folder under the default settings
			// directory, not a finished path.
			builder.Services.AddSingleton(_ => new MobileRemoteSession(() => Path.Combine(LocalSettings.DefaultDirectory, "mobile-remote")));
		// This factory resolves its dependencies only when LocalRuntime is first requested, so
		// CastLibraryStore can be registered further down.
		builder.Services.AddSingleton(services =>
		{
			var runtime = new LocalRuntime(
				System.Array.Empty<string>(),
				services.GetRequiredService<CastLibraryStore>(),
				services.GetRequiredService<MobileRemoteSession>());
			return runtime;
		});
		builder.Services.AddSingleton<CastEditorWindows>();
		builder.Services.AddSingleton(new StartupConfigStore(LocalSettings.DefaultDirectory));
		builder.Services.AddSingleton<DesktopOverlay>();
		builder.Services.AddSingleton<MobileHudPreview>();
		builder.Services.AddSingleton(new CastLibraryStore(LocalSettings.DefaultDirectory));


		var app = builder.Build();
		// Resolving MobileHudPreview runs its constructor, which binds its start, capture and stop
		// methods into LocalRuntime. Without this line, that binding would wait until something
		// else requested the preview.
		app.Services.GetRequiredService<DesktopOverlay>();
		app.Services.GetRequiredService<MobileHudPreview>();
		_ = app.Services.GetRequiredService<PlayercamCasterBridge>();
		// The returned task is not awaited, so startup goes on while it runs.
		_ = app.Services.GetRequiredService<LocalRuntime>().StartDiscordPresenceAsync();


		return app;
	}
}
