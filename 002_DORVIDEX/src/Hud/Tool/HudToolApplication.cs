/*
 * Runs the HUD SDK command line: RunAsync dispatches on the first argument to scaffold a starter
 * project, start the development server, create or check fixture files, validate, pack or
 * normalize a package, or print generated types. Validate and pack share one path. A folder is
 * checked for hud.json, wwwroot and links, then zipped into a scratch directory. Validate installs
 * that archive into a package store rooted in the same scratch directory. Pack stamps the
 * archive's manifest and copies it to an output path that must not already exist. Every failure is
 * raised as an exception, so a returned 0 means the command finished.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORVIDEX.Local;

namespace DORVIDEX.Hud.Tool;

public static partial class HudToolApplication
{
    /// <summary>
    /// The raw string literal drops indentation up to the column of its closing quotes, so the
    /// printed lines start flush left.
    /// </summary>
    public const string Help = """
                               dorviDex HUD SDK
                               dorvidex-hud init <web|blazor> <new-folder> --id <hud-id> [--name <name>] [--api-version <2|3>]
                               dorvidex-hud dev <folder-with-hud.json-and-wwwroot> [--port <0|1024..65535>] [--fixture <file.json>]
                               dorvidex-hud fixtures create <new-file.json>
                               dorvidex-hud fixtures validate <file.json>
                               dorvidex-hud validate <folder-or-archive>
                               dorvidex-hud pack <folder-with-hud.json-and-wwwroot> <new-output.souhud>
                               dorvidex-hud normalize <LHM.zip> <new-output.souhud>
                               dorvidex-hud types <javascript-folder>

                               New HUDs use API v3 and one SDK-managed SignalR session. --api-version 2 selects the legacy client.
                               dev serves synthetic data on its own loopback port; dorviDex and CS2 do not need to be running.
                               For Blazor, publish first: dotnet publish -c Release -o publish; dorvidex-hud dev publish
                               Use Ctrl+C to stop the development server. Files and installed HUDs are never changed by dev.
                               """;

    /// <summary>
    /// Commands that take a fixed number of arguments check it in their when guard, so a wrong
    /// count falls through to default; for example "validate a b" reaches the Invalid command
    /// exception rather than a validate-specific message.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken = default)
    {
        if (args.Length == 0)
        {
            throw new ArgumentException("Missing command. Run 'dorvidex-hud --help'.");
        }

        switch (args[0])
        {
            case "init":
                Initialize(args);
                break;
            case "dev":
                var development = ParseDev(args);
                Console.WriteLine($"Starting development server for {development.Folder}. Press Ctrl+C to stop.");
                await HudDevelopmentServer.RunAsync(
                    development,
                    value => Console.WriteLine($"Open {value} in a browser."),
                    cancellationToken);
                break;
            case "fixtures" when args.Length == 3 && args[1] == "create":
                CopyNew(Path.Combine(AppContext.BaseDirectory, "hud-fixture.json"), args[2]);
                break;
            case "fixtures" when args.Length == 3 && args[1] == "validate":
                HudFixture.Validate(HudFixture.Read(args[2]));
                break;
            case "validate" when args.Length == 2:
                // Install and Report both run inside the using block, so they finish before the
                // temporary directory is disposed.
                using (var temporary = new TemporaryDirectory())
                {
                    Report(Install(args[1], temporary.Path));
                }
                break;
            case "pack" when args.Length == 3:
                using (var temporary = new TemporaryDirectory())
                {
                    // Only pack passes stamp: true, so validate checks hud.json exactly as
                    // written, while pack rewrites it inside the archive.
                    var archive = CreateArchive(args[1], temporary.Path, stamp: true);
                    CopyNew(archive, args[2]);
                }
                break;
            case "normalize" when args.Length == 3:
                // Runs before the temporary directory is created, so a bad output path fails
                // before any normalization work.
                EnsureOutputOutside(args[1], args[2]);
                using (var temporary = new TemporaryDirectory())
                {
                    CopyNew(new HudNormalizer().Normalize(args[1], temporary.Path, default).Path, args[2]);
                }
                break;
            case "types" when args.Length == 2:
                Console.WriteLine(new HudTypeGenerator().Write(args[1]));
                break;
            default:
                throw new ArgumentException("Invalid command. Run 'dorvidex-hud --help'.");
        }
        return 0;
    }


    /// <summary>
    /// Every check runs before the server starts, including reading the fixture. A bad --port or
    /// fixture therefore fails at once. Examples: "--port 0" asks for a free port; "--port 80"
    /// fails the 1024 minimum; "--port abc" fails int.TryParse.
    /// </summary>
    private static HudDevelopmentSettings ParseDev(string[] args)
    {
        if (args.Length < 2)
        {
            throw new ArgumentException("dev requires the folder containing hud.json and wwwroot. Run 'dorvidex-hud --help'.");
        }

        var options = Options(args, 2, "--port", "--fixture");
        var port = 0;
        if (options.TryGetValue("--port", out var value) && (!int.TryParse(value, out port) || port != 0 && port is < 1024 or > 65535))
        {
            throw new ArgumentException("--port must be 0 (a free port) or between 1024 and 65535.");
        }
        // 5085 passes the range check, so it needs its own test to keep dev off dorviDex's port.
        if (port == 5085)
        {
            throw new ArgumentException("Port 5085 belongs to dorviDex. Choose another port or omit --port for a free port.");
        }
        var folder = Path.GetFullPath(args[1]);
        if (!Directory.Exists(folder))
        {
            throw new ArgumentException($"HUD folder not found: {folder}. For Blazor, publish the project first.");
        }
        return new HudDevelopmentSettings(
            folder,
            port,
            options.TryGetValue("--fixture", out var fixture) ? HudFixture.Read(fixture) : null);
    }

    /// <summary>
    /// Every argument is validated before the output folder is created. After that point, any
    /// failure deletes the folder again. The template folder is the kind, plus "-v2" for API 2; for
    /// example "init blazor x --id a --api-version 2" reads templates/blazor-v2.
    /// </summary>
    private static void Initialize(string[] args)
    {
        if (args.Length < 3 || args[1] is not ("web" or "blazor"))
        {
            throw new ArgumentException("Use 'dorvidex-hud init web <new-folder> --id <hud-id>' or 'dorvidex-hud init blazor <new-folder> --id <hud-id>'.");
        }
        var options = Options(args, 3, "--id", "--name", "--api-version");
        if (!options.TryGetValue("--id", out var identity) || !HudId().IsMatch(identity))
        {
            throw new ArgumentException("--id is required: start with a lowercase letter, then lowercase letters, digits or hyphens; at most 64 characters.");
        }
        var apiVersion = options.GetValueOrDefault("--api-version", "3");
        if (apiVersion is not ("2" or "3"))
        {
            throw new ArgumentException("--api-version must be 2 or 3.");
        }
        var output = Path.GetFullPath(args[2]);
        if (Directory.Exists(output) || File.Exists(output))
        {
            throw new IOException($"Output already exists: {output}. Choose a new folder.");
        }
        // Without --name, the last segment of the output path is used; for example a path ending
        // in "my-hud" gives the name "my-hud".
        var name = options.GetValueOrDefault("--name", Path.GetFileName(output));
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100)
        {
            throw new ArgumentException("--name must contain 1..100 characters.");
        }
        var templates = Path.Combine(AppContext.BaseDirectory, "templates", args[1] + (apiVersion == "2" ? "-v2" : ""));
        if (!Directory.Exists(templates))
        {
            throw new IOException("Starter files are missing from this tool installation. Reinstall DORVIDEX.Hud.Tool.");
        }
        Directory.CreateDirectory(output);
        try
        {
            foreach (var file in Directory.EnumerateFiles(templates, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(templates, file);
                var parts = relative.Split(Path.DirectorySeparatorChar);
                // Template-engine metadata and build output are skipped at any depth, not only at
                // the top level.
                if (parts.Any(part => part is ".template.config" or "bin" or "obj"))
                {
                    continue;
                }
                var destination = Path.Combine(output, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Only file contents are rewritten; file and folder names are copied unchanged.
                var content = File.ReadAllText(file).Replace("DORVIDEXHudTemplate", "Hud", StringComparison.Ordinal);
                if (Path.GetFileName(file) == "hud.json")
                {
                    // hud.json is parsed as a key map so id and name can be replaced while every
                    // other key is kept; the result is written back indented.
                    var manifest = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(content);
                    manifest!["id"] = JsonSerializer.SerializeToElement(identity);
                    manifest["name"] = JsonSerializer.SerializeToElement(name);
                    content = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
                }
                else
                {
                    content = content
                        .Replace("SDK Web Example", name, StringComparison.Ordinal)
                        .Replace("SDK Blazor Example", name, StringComparison.Ordinal);
                }
                // UTF-8 without a byte-order mark.
                File.WriteAllText(destination, content, new UTF8Encoding(false));
            }
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SDK-LICENSE"), Path.Combine(output, "LICENSE"));
            if (args[1] == "web")
            {
                // Web projects get the JavaScript SDK under wwwroot/sdk, where StampArchive later
                // looks for sdk/package.json.
                CopyTree(Path.Combine(AppContext.BaseDirectory, "javascript"), Path.Combine(output, "wwwroot", "sdk"));
            }
        }
        catch
        {
            // The output path was checked not to exist before it was created, so the recursive
            // delete removes only what this method created.
            Directory.Delete(output, recursive: true);
            throw;
        }
        Console.WriteLine($"Created {name} (API {apiVersion}): {output}");
        Console.WriteLine(args[1] == "web"
            ? $"Next: dorvidex-hud dev \"{output}\""
            : $"Next: dotnet publish \"{Path.Combine(output, "Hud.csproj")}\" -c Release -o \"{Path.Combine(output, "publish")}\"");
    }

    /// <summary>
    /// Arguments from start onward are read as flag/value pairs. A flag must be in accepted,
    /// compared case-sensitively. It must have a following value that does not begin with "--", and
    /// it may appear only once. Example: "dev hud --port" fails because --port has no value, and a
    /// stray positional argument fails as an unknown option.
    /// </summary>
    private static Dictionary<string, string> Options(string[] args, int start, params string[] accepted)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = start; index < args.Length; index += 2)
        {
            if (!accepted.Contains(args[index], StringComparer.Ordinal) || index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal) || !options.TryAdd(args[index], args[index + 1]))
            {
                throw new ArgumentException($"Unknown, repeated or incomplete option '{args[index]}'. Run 'dorvidex-hud --help'.");
            }
        }
        return options;
    }

    /// <summary>
    /// File.Copy is called without overwrite, so an existing target file raises an exception.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    internal static string Temporary()
    {
        // The "N" format gives 32 hex digits without hyphens, so every call gets a fresh directory
        // name; the caller must delete it.
        var path = Path.Combine(Path.GetTempPath(), "dorvidex-hud-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A folder is zipped into temporary first; any other path is treated as an archive. Folders
    /// are not stamped here, so the manifest is validated as the author wrote it.
    /// </summary>
    internal static InstalledHud Install(string source, string temporary)
    {
        return PackageStore(temporary).Install(
            Directory.Exists(source) ? CreateArchive(source, temporary) : Path.GetFullPath(source),
            null,
            default);
    }

    private static HudPackageStore PackageStore(string temporary) =>
        new(temporary, new HudCompatibility(null, null));

    /// <summary>
    /// hud.json and wwwroot are required before zipping, and links are rejected first, so linked
    /// content never reaches the archive. The archive always has the name source.zip, so each
    /// temporary directory can hold only one. ZipFile.CreateFromDirectory throws if the file
    /// already exists.
    /// </summary>
    private static string CreateArchive(string source, string temporary, bool stamp = false)
    {
        source = Path.GetFullPath(source);
        if (!File.Exists(Path.Combine(source, "hud.json")))
        {
            throw new InvalidDataException($"hud.json not found in {source}. For Blazor, use the publish folder.");
        }
        if (!Directory.Exists(Path.Combine(source, "wwwroot")))
        {
            throw new InvalidDataException($"wwwroot not found in {source}. For Blazor, publish the project first.");
        }
        RejectLinks(source);
        var archive = Path.Combine(temporary, "source.zip");
        // The base folder itself is not included, so hud.json sits at the archive root, where
        // StampArchive looks it up by name.
        ZipFile.CreateFromDirectory(source, archive);
        if (stamp)
        {
            StampArchive(archive);
        }
        return archive;
    }

    /// <summary>
    /// The archive is opened in update mode and its manifest is rewritten. LHM packages are
    /// refused. The SDK version is read from a file that depends on the runtime and checked against
    /// any declared sdkVersion. Then formatVersion, sdkVersion and, when absent, default
    /// requirements are written.
    /// </summary>
    private static void StampArchive(string archive)
    {
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Update);
        // CreateArchive already required hud.json at the folder root, so the entry exists.
        var manifest = zip.GetEntry("hud.json")!;
        // Length is the uncompressed size, capped at 16 KiB before the entry is read into memory.
        if (manifest.Length > 16 * 1024)
        {
            throw new InvalidDataException("hud.json is too large.");
        }
        Dictionary<string, JsonElement>? data;
        using (var reader = new StreamReader(manifest.Open()))
        {
            data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reader.ReadToEnd())
                ?? throw new InvalidDataException("Invalid hud.json.");
        }
        // GetString throws if runtime is present but not a JSON string.
        if (!data.TryGetValue("runtime", out var runtimeValue) || runtimeValue.GetString() == "lhm")
        {
            throw new InvalidDataException("Use normalize for foreign LHM/JT packages; they do not embed the dorviDex SDK.");
        }
        string? sdkVersion = null;
        // A blazor-wasm publish carries a plain-text version file. Every other runtime must carry
        // wwwroot/sdk/package.json, whose "version" property is read.
        var sdkManifest = zip.GetEntry(runtimeValue.GetString() == "blazor-wasm" ? "wwwroot/dorvidex-hud-sdk.version" : "wwwroot/sdk/package.json");
        if (sdkManifest == null || sdkManifest.Length > 16 * 1024)
        {
            throw new InvalidDataException("Embedded SDK version missing. Copy the complete JavaScript SDK to wwwroot/sdk, or publish with the current DORVIDEX.Hud.Sdk package.");
        }
        using (var reader = new StreamReader(sdkManifest.Open()))
        {
            var text = reader.ReadToEnd();
            if (runtimeValue.GetString() == "blazor-wasm")
            {
                sdkVersion = text.Trim();
            }
            else
            using (var document = JsonDocument.Parse(text))
            {
                if (document.RootElement.TryGetProperty("version", out var property))
                {
                    sdkVersion = property.GetString();
                }
            }
        }
        if (!HudCompatibility.ValidVersion(sdkVersion))
        {
            throw new InvalidDataException("Invalid embedded SDK version.");
        }
        // A declared sdkVersion is optional, but when present it must equal the embedded one
        // exactly; it is then written back anyway.
        if (data.TryGetValue("sdkVersion", out var declared) && declared.GetString() != sdkVersion)
        {
            throw new InvalidDataException("hud.json sdkVersion differs from the embedded SDK. Update the declaration or rebuild with the intended SDK.");
        }
        if (!data.TryGetValue("apiVersion", out var api) || !api.TryGetInt32(out var apiVersion))
        {
            throw new InvalidDataException("apiVersion is required.");
        }
        data["formatVersion"] = JsonSerializer.SerializeToElement(2);
        data["sdkVersion"] = JsonSerializer.SerializeToElement(sdkVersion);
        if (!data.ContainsKey("requirements"))
        {
            // An existing requirements block is left untouched. Example: apiVersion 2 gives
            // host.compatibility.v1 and game.v2, while 3 adds session.v3. Web defaults give
            // camelCase property names.
            data["requirements"] = JsonSerializer.SerializeToElement(new HudRequirements
            {
                RequiredFeatures = apiVersion == 3
                    ? ["host.compatibility.v1", "game.v3", "session.v3"]
                    : ["host.compatibility.v1", "game.v" + apiVersion],
                OptionalFeatures = []
            }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        // The entry is deleted and created again because an entry's content cannot be rewritten in
        // place. The writer is declared after zip, so it is disposed first and its text is flushed
        // into the entry before the archive is saved.
        manifest!.Delete();
        using var writer = new StreamWriter(zip.CreateEntry("hud.json").Open(), new UTF8Encoding(false));
        writer.Write(JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The root is checked before it is walked. A linked directory throws before Directory.Exists
    /// is reached, so recursion only enters real directories.
    /// </summary>
    internal static void RejectLinks(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("HUD folders must not contain links.");
        }
        foreach (var item in Directory.EnumerateFileSystemEntries(path))
        {
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("HUD folders must not contain links.");
            }
            if (Directory.Exists(item))
            {
                RejectLinks(item);
            }
        }
    }

    private static void EnsureOutputOutside(string source, string output)
    {
        var root = Path.GetFullPath(output);
        var sourceRoot = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        // A trailing separator is added before comparing, so an output in "hud2" is not taken as
        // inside "hud". The comparison ignores case; for example "C:\Hud\out.souhud" counts as
        // inside "c:\hud".
        if (root.StartsWith(sourceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Write the package outside its source folder.");
        }
        EnsureNewFile(output);
    }

    private static void EnsureNewFile(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException($"Output already exists: {Path.GetFullPath(path)}. Choose a new output path.");
        }
    }

    /// <summary>
    /// Parent folders are created as needed, and the absolute target path is printed once the copy
    /// succeeds.
    /// </summary>
    private static void CopyNew(string source, string target)
    {
        EnsureNewFile(target);
        target = Path.GetFullPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target);
        Console.WriteLine(target);
    }

    private static void Report(InstalledHud package)
    {
        // A manifest without an SDK version is reported as "foreign format".
        Console.WriteLine($"Valid: {package.Manifest.Id} {package.Manifest.Version} ({package.Manifest.Runtime}, API {package.Manifest.ApiVersion}, SDK {package.Manifest.SdkVersion ?? "foreign format"})");
    }

    /// <summary>
    /// Allows 1 to 64 characters: "my-hud" matches, while "1hud" and "My-hud" do not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex HudId();
}
