using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using DORVIDEX.Local;
using DORVIDEX.Live.Contracts;
using System.Net;
using System.Text.Json;

namespace DORVIDEX.Hud.Tool;

/// <summary>Settings for the loopback-only synthetic-data service and panel for a local package.</summary>
/// <param name="Folder">Local HUD folder.</param>
/// <param name="Port">Loopback port.</param>
/// <param name="Fixture">Optional synthetic data.</param>
public sealed record HudDevelopmentSettings(string Folder, int Port = 0, HudFixture? Fixture = null);

/// <summary>Starts an isolated loopback Kestrel instance serving the HUD preview.</summary>
public static class HudDevelopmentHost
{
    /// <summary>
    /// Name of the HttpOnly cookie that carries the per-run access value created in Build.
    /// </summary>
    private const string Cookie = "dorvidex-hud-development";

    /// <summary>
    /// Blocks until Ctrl+C, a "stop" command or the token ends the host. The app is disposed even
    /// when startup fails.
    /// </summary>
    public static async Task RunAsync(HudDevelopmentSettings settings, InstalledHud package, CancellationToken token)
    {
        WebApplication app = Build(settings, package);
        try
        {
            await app.StartAsync(token);
            // Listen is called only once, so Urls holds a single address; with port 0 it shows the
            // port the operating system picked.
            Console.WriteLine($"Development preview: {app.Urls.Single()}/");
            Console.WriteLine("Synthetic data only. Refresh the HUD after editing files. Ctrl+C stops this server.");
            await app.WaitForShutdownAsync(token);
        }
        finally { await app.DisposeAsync(); }
    }

    public static WebApplication Build(HudDevelopmentSettings settings, InstalledHud package)
    {
        // Accepts 0 (any free port) or 1024–65535, except 5085, which the message reserves for
        // dorviDex itself.
        if (settings.Port == 5085 || settings.Port is not (0 or >= 1024 and <= 65535))
            throw new ArgumentException("Choose a free development port other than dorviDex's port 5085.");
        if (settings.Fixture is { } selected) HudFixture.Validate(selected);
        // The fixture and folder checks run before anything is built, so bad input fails without
        // opening a port.
        HudToolApplication.RejectLinks(settings.Folder);
        // The path is made absolute so that the prefix test in the file route compares normalized
        // paths.
        string root = Path.GetFullPath(Path.Combine(settings.Folder, "wwwroot"));
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [], ApplicationName = typeof(HudDevelopmentHost).Assembly.FullName!
        });
        builder.WebHost.UseKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, settings.Port);
            // Caps request bodies, including dev command payloads, at 64 KiB.
            options.Limits.MaxRequestBodySize = 65_536;
        });
        builder.Logging.ClearProviders();
        // A single simulator instance is shared by the worker, the hubs and the command route.
        builder.Services.AddSingleton(new HudSimulator(package, settings.Fixture));
        builder.Services.AddHostedService<SimulatorWorker>();
        // Hub payloads use camelCase property names.
        builder.Services.AddSignalR().AddJsonProtocol(options =>
            options.PayloadSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase);
        WebApplication app = builder.Build();
        // A fresh random value is created on each Build, so a cookie from an earlier run is
        // rejected.
        string access = Guid.NewGuid().ToString("N");
        app.Use(async (context, next) =>
        {
            // Allow only this exact origin; 127.0.0.1 and localhost remain distinct identities.
            HostString host = context.Request.Host;
            string browserOrigin = context.Request.Headers.Origin.ToString();
            if (context.Connection.RemoteIpAddress is not { } peer || !IPAddress.IsLoopback(peer) ||
                host.Host != "127.0.0.1" || (browserOrigin.Length > 0 && browserOrigin != $"http://{host}"))
            { context.Response.StatusCode = 403; return; }
            // no-store makes a browser refresh fetch edited files again instead of cached copies.
            context.Response.Headers.CacheControl = "no-store";
            // The cookie is issued before routing, on the preview page and on the package's
            // session call, so both can later open hub connections.
            if (context.Request.Path == "/" || context.Request.Path == "/hud-browser/session")
                context.Response.Cookies.Append(Cookie, access, new Microsoft.AspNetCore.Http.CookieOptions { HttpOnly = true, SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict, Path = "/" });
            // Hub and dev routes need the matching cookie. Dev POSTs also need the X-DORVIDEX-DEV
            // header, which the preview page's fetch sends.
            if (context.Request.Path.StartsWithSegments("/hud-live") || context.Request.Path.StartsWithSegments("/__dev"))
                if (context.Request.Cookies[Cookie] != access || (context.Request.Method == "POST" &&
                    context.Request.Path.StartsWithSegments("/__dev") && context.Request.Headers["X-DORVIDEX-DEV"] != "1"))
                { context.Response.StatusCode = 403; return; }
            await next();
        });
        // Requires X-DORVIDEX-HUD: 1. The id and version headers are optional, but when they are
        // sent they must equal the manifest's values.
        app.MapPost("/hud-browser/session", (HttpContext context) =>
        {
            // A same-origin package must opt in before the host exposes recording or panel capabilities.
            if (context.Request.Headers["X-DORVIDEX-HUD"] != "1" ||
                (context.Request.Headers["X-DORVIDEX-HUD-Id"].Count > 0 &&
                    context.Request.Headers["X-DORVIDEX-HUD-Id"] != package.Manifest.Id) ||
                (context.Request.Headers["X-DORVIDEX-HUD-Version"].Count > 0 &&
                    context.Request.Headers["X-DORVIDEX-HUD-Version"] != package.Manifest.Version))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // A successful call answers 204 with the compatibility level and a comma-joined
            // feature list.
            context.Response.Headers["X-DORVIDEX-HUD-Compatibility"] = "1";
            context.Response.Headers["X-DORVIDEX-HUD-Features"] = string.Join(",", HudCompatibility.SupportedFeatures);
            return Results.NoContent();
        });
        app.MapGet("/hud-browser/clock", () => Results.Json(new { serverTime = DateTimeOffset.UtcNow }));
        app.MapGet("/hud-browser/sdk-bootstrap.js", () =>
        {
            // The bootstrap script is read from the tool's install directory, not the package, and
            // a problem response is returned when it is absent.
            string file = Path.Combine(AppContext.BaseDirectory, "javascript", "hud-browser-bootstrap.js");
            return File.Exists(file) ? Results.File(file, "text/javascript") :
                Results.Problem("SDK bootstrap asset missing. Rebuild or reinstall DORVIDEX.Hud.Tool.");
        });
        // The v3 session hub and the recordings hub allow only WebSockets; the v2 game hub and the
        // panels hub keep the default transports.
        app.MapHub<DevelopmentSessionHub>("/hud-live/v3", options => options.Transports = HttpTransportType.WebSockets);
        app.MapHub<DevelopmentGameHub>("/hud-live/v2");
        app.MapHub<DevelopmentPanelHub>("/hud-live/panels");
        app.MapHub<DevelopmentRecordingHub>("/hud-live/recordings", o => o.Transports = HttpTransportType.WebSockets);
        app.MapGet("/", () => Results.Content(Preview(package), "text/html"));
        // Only the loaded package's id redirects to its URL path; any other id gets 404.
        app.MapGet("/huds/{id}/", (string id) =>
            id == package.Manifest.Id ? Results.Redirect($"/{package.UrlPath}") : Results.NotFound());
        app.MapPost("/__dev/command", (DevCommand command, HudSimulator simulator,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
        {
            try
            {
                // "stop" shuts the whole host down. Every other kind goes to the simulator, and
                // its argument or data errors become a 400 carrying the message that the preview
                // page displays.
                if (command.Kind == "stop") lifetime.StopApplication();
                else simulator.Command(command);
                return Results.NoContent();
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
            { return Results.BadRequest(new { error = exception.Message }); }
        });
        // Uses the default extension map, with .wasm and .dat set explicitly.
        var contentTypes = new FileExtensionContentTypeProvider();
        contentTypes.Mappings[".wasm"] = "application/wasm";
        contentTypes.Mappings[".dat"] = "application/octet-stream";
        app.MapGet("/hud-packages/{id}/{version}/{**path}",
            async (HttpContext context, string id, string version, string? path) =>
        {
            // Only the package's exact id and version are served; any other pair gets 404.
            if (id != package.Manifest.Id || version != package.Manifest.Version)
            { context.Response.StatusCode = 404; return; }
            path = string.IsNullOrEmpty(path) ? package.Manifest.EntryPoint : path;
            // Backslashes and "." or ".." segments are refused before any file path is built.
            if (path.Contains('\\') || path.Split('/').Any(part => part == ".." || part == "."))
            { context.Response.StatusCode = 404; return; }
            string file = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            // Requiring root plus a separator blocks sibling folders such as "wwwroot2" as well as
            // paths that climb above root.
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { context.Response.StatusCode = 404; return; }
            // A missing file falls back to the entry point when the path is a declared subview
            // route, or, for blazor-wasm, any path without an extension. This lets client-side
            // routes load the app shell.
            if (!File.Exists(file) && (package.Manifest.Subviews.Any(view => view.Route == path) ||
                package.Manifest.Runtime == "blazor-wasm" && !Path.HasExtension(path)))
                file = Path.Combine(root, package.Manifest.EntryPoint);
            // A reparse point anywhere from the file up to root gives 404.
            if (!File.Exists(file) || HasLink(root, file))
            { context.Response.StatusCode = 404; return; }
            // The check compares file names only. A matching file is rewritten with the injected
            // tags instead of being streamed.
            if (Path.GetFileName(file) == package.Manifest.EntryPoint)
            {
                string body = await File.ReadAllTextAsync(file, context.RequestAborted);
                // The route list starts with "" for the main view, followed by each subview route.
                string routes = JsonSerializer.Serialize(new[] { "" }.Concat(package.Manifest.Subviews.Select(view => view.Route)));
                string injection = $"<base href='/{System.Text.Encodings.Web.HtmlEncoder.Default.Encode(package.UrlPath)}'>" +
                    $"<script src='/hud-browser/sdk-bootstrap.js' data-hud-id='{System.Text.Encodings.Web.HtmlEncoder.Default.Encode(id)}'" +
                    $" data-hud-version='{System.Text.Encodings.Web.HtmlEncoder.Default.Encode(version)}'" +
                    $" data-hud-routes='{System.Text.Encodings.Web.HtmlEncoder.Default.Encode(routes)}'></script>";
                // Existing base tags are removed so that only the injected one, which points at
                // the package URL path, applies.
                body = System.Text.RegularExpressions.Regex.Replace(body, "<base\\b[^>]*>", "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                int head = body.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
                int end = head < 0 ? -1 : body.IndexOf('>', head);
                // The injection goes right after the closing bracket of the first "<head" tag;
                // when there is no head tag, it is prepended to the document.
                body = end >= 0 ? body.Insert(end + 1, injection) : injection + body;
                context.Response.ContentType = "text/html";
                await context.Response.WriteAsync(body, context.RequestAborted);
                return;
            }
            // Extensions the map does not know are sent as application/octet-stream.
            context.Response.ContentType = contentTypes.TryGetContentType(file, out string? type) ? type : "application/octet-stream";
            await context.Response.SendFileAsync(file, context.RequestAborted);
        });
        return app;
    }

    /// <summary>
    /// Walks from the file up through each parent while the path is at least as long as root, so
    /// root itself is also checked. For root /a/wwwroot and file /a/wwwroot/js/x.js, it tests x.js,
    /// js and wwwroot.
    /// </summary>
    private static bool HasLink(string root, string file)
    {
        for (string item = file; item.Length >= root.Length; item = Path.GetDirectoryName(item)!)
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }

    /// <summary>
    /// Builds the preview page by replacing the IDENTITY and PANEL placeholders with JSON. The
    /// replacement is ordinal, so words such as "Panel" and "panel" elsewhere in the markup are
    /// left alone.
    /// </summary>
    private static string Preview(InstalledHud package)
    {
        // Routes begin with "" for the main view, matching the injected route list and the page's
        // view selector, which labels that entry Main.
        var identity = new { id = package.Manifest.Id, version = package.Manifest.Version,
            routes = new[] { "" }.Concat(package.Manifest.Subviews.Select(view => view.Route)).ToArray() };
        string identityJson = JsonSerializer.Serialize(identity);
        string panel = JsonSerializer.Serialize(package.Panel, HudFixture.Json);
        // The page script accepts messages only from its own iframe, on the same origin, with
        // matching id and version. It answers each ready message with a hello that carries a new
        // document revision. It follows a view only when the view names a known route, carries
        // that revision, and is not older than the last state seen from the same instance.
        return """
<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>dorviDex HUD development</title>
<style>body{margin:0;background:#15202b;color:#fff;font:15px system-ui}header{padding:16px;display:flex;gap:12px;align-items:center;flex-wrap:wrap}h1{font-size:18px;margin:0}button,input,select,textarea{font:inherit;padding:8px;border-radius:5px}button{cursor:pointer}details{padding:12px 16px}label{display:inline-flex;gap:8px;align-items:center;margin:5px}textarea{width:min(95%,600px);height:80px}iframe{width:100%;height:calc(100vh - 200px);border:0;background:repeating-conic-gradient(#26313c 0% 25%,#202a35 0% 50%) 0/24px 24px}#error{color:#ffbdbd;padding:0 16px}#panel{display:flex;flex-wrap:wrap}</style></head><body>
<header><h1>dorviDex HUD preview</h1><span>Synthetic data · development only</span><button id="pause">Pause</button><button id="resume">Resume</button><button id="step">Next state</button><button id="reconnect">Test reconnect</button><button id="refresh">Refresh HUD</button><label>View <select id="view"></select></label></header>
<details><summary>Panel and display options</summary><div id="panel"></div><label>Options JSON</label><br><textarea id="options">{}</textarea><button id="applyOptions">Apply options</button></details><p id="error" role="alert"></p><iframe id="hud" title="HUD preview"></iframe>
<script>
const identity=IDENTITY,panel=PANEL,frame=document.getElementById('hud'),error=document.getElementById('error');
const base='/hud-packages/'+identity.id+'/'+identity.version+'/',query=new URLSearchParams(location.search).get('diagnostics')==='1'?'?diagnostics=1':'';frame.src=base+query;
async function command(value){error.textContent='';try{const response=await fetch('/__dev/command',{method:'POST',headers:{'Content-Type':'application/json','X-DORVIDEX-DEV':'1'},body:JSON.stringify(value)});if(!response.ok)throw Error((await response.json()).error||response.statusText)}catch(e){error.textContent=e.message}}
for(const name of ['pause','resume','step','reconnect'])document.getElementById(name).onclick=()=>command({kind:name});
document.getElementById('refresh').onclick=()=>frame.src=base+document.getElementById('view').value+query;
const view=document.getElementById('view');for(const route of identity.routes)view.add(new Option(route||'Main',route));view.onchange=()=>command({kind:'view',route:view.value});
document.getElementById('applyOptions').onclick=()=>{try{command({kind:'options',options:JSON.parse(document.getElementById('options').value)})}catch(e){error.textContent=e.message}};
const fields={};for(const section of panel)for(const field of section.inputs){const label=document.createElement('label');label.append(document.createTextNode(section.label+' · '+field.label+' '));let input;if(field.type==='action'){for(const choice of field.values||[{name:'',label:field.label}]){const button=document.createElement('button');button.textContent=choice.label;button.onclick=()=>command({kind:'action',section:section.name,name:field.name,value:choice.name});label.append(button)}}else{input=document.createElement(field.type==='select'?'select':'input');input.type=field.type==='checkbox'?'checkbox':'text';if(field.type==='select')for(const choice of field.values||[])input.add(new Option(choice.label,choice.name));input.onchange=()=>{(fields[section.name]??={})[field.name]=input.type==='checkbox'?input.checked:input.value;command({kind:'panel',values:fields})};label.append(input)}document.getElementById('panel').append(label)}
// The production bridge pins package/frame/document identity before following a view.
let documentRevision=0,lastView=null;window.addEventListener('message',event=>{const value=event.data;if(event.origin!==location.origin||event.source!==frame.contentWindow||value?.id!==identity.id||value?.version!==identity.version)return;if(value.type==='dorvidex-hud-manager-ready-v3'){frame.contentWindow.postMessage({type:'dorvidex-hud-manager-hello-v3',id:identity.id,version:identity.version,documentRevision:++documentRevision},location.origin);return}if(value.type!=='dorvidex-hud-manager-view-v3'||value.documentRevision!==documentRevision)return;const state=value.state;if(!state||!identity.routes.includes(state.route)||!Number.isSafeInteger(state.revision)||state.revision<0||typeof state.instanceId!=='string'||!state.instanceId)return;if(lastView?.instanceId===state.instanceId&&state.revision<lastView.revision)return;lastView=state;view.value=state.route;if(new URL(frame.src).pathname!==base+state.route)frame.src=base+state.route+query});
</script></body></html>
"""
        .Replace("IDENTITY", identityJson, StringComparison.Ordinal)
        .Replace("PANEL", panel, StringComparison.Ordinal);
    }
}
