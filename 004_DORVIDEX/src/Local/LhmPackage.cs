/*
 * Turns an LHM HUD manifest into this app's own package manifest, checks files that are signed
 * with RS256 against a PEM public key shipped in the HUD's wwwroot folder, and rewrites panel
 * definitions. Verify does the signature work for the other methods. ValidateSignedFiles checks
 * every protected file (hud.json, .js and .css) when a key file exists. BrowserContent checks one
 * requested file and returns its signed payload. NormalizePanel gives unlabelled action inputs a
 * label and saves a backup before rewriting the panel.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

internal static class LhmPackage
{
    public static string Manifest(string text, string thumbnail)
    {
        var root = JsonNode.Parse(text)?.AsObject() ?? throw new InvalidDataException(UiText.T("Ungültiges LHM-Manifest."));
        if (root["game"]?.GetValue<string>() != "cs2")
            throw new InvalidDataException(UiText.T("LHM-/JT-Import unterstützt ausschließlich CS2-HUDs."));
        var name = root["name"]?.GetValue<string>() ?? throw new InvalidDataException(UiText.T("HUD-Name fehlt."));
        var version = root["version"]?.GetValue<string>() ?? throw new InvalidDataException(UiText.T("HUD-Version fehlt."));
        // The ID is made by lowercasing the name and turning each run of other characters into a
        // hyphen, so "My HUD v2!" becomes "my-hud-v2". An ID of 59 characters plus the "lhm-"
        // prefix is at most 63.
        var id = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (id.Length is < 1 or > 59)
            throw new InvalidDataException(UiText.T("HUD-Name kann nicht als Paketkennung verwendet werden."));
        return JsonSerializer.Serialize(new HudPackageManifest("lhm-" + id, version, name, 2, "lhm", "index.html") { Logo = thumbnail }, HudPanelSchema.Json);
    }

    public static byte[] Verify(string token, string publicKey, string path)
    {
        byte[] Decode(string part)
        {
            // Only base64url characters are allowed, and an empty segment is rejected.
            if (part.Length == 0 || part.Any(e => !char.IsAsciiLetterOrDigit(e) && e is not '-' and not '_')) throw new FormatException();
            // Padding is added back from the length: 6 characters get two '=', and 8 get none.
            return Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/') + new string('=', (4 - part.Length % 4) % 4));
        }
        try
        {
            var parts = token.Trim().Split('.');
            // A compact token must have exactly three dot-separated parts: header, payload and
            // signature.
            if (parts.Length != 3) throw new FormatException();
            using var header = JsonDocument.Parse(Decode(parts[0]));
            // GetProperty throws KeyNotFoundException when "alg" is missing, and the catch below
            // handles it. Headers with "crit" or "b64" are refused outright.
            if (header.RootElement.ValueKind != JsonValueKind.Object || header.RootElement.GetProperty("alg").GetString() != "RS256" || header.RootElement.TryGetProperty("crit", out _) || header.RootElement.TryGetProperty("b64", out _)) throw new FormatException();
            // The key text must be at most 16,384 characters, and its first PEM block must have
            // the label PUBLIC KEY.
            if (!(publicKey.Length <= 16_384 && System.Security.Cryptography.PemEncoding.TryFind(publicKey, out var fields) && publicKey.AsSpan(fields.Label).SequenceEqual("PUBLIC KEY".AsSpan()))) throw new FormatException();
            using var key = System.Security.Cryptography.RSA.Create();
            key.ImportFromPem(publicKey);
            // The signature covers the ASCII bytes of "header.payload". Keys under 2048 bits fail
            // even when the signature matches.
            if (key.KeySize < 2048 || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                throw new System.Security.Cryptography.CryptographicException();
            // The decoded payload is the file's real content.
            return Decode(parts[1]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or System.Security.Cryptography.CryptographicException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidDataException(UiText.T("Ungültige LHM-/JT-Signatur oder öffentlicher Schlüssel.") + " (" + path + ")", exception);
        }
    }

    /// <summary>
    /// Paths are relative to wwwroot, so only a hud.json at the root counts.
    /// </summary>
    private static bool ProtectedFile(string path) => path is "hud.json" || Path.GetExtension(path).Equals(".js", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".css", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The key file's size is checked before it is read.
    /// </summary>
    private static string ReadKey(string path) => new FileInfo(path).Length <= 16_384 ? File.ReadAllText(path) : throw new InvalidDataException(UiText.T("Ungültige LHM-/JT-Signatur oder öffentlicher Schlüssel."));

    public static void ValidateSignedFiles(string directory, CancellationToken cancellationToken)
    {
        var root = Path.Combine(directory, "wwwroot");
        var keyPath = Path.Combine(root, "key");
        // Without a key file the HUD counts as unsigned, and no file is checked.
        if (!File.Exists(keyPath)) return;
        var key = ReadKey(keyPath);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(file => ProtectedFile(Path.GetRelativePath(root, file))))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Verify(File.ReadAllText(file), key, Path.GetRelativePath(root, file));
        }
    }

    public static byte[] BrowserContent(InstalledHud package, string file)
    {
        var root = Path.Combine(package.Directory, "wwwroot");
        // Null means there is no signed payload to return: the runtime is not lhm, the file is not
        // protected, or there is no key.
        if (package.Manifest.Runtime != "lhm" || !ProtectedFile(Path.GetRelativePath(root, file))) return null;
        var keyPath = Path.Combine(root, "key");
        return !File.Exists(keyPath) ? null : Verify(File.ReadAllText(file), ReadKey(keyPath), Path.GetFileName(file));
    }

    public static void NormalizePanel(string path)
    {
        if (!File.Exists(path)) return;
        if (new FileInfo(path).Length > 65_536) throw new InvalidDataException(UiText.T("HUD-Panel ist zu groß."));
        var sections = JsonNode.Parse(File.ReadAllText(path))?.AsArray() ?? throw new InvalidDataException(UiText.T("Ungültiges HUD-Panel."));
        foreach (var section in sections)
        {
            var inputs = section?["inputs"]?.AsArray() ?? throw new InvalidDataException(UiText.T("HUD-Panel benötigt Eingabefelder."));
            foreach (var input in inputs) if (input?["label"] is null && input?["type"]?.GetValue<string>() == "action") input["label"] = input["name"]?.DeepClone();
        }
        // With overwrite false, the copy throws if a ".original" backup already exists, so the
        // panel is not rewritten a second time.
        File.Copy(path, path + ".original", false);
        File.WriteAllText(path, sections.ToJsonString());
    }
}
