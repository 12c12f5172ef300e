/*
 * Boots the WebAssembly HUD template: mounts App on the #app element and registers one HudClient
 * whose HttpClient and address both point at the host's base address.
 */
using DORVIDEXHudTemplate;
using DORVIDEX.Hud.Sdk;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
var address = new Uri(builder.HostEnvironment.BaseAddress);
builder.Services.AddSingleton(new HudClient(new HttpClient { BaseAddress = address }, address));
await builder.Build().RunAsync();
