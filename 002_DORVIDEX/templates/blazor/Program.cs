/*
 * Boots the WebAssembly HUD template with its full runtime: App mounts on #app, and singletons are
 * registered for a HudClient on the host's base address, a HudSession typed to HudOptions, two
 * clocks, performance metrics and HudBrowserRuntime before the host runs.
 */
using DORVIDEXHudTemplate;
using DORVIDEX.Hud.Sdk;
using DORVIDEX.Hud.Sdk.Blazor;
using DORVIDEX.Hud.Sdk.Diagnostics;
using DORVIDEX.Live.Contracts;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
var address = new Uri(builder.HostEnvironment.BaseAddress);
builder.Services.AddSingleton(new HudClient(new HttpClient { BaseAddress = address }, address));
// The factory runs on first resolution, so the session reuses the one HudClient registered above
// and is given HudJson.Default.HudOptions.
builder.Services.AddSingleton(services => new HudSession<HudOptions>(services.GetRequiredService<HudClient>(), HudJson.Default.HudOptions));
builder.Services.AddSingleton(new HudClock());
builder.Services.AddSingleton(new HudRenderClock());
builder.Services.AddSingleton(new HudPerformanceMetrics(false));
builder.Services.AddSingleton<HudBrowserRuntime<HudOptions>>();
await builder.Build().RunAsync();
