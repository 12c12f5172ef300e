// Stands in for the product's cloud API (api/v1/cloud, system status, the signed update feed) and
// for the playercam exchange a caster joins: account, organisations and their members, workspaces and
// their roles, versioned documents, media, result sources, preferences, HUD catalog and releases,
// the staff screens' accounts and reviews, playercams, match import, all kept in memory.
// Routes under /stub/ are the stand-in's own: they put HUD packages and importable matches in.
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DORVIDEX.Contracts;

namespace CloudStub;

/// <summary>A workspace; its Info's role is replaced by the asking account's (Cloud.Role).</summary>
public sealed class Space(CloudWorkspace info)
{
    public CloudWorkspace Info { get; } = info;
    /// <summary>Roles given in this workspace, by account id.</summary>
    public Dictionary<string, string> Roles { get; } = [];
    public Dictionary<string, CloudDocument> Documents { get; } = [];
    public Dictionary<string, CloudResultSource> Sources { get; } = [];
    public Dictionary<string, byte[]> Media { get; } = [];
    public List<CloudGrant> Grants { get; } = [];
    /// <summary>Match cameras carry their match id; player presets have none.</summary>
    public List<(CloudPlayercam Camera, string? Match)> Cameras { get; } = [];
}

/// <summary>A catalog HUD with its listing texts, media and Discord settings.</summary>
public sealed class HudEntry(CloudHud info)
{
    public CloudHud Info { get; set; } = info;
    public CloudHudDetails Details { get; set; } = new(0, []);
    public Dictionary<Guid, (string Type, byte[] Bytes)> Media { get; } = [];
    public string? Webhook { get; set; }
    public bool Community { get; set; }
    public long DiscordRevision { get; set; }
}

/// <summary>An organisation and its members, by account id.</summary>
public sealed class Org(Guid id, string name)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public Dictionary<string, CloudMember> Members { get; } = [];
}

public sealed class Cloud
{
    public const string KeyId = "stub";
    public object Gate { get; } = new();
    public RSA SigningKey { get; } = RSA.Create(2048);
    public RSA UpdateKey { get; } = RSA.Create(2048);
    public string UserId { get; } = Guid.NewGuid().ToString();
    public string Email { get; }
    public string UpdateVersion { get; }
    public Dictionary<string, DateTimeOffset> Access { get; } = [];
    public Dictionary<string, DateTimeOffset> RefreshTokens { get; } = [];
    public Org Organization { get; } = new(Guid.NewGuid(), "Stub-Organisation");
    public List<Org> Orgs { get; }
    public List<Space> Spaces { get; }
    /// <summary>Every account, the signed-in one (staff, a trusted creator) first.</summary>
    public Dictionary<string, CloudAccount> Accounts { get; } = [];
    public CloudDocument Preferences { get; set; } = new("preferences", "personal", 0, false, []);
    public List<(CloudRelease Release, byte[] Package)> Releases { get; } = [];
    /// <summary>Cloud HUD id of each package id.</summary>
    public Dictionary<string, Guid> Huds { get; } = [];
    public Dictionary<Guid, HudEntry> Catalog { get; } = [];
    public Dictionary<string, ImportedMatch> Matches { get; } = [];
    public byte[] Setup { get; } = RandomNumberGenerator.GetBytes(4096);
    private long revision;

    public Cloud(string email, string updateVersion)
    {
        Email = email;
        UpdateVersion = updateVersion;
        Accounts[UserId] = new(UserId, email, true, true, false, true, true);
        Organization.Members[UserId] = new(UserId, email, "Owner", true);
        Orgs = [Organization];
        Spaces = [new(new(Guid.NewGuid(), "Persönlich", null, true, "Manager")), new(new(Guid.NewGuid(), "Team", Organization.Id, false, "Manager"))];
    }

    /// <summary>The signed-in account's organisations with its role and publisher flag in each.</summary>
    public CloudOrganization[] Organizations => [.. from o in Orgs let m = o.Members.GetValueOrDefault(UserId) where m is not null select new CloudOrganization(o.Id, o.Name, m.Role, m.Publisher)];
    public CloudWorkspace[] Workspaces => [.. from s in Spaces let a = Role(s, UserId) where a is not null select s.Info with { Role = a.Value.Role }];

    /// <summary>
    /// An account's role in a workspace and whether it comes with its place (the personal
    /// workspace's owner, an organisation's owner or administrators manage); null without access.
    /// </summary>
    public (string Role, bool Inherited)? Role(Space s, string account)
    {
        if (s.Info.OrganizationId is not { } org) return account == UserId ? ("Manager", true) : null;
        var member = Orgs.FirstOrDefault(o => o.Id == org)?.Members.GetValueOrDefault(account);
        return member is null ? null : member.Role is "Owner" or "Administrator" ? ("Manager", true) : (s.Roles.GetValueOrDefault(account, "Reader"), false);
    }

    public long NextRevision() => ++revision;
    public static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    public string IssueAccess()
    {
        var token = Secret();
        lock (Gate) Access[token] = DateTimeOffset.UtcNow.AddHours(1);
        return token;
    }

    public string IssueRefresh()
    {
        var token = Secret();
        lock (Gate) RefreshTokens[token] = DateTimeOffset.UtcNow.AddDays(30);
        return token;
    }

    public string Jwt(Dictionary<string, object?> claims)
    {
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = KeyId, typ = "JWT" }));
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        return head + "." + body + "." + Base64Url.EncodeToString(SigningKey.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

public static class CloudApi
{
    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
    private static bool Steam(string? value) => value is { Length: 17 } && value.All(char.IsAsciiDigit);
    private static string Hex() => Cloud.Secret();
    private static bool Unnamed(string? name) => string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100;
    private const string NameRule = "Bitte einen Namen mit höchstens 100 Zeichen angeben.";

    /// <summary>The hud.json of a HUD package; null when the package is no zip or lacks it.</summary>
    private static JsonNode? Manifest(byte[] package)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(package));
            using var entry = archive.GetEntry("hud.json")?.Open();
            return entry is null ? null : JsonNode.Parse(entry) is { } node && node["version"] is not null ? node : null;
        }
        catch (Exception e) when (e is InvalidDataException or JsonException) { return null; }
    }

    public static void Map(WebApplication app, Cloud cloud)
    {
        IResult Guarded(Guid id, bool write, Func<Space, IResult> action)
        {
            lock (cloud.Gate)
            {
                var space = cloud.Spaces.FirstOrDefault(s => s.Info.Id == id);
                if (space is null || cloud.Role(space, cloud.UserId) is not { } access) return Error(404, "workspace-not-found", "Workspace nicht gefunden.");
                return write && access.Role == "Reader" ? Error(403, "forbidden", "Keine Schreibrechte in diesem Workspace.") : action(space);
            }
        }

        var api = app.MapGroup("/api/v1/cloud");
        api.AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            bool valid;
            lock (cloud.Gate) valid = header.StartsWith("Bearer ") && cloud.Access.GetValueOrDefault(header[7..]) > DateTimeOffset.UtcNow;
            return valid ? await next(context) : Error(401, "unauthorized", "Bitte erneut anmelden.");
        });

        api.MapGet("me", (HttpContext c) =>
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var permit = cloud.Jwt(new() { ["iss"] = SignIn.Issuer(c), ["aud"] = "dorvidex-desktop-offline", ["sub"] = cloud.UserId, ["nbf"] = now, ["exp"] = now + 14 * 86400 });
            lock (cloud.Gate) return new CloudProfile(cloud.UserId, cloud.Email, cloud.Accounts[cloud.UserId].Staff, permit, cloud.Accounts[cloud.UserId].TrustedCreator);
        });
        api.MapGet("workspaces", () => { lock (cloud.Gate) return cloud.Workspaces; });
        api.MapGet("organizations", () => { lock (cloud.Gate) return cloud.Organizations; });
        api.MapPost("organizations", (CreateNamed body) =>
        {
            if (Unnamed(body.Name)) return Error(400, "invalid", NameRule);
            Org organization = new(Guid.NewGuid(), body.Name.Trim());
            organization.Members[cloud.UserId] = new(cloud.UserId, cloud.Email, "Owner", false);
            lock (cloud.Gate) cloud.Orgs.Add(organization);
            return Results.Json(new CloudOrganization(organization.Id, organization.Name, "Owner", false));
        });

        // Organisations: members see each other; the owner and administrators manage members,
        // publisher flags and workspaces; only the owner hands the organisation on or deletes it.
        IResult Member(Guid id, bool manage, Func<Org, CloudMember, IResult> action)
        {
            lock (cloud.Gate)
            {
                if (cloud.Orgs.FirstOrDefault(o => o.Id == id) is not { } org || !org.Members.TryGetValue(cloud.UserId, out var me))
                    return Error(404, "organization-not-found", "Organisation nicht gefunden.");
                return manage && me.Role is not ("Owner" or "Administrator") ? Error(403, "forbidden", "Keine Verwaltungsrechte in dieser Organisation.") : action(org, me);
            }
        }
        IResult NoMember() => Error(404, "member-not-found", "Mitglied nicht gefunden.");
        IResult OwnerOnly() => Error(403, "forbidden", "Nur der Eigentümer darf das.");
        api.MapDelete("organizations/{id:guid}", (Guid id) => Member(id, true, (o, me) =>
        {
            if (me.Role != "Owner") return OwnerOnly();
            cloud.Orgs.Remove(o);
            cloud.Spaces.RemoveAll(s => s.Info.OrganizationId == o.Id);
            foreach (var hud in cloud.Catalog.Values.Where(h => h.Info.OrganizationId == o.Id).ToArray()) cloud.Catalog.Remove(hud.Info.Id);
            cloud.Spaces.ForEach(s => s.Grants.RemoveAll(g => !cloud.Catalog.ContainsKey(g.HudId)));
            return Results.NoContent();
        }));
        api.MapGet("organizations/{id:guid}/members", (Guid id) => Member(id, false, (o, _) => Results.Json(o.Members.Values.ToArray())));
        api.MapPost("organizations/{id:guid}/members", (Guid id, AddOrganizationMember body) => Member(id, true, (o, _) =>
        {
            var email = body.Email.Trim();
            if (!email.Contains('@')) return Error(400, "invalid", "Bitte eine gültige E-Mail-Adresse angeben.");
            // An address the stand-in does not know yet becomes a confirmed account of its own.
            var account = cloud.Accounts.Values.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) ?? new(Guid.NewGuid().ToString(), email, true, true, false, false);
            cloud.Accounts.TryAdd(account.Id, account);
            if (o.Members.ContainsKey(account.Id)) return Error(409, "member-exists", "Die Person ist bereits Mitglied.");
            o.Members[account.Id] = new(account.Id, account.Email, "Member", false);
            return Results.NoContent();
        }));
        api.MapPut("organizations/{id:guid}/members/{member}", (Guid id, string member, SetOrganizationMember body) => Member(id, true, (o, _) =>
        {
            if (!o.Members.TryGetValue(member, out var m)) return NoMember();
            // The owner changes only by handing the organisation on.
            if (m.Role == "Owner" || body.Role is not ("Member" or "Administrator")) return Error(400, "invalid", "Diese Rolle kann hier nicht vergeben werden.");
            o.Members[member] = m with { Role = body.Role, Publisher = body.Publisher };
            return Results.NoContent();
        }));
        // Any member may leave; removing others is for managers.
        api.MapDelete("organizations/{id:guid}/members/{member}", (Guid id, string member) => Member(id, member != cloud.UserId, (o, _) =>
        {
            if (!o.Members.TryGetValue(member, out var m)) return NoMember();
            if (m.Role == "Owner") return Error(409, "owner", "Der Eigentümer kann die Organisation nicht verlassen.");
            o.Members.Remove(member);
            foreach (var s in cloud.Spaces.Where(s => s.Info.OrganizationId == o.Id)) s.Roles.Remove(member);
            return Results.NoContent();
        }));
        api.MapPut("organizations/{id:guid}/owner", (Guid id, TransferOrganization body) => Member(id, true, (o, me) =>
        {
            if (me.Role != "Owner") return OwnerOnly();
            if (body.UserId == me.Id || !o.Members.TryGetValue(body.UserId, out var m)) return NoMember();
            (o.Members[m.Id], o.Members[me.Id]) = (m with { Role = "Owner" }, me with { Role = "Administrator" });
            return Results.NoContent();
        }));
        api.MapPut("organizations/{id:guid}/publisher", (Guid id, SetHudGrant body) => Member(id, true, (o, me) =>
        {
            o.Members[me.Id] = me with { Publisher = body.Approved };
            return Results.NoContent();
        }));
        api.MapPost("organizations/{id:guid}/workspaces", (Guid id, CreateNamed body) => Member(id, true, (o, _) =>
        {
            if (Unnamed(body.Name)) return Error(400, "invalid", NameRule);
            cloud.Spaces.Add(new(new(Guid.NewGuid(), body.Name.Trim(), o.Id, false, "Manager")));
            return Results.NoContent();
        }));

        // Workspace roles: its managers give the members without an inherited role theirs; a copy
        // puts the source's data and media into another workspace the account may write.
        IResult Managed(Guid ws, Func<Space, IResult> action) => Guarded(ws, true, s =>
            cloud.Role(s, cloud.UserId)!.Value.Role == "Manager" ? action(s) : Error(403, "forbidden", "Nur Verwalter dürfen das."));
        api.MapDelete("workspaces/{ws:guid}", (Guid ws) => Managed(ws, s =>
        {
            if (s.Info.Personal) return Error(409, "personal", "Der persönliche Workspace bleibt bestehen.");
            cloud.Spaces.Remove(s);
            return Results.NoContent();
        }));
        api.MapGet("workspaces/{ws:guid}/members", (Guid ws) => Managed(ws, s => Results.Json((from a in cloud.Accounts.Values let x = cloud.Role(s, a.Id)
            where x is not null select new CloudWorkspaceMember(a.Id, a.Email, x.Value.Role, x.Value.Inherited)).ToArray())));
        api.MapPut("workspaces/{ws:guid}/members/{member}", (Guid ws, string member, SetWorkspaceRole body) => Managed(ws, s =>
        {
            if (cloud.Role(s, member) is not { Inherited: false } || body.Role is not ("Reader" or "Editor" or "Manager"))
                return Error(400, "invalid", "Diese Rolle kann hier nicht vergeben werden.");
            s.Roles[member] = body.Role;
            return Results.NoContent();
        }));
        api.MapPost("workspaces/{ws:guid}/copy", (Guid ws, CopyWorkspace body) => Guarded(ws, false, source => Guarded(body.TargetWorkspace, true, target =>
        {
            foreach (var d in source.Documents.Values.Where(d => !d.Deleted))
                target.Documents[d.Kind + "/" + d.Id] = d with { Revision = cloud.NextRevision(), Data = d.Data.DeepClone().AsObject() };
            foreach (var (name, bytes) in source.Media) target.Media[name] = bytes;
            return Results.NoContent();
        })));

        // The staff screens: accounts and their flags, and the review of HUD releases waiting for it.
        var staff = api.MapGroup("staff");
        staff.AddEndpointFilter(async (context, next) =>
        {
            bool allowed;
            lock (cloud.Gate) allowed = cloud.Accounts[cloud.UserId].Staff;
            return allowed ? await next(context) : Error(403, "forbidden", "Nur für Staff.");
        });
        IResult Account(string id, Func<CloudAccount, CloudAccount> change)
        {
            lock (cloud.Gate)
            {
                if (!cloud.Accounts.TryGetValue(id, out var account)) return Error(404, "account-not-found", "Konto nicht gefunden.");
                cloud.Accounts[id] = change(account);
                return Results.NoContent();
            }
        }
        staff.MapGet("users", () => { lock (cloud.Gate) return cloud.Accounts.Values.ToArray(); });
        staff.MapPut("users/{id}", (string id, StaffDecision body) => Account(id, a => a with { Approved = body.Approved, Suspended = body.Suspended }));
        staff.MapPut("users/{id}/role", (string id, SetStaffRole body) => Account(id, a => a with { Staff = body.Staff }));
        staff.MapPut("users/{id}/creator-trust", (string id, SetCreatorTrust body) => Account(id, a => a with { TrustedCreator = body.Trusted }));
        staff.MapGet("releases", () => { lock (cloud.Gate) return cloud.Releases.Select(r => r.Release).Where(r => r.State == "pending").ToArray(); });
        staff.MapPut("releases/{id:guid}", (Guid id, ReviewHud body) =>
        {
            if (!body.Approved && string.IsNullOrWhiteSpace(body.Reason)) return Error(400, "invalid", "Bitte eine Begründung angeben.");
            lock (cloud.Gate)
            {
                var index = cloud.Releases.FindIndex(r => r.Release.Id == id && r.Release.State == "pending");
                if (index < 0) return Error(404, "release-not-found", "Version nicht gefunden.");
                cloud.Releases[index] = (cloud.Releases[index].Release with { State = body.Approved ? "approved" : "rejected", Review = body.Reason?.Trim() ?? "" }, cloud.Releases[index].Package);
                return Results.NoContent();
            }
        });
        staff.MapGet("releases/{id:guid}/package", (Guid id) =>
        {
            lock (cloud.Gate) return cloud.Releases.FirstOrDefault(r => r.Release.Id == id).Package is { } package
                ? Results.Bytes(package, "application/zip") : Error(404, "release-not-found", "Version nicht gefunden.");
        });

        // Documents: a write must name the revision it was based on; any stale edit refuses the batch.
        api.MapGet("workspaces/{ws:guid}/documents", (Guid ws, string? kind) => Guarded(ws, false, s =>
            Results.Json(s.Documents.Values.Where(d => kind is null || d.Kind == kind).ToArray())));
        api.MapPost("workspaces/{ws:guid}/documents", (Guid ws, WriteDocuments body) => Guarded(ws, true, s =>
        {
            if (body.Edits.FirstOrDefault(e => (s.Documents.GetValueOrDefault(e.Kind + "/" + e.Id)?.Revision ?? 0) != e.ExpectedRevision) is { } stale)
                return Results.Json(new { code = "revision-conflict", message = "Die Daten wurden inzwischen geändert. Bitte aktualisieren.", current = s.Documents.GetValueOrDefault(stale.Kind + "/" + stale.Id) }, statusCode: 409);
            // Results sent under a result source count only while that source is still the match's.
            if (body.Edits.Any(e => e.Kind == "match" && e.SourceRevision is { } r && (s.Sources.GetValueOrDefault(e.Id) is not { } source || source.Revision != r || source.Device != e.SourceDevice)))
                return Error(409, "result-source-changed", "Die automatische Ergebnisquelle dieses Matches wurde inzwischen gewechselt.");
            return Results.Json(body.Edits.Select(e => s.Documents[e.Kind + "/" + e.Id] =
                new CloudDocument(e.Kind, e.Id, cloud.NextRevision(), e.Deleted, e.Deleted ? [] : e.Data)).ToArray());
        }));

        api.MapPost("workspaces/{ws:guid}/media/check", (Guid ws, CheckWorkspaceMedia body) => Guarded(ws, false, s =>
            Results.Json(new WorkspaceMediaPresence(body.Names.Distinct().Where(n => !s.Media.ContainsKey(n)).ToArray()))));
        api.MapGet("workspaces/{ws:guid}/media/{name}", (Guid ws, string name) => Guarded(ws, false, s =>
            s.Media.TryGetValue(name, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Error(404, "media-not-found", "Bild nicht gefunden.")));
        api.MapPut("workspaces/{ws:guid}/media/{name}", async (Guid ws, string name, HttpContext c) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            // Media names are the lowercase SHA-256 of their bytes; 4 MiB at most.
            if (body.Length > 4 * 1024 * 1024) return Error(413, "too-large", "Die Datei ist zu groß für den Upload.");
            if (!Regex.IsMatch(name, @"\A[a-f0-9]{64}\.(png|jpg|gif)\z") || Convert.ToHexStringLower(SHA256.HashData(body.ToArray())) != name[..64])
                return Error(400, "media-invalid", "Bildname und Inhalt passen nicht zusammen.");
            return Guarded(ws, true, s => { s.Media[name] = body.ToArray(); return Results.NoContent(); });
        });

        api.MapGet("workspaces/{ws:guid}/result-sources", (Guid ws) => Guarded(ws, false, s => Results.Json(s.Sources.Values.ToArray())));
        api.MapPut("workspaces/{ws:guid}/result-sources/{match}", (Guid ws, string match, ClaimResultSource body) => Guarded(ws, true, s =>
        {
            if (s.Documents.GetValueOrDefault("match/" + match) is not { Deleted: false })
                return Error(404, "match-not-found", "Das Match ist noch nicht mit dem Server synchronisiert.");
            if ((s.Sources.GetValueOrDefault(match)?.Revision ?? 0) != body.ExpectedRevision)
                return Error(409, "source-claimed", "Ein anderer Rechner liefert bereits die Ergebnisse dieses Matches.");
            s.Sources[match] = new(ws, match, body.Device, cloud.UserId, cloud.NextRevision());
            return Results.NoContent();
        }));

        api.MapGet("preferences", () => { lock (cloud.Gate) return cloud.Preferences; });
        api.MapPut("preferences", (WriteCloudDocument body) =>
        {
            lock (cloud.Gate)
            {
                if (body.ExpectedRevision != cloud.Preferences.Revision)
                    return Results.Json(new { code = "revision-conflict", message = "Die Daten wurden inzwischen geändert. Bitte aktualisieren.", current = cloud.Preferences }, statusCode: 409);
                return Results.Json(cloud.Preferences = cloud.Preferences with { Revision = cloud.NextRevision(), Deleted = body.Deleted, Data = body.Deleted ? [] : body.Data });
            }
        });

        // HUDs: a workspace sees the releases of HUDs it holds an approved grant for.
        api.MapGet("workspaces/{ws:guid}/hud-entitlements", (Guid ws) => Guarded(ws, false, s => Results.Json(s.Grants.ToArray())));
        api.MapGet("workspaces/{ws:guid}/hud-releases", (Guid ws) => Guarded(ws, false, s =>
            Results.Json(cloud.Releases.Select(r => r.Release).Where(r => s.Grants.Any(g => g.HudId == r.HudId && g.Approved)).ToArray())));
        api.MapGet("workspaces/{ws:guid}/releases/{id:guid}/package", (Guid ws, Guid id) => Guarded(ws, false, s =>
            cloud.Releases.FirstOrDefault(r => r.Release.Id == id) is { Package: not null } found
                ? s.Grants.Any(g => g.HudId == found.Release.HudId && g.Approved) ? Results.Bytes(found.Package, "application/zip") : Error(403, "forbidden", "Zugriff nicht freigegeben.")
                : Error(404, "release-not-found", "Version nicht gefunden.")));

        // The HUD catalog: creators keep texts, media, listing, grants, Discord settings and releases of
        // their HUDs; a workspace subscribes to a listed HUD (open at once, otherwise on request).
        IResult Owned(Guid id, Func<HudEntry, IResult> action)
        {
            lock (cloud.Gate) return cloud.Catalog.GetValueOrDefault(id) is { } hud ? action(hud) : Error(404, "hud-not-found", "HUD nicht gefunden.");
        }
        CloudRelease Publish(Guid hud, JsonNode manifest, byte[] package, string state)
        {
            var release = new CloudRelease(Guid.NewGuid(), hud, manifest["version"]!.ToString(), Convert.ToHexString(SHA256.HashData(package)), state, "");
            cloud.Releases.Add((release, package));
            return release;
        }
        IResult Stale() => Error(409, "revision-conflict", "Die Daten wurden inzwischen geändert. Bitte aktualisieren.");
        // New texts keep the media of their language.
        CloudHudDetails Texts(CloudHudDetails old, HudTranslationInput[] inputs) => new(cloud.NextRevision(), [.. inputs.Select(i =>
        {
            var t = old.Translations.FirstOrDefault(t => t.Language == i.Language);
            return new HudTranslation(i.Language, i.Description ?? "", i.Author ?? "", i.AuthorUrl ?? "", i.ImprintUrl ?? "", i.PrivacyUrl ?? "", t?.Preview, t?.Gallery ?? [], t?.Demo, i.Terms, i.License);
        })]);
        // No community channel is connected to the stand-in; announcements there need a listed open HUD.
        CloudHudDiscord Discord(HudEntry h) => new(h.Webhook is not null, h.Community, h.DiscordRevision, false, h.Info is { Listed: true, Visibility: "open" }, []);

        api.MapGet("huds", () => { lock (cloud.Gate) return cloud.Catalog.Values.Select(h => h.Info).ToArray(); });
        api.MapPost("huds", (CreateHud body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name) || body.Name.Trim().Length > 100 || body.Visibility is not ("open" or "approval" or "private"))
                return Error(400, "invalid", "Name oder Sichtbarkeit ungültig.");
            lock (cloud.Gate)
            {
                if (!cloud.Organizations.Any(o => o.Id == body.OrganizationId && o.Publisher)) return Error(403, "forbidden", "Diese Organisation darf keine HUDs veröffentlichen.");
                HudEntry hud = new(new(Guid.NewGuid(), body.OrganizationId, body.Name.Trim(), body.Visibility, false));
                hud.Details = Texts(hud.Details, body.Translations ?? []);
                return Results.Json((cloud.Catalog[hud.Info.Id] = hud).Info);
            }
        });
        api.MapGet("huds/{id:guid}/details", (Guid id) => Owned(id, h => Results.Json(h.Details)));
        api.MapPut("huds/{id:guid}/details", (Guid id, SetHudDetails body) => Owned(id, h =>
            body.Revision != h.Details.Revision ? Stale() : Results.Json(h.Details = Texts(h.Details, body.Translations))));
        api.MapGet("huds/{id:guid}/discord", (Guid id) => Owned(id, h => Results.Json(Discord(h))));
        api.MapPut("huds/{id:guid}/discord", (Guid id, SetHudDiscord body) => Owned(id, h =>
        {
            if (body.Revision != h.DiscordRevision) return Stale();
            if (!body.Remove && body.Webhook is { Length: > 0 } hook && !hook.StartsWith("https://discord.com/api/webhooks/"))
                return Error(400, "webhook-invalid", "Bitte eine gültige Discord-Webhook-Adresse angeben.");
            h.Webhook = body.Remove ? null : body.Webhook is { Length: > 0 } ? body.Webhook : h.Webhook;
            (h.Community, h.DiscordRevision) = (body.Community && Discord(h).CommunityAllowed, cloud.NextRevision());
            return Results.NoContent();
        }));
        api.MapGet("huds/{id:guid}/media/{media:guid}", (Guid id, Guid media) => Owned(id, h =>
            h.Media.TryGetValue(media, out var m) ? Results.Bytes(m.Bytes, m.Type) : Error(404, "media-not-found", "Medium nicht gefunden.")));
        api.MapPost("huds/{id:guid}/media/{language}/{kind}", async (Guid id, string language, string kind, long expectedRevision, HttpContext c) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            var type = c.Request.ContentType ?? "";
            if (kind is not ("preview" or "gallery" or "demo") || (kind == "demo") != (type == "video/mp4") || type is not ("image/png" or "image/jpeg" or "image/webp" or "video/mp4"))
                return Error(400, "media-invalid", "Bitte eine passende Bilddatei oder für die Demo eine MP4-Datei auswählen.");
            if (body.Length > (kind == "preview" ? 5_000_000 : kind == "gallery" ? 10_000_000 : 50_000_000)) return Error(413, "too-large", "Die Datei ist zu groß für den Upload.");
            return Owned(id, h =>
            {
                if (expectedRevision != h.Details.Revision) return Stale();
                var t = h.Details.Translations.FirstOrDefault(t => t.Language == language) ?? new(language, "", "", "", "", "", null, [], null);
                CloudHudMedia m = new(Guid.NewGuid(), language, kind, type, body.Length, null, null, kind == "gallery" ? t.Gallery.Length : 0);
                h.Media[m.Id] = (type, body.ToArray());
                if ((kind == "preview" ? t.Preview : kind == "demo" ? t.Demo : null) is { } old) h.Media.Remove(old.Id);
                t = kind == "preview" ? t with { Preview = m } : kind == "demo" ? t with { Demo = m } : t with { Gallery = [.. t.Gallery, m] };
                return Results.Json(h.Details = new(cloud.NextRevision(), [.. h.Details.Translations.Where(x => x.Language != language), t]));
            });
        });
        api.MapDelete("huds/{id:guid}/media/{media:guid}", (Guid id, Guid media, long expectedRevision) => Owned(id, h =>
        {
            if (expectedRevision != h.Details.Revision) return Stale();
            if (!h.Media.Remove(media)) return Error(404, "media-not-found", "Medium nicht gefunden.");
            return Results.Json(h.Details = new(cloud.NextRevision(), [.. h.Details.Translations.Select(t => t with { Preview = t.Preview?.Id == media ? null : t.Preview,
                Demo = t.Demo?.Id == media ? null : t.Demo, Gallery = [.. t.Gallery.Where(g => g.Id != media).Select((g, i) => g with { Position = i })] })]));
        }));
        api.MapPut("huds/{id:guid}/listing", (Guid id, SetHudVisibility body) => Owned(id, h => { h.Info = h.Info with { Listed = body.Listed }; return Results.NoContent(); }));
        api.MapGet("huds/{id:guid}/grants", (Guid id) => Owned(id, h => Results.Json(cloud.Spaces.SelectMany(s => s.Grants).Where(g => g.HudId == id).ToArray())));
        api.MapPut("huds/{id:guid}/grants/{ws:guid}", (Guid id, Guid ws, SetHudGrant body) => Owned(id, h =>
        {
            if (cloud.Spaces.FirstOrDefault(s => s.Info.Id == ws) is not { } space) return Error(404, "workspace-not-found", "Workspace nicht gefunden.");
            space.Grants.RemoveAll(g => g.HudId == id);
            if (body.Approved) space.Grants.Add(new(id, ws, true, null));
            return Results.NoContent();
        }));
        api.MapPost("workspaces/{ws:guid}/huds/{id:guid}/subscribe", (Guid ws, Guid id) => Guarded(ws, true, s =>
        {
            if (cloud.Catalog.GetValueOrDefault(id)?.Info is not { Listed: true, Visibility: not "private" } hud) return Error(404, "hud-not-found", "HUD nicht gefunden.");
            if (s.Grants.FirstOrDefault(g => g.HudId == id) is not { } grant) s.Grants.Add(grant = new(id, ws, hud.Visibility == "open", null, hud.Visibility != "open"));
            return Results.Json(grant);
        }));
        // A trusted creator's release for an organisation they publish for is approved at once; others wait for review.
        api.MapPost("huds/{id:guid}/releases", async (Guid id, HttpContext c) =>
        {
            using var package = new MemoryStream();
            await c.Request.Body.CopyToAsync(package);
            return Owned(id, h => Manifest(package.ToArray()) is not { } manifest ? Error(400, "package-invalid", "Das HUD-Paket ist ungültig.")
                : Results.Json(Publish(id, manifest, package.ToArray(), cloud.Accounts[cloud.UserId].TrustedCreator && cloud.Organizations.Any(o => o.Id == h.Info.OrganizationId && o.Publisher) ? "approved" : "pending")));
        });

        // Playercams of a match: its own cameras plus presets of roster players without one.
        HashSet<string> Roster(Space s, string match)
        {
            var data = s.Documents.GetValueOrDefault("match/" + match)?.Data;
            string?[] teams = [data?["teamA"]?.ToString(), data?["teamB"]?.ToString()];
            return s.Documents.Values.Where(d => d is { Kind: "player", Deleted: false } && d.Data["isCoach"]?.GetValue<bool>() != true
                && teams.Contains(d.Data["teamId"]?.ToString())).Select(d => d.Id).ToHashSet();
        }
        CloudPlayercam[] Listing(Space s, string match)
        {
            var active = s.Cameras.Where(c => c.Camera.ExpiresAt > DateTimeOffset.UtcNow).ToArray();
            var own = active.Where(c => c.Match == match).Select(c => c.Camera).ToArray();
            var roster = Roster(s, match);
            return [.. own, .. active.Where(c => c.Match is null && roster.Contains(c.Camera.SteamId) && own.All(o => o.SteamId != c.Camera.SteamId)).Select(c => c.Camera)];
        }
        // Join addresses lead to the stand-in itself, at the address it was asked on.
        CreatedPlayercam Create(Space s, string steam, string name, string? match, DateTimeOffset expires, HttpContext c)
        {
            var id = Guid.NewGuid();
            var camera = new CloudPlayercam(id, steam, name, expires, $"https://camviewer.example/playercams/view#{id:N}:{Hex()}", match is null,
                $"https://{c.Request.Host}/api/v1/cast?camera={id:N}&key={Hex()}");
            s.Cameras.Add((camera, match));
            return new(camera, $"https://matchcenter.example/playercams/send#{id:N}:{Hex()}");
        }
        IResult Revoke(Space s, Guid id, string? match) =>
            s.Cameras.RemoveAll(c => c.Camera.Id == id && c.Match == match) > 0 ? Results.NoContent() : Error(404, "camera-not-found", "Kamera nicht gefunden.");
        const string NoMatch = "Das Match ist noch nicht mit dem Server synchronisiert.";

        api.MapGet("workspaces/{ws:guid}/matches/{match}/playercams", (Guid ws, string match) => Guarded(ws, false, s =>
            s.Documents.ContainsKey("match/" + match) ? Results.Json(Listing(s, match)) : Error(404, "match-not-found", NoMatch)));
        api.MapPost("workspaces/{ws:guid}/matches/{match}/playercams", (Guid ws, string match, CreatePlayercam body, HttpContext c) => Guarded(ws, true, s =>
        {
            if (!s.Documents.ContainsKey("match/" + match)) return Error(404, "match-not-found", NoMatch);
            if (!Steam(body.SteamId) || string.IsNullOrWhiteSpace(body.Name) || body.Name.Length > 100) return Error(400, "invalid", "Steam-ID oder Name ungültig.");
            if (!Roster(s, match).Contains(body.SteamId)) return Error(422, "not-in-roster", "Der Spieler gehört nicht zum Kader dieses Matches.");
            if (Listing(s, match).Any(c => c.SteamId == body.SteamId)) return Error(409, "camera-exists", "Für diesen Spieler besteht bereits eine Kamera.");
            if (Listing(s, match).Count(c => !c.IsPlayerPreset) >= 10) return Error(422, "camera-limit", "Für dieses Match bestehen bereits zehn Kameras.");
            return Results.Json(Create(s, body.SteamId, body.Name, match, DateTimeOffset.UtcNow.AddDays(1), c));
        }));
        api.MapDelete("workspaces/{ws:guid}/matches/{match}/playercams/{id:guid}", (Guid ws, string match, Guid id) => Guarded(ws, true, s => Revoke(s, id, match)));

        api.MapGet("workspaces/{ws:guid}/playercam-presets", (Guid ws) => Guarded(ws, false, s =>
            Results.Json(s.Cameras.Where(c => c.Match is null && c.Camera.ExpiresAt > DateTimeOffset.UtcNow).Select(c => c.Camera).ToArray())));
        api.MapPost("workspaces/{ws:guid}/playercam-presets", (Guid ws, CreatePlayercamPreset body, HttpContext c) => Guarded(ws, true, s =>
        {
            if (body.Days is < 1 or > 180) return Error(400, "invalid", "Die Laufzeit muss zwischen 1 und 180 Tagen liegen.");
            if (s.Documents.GetValueOrDefault("player/" + body.SteamId) is not { Deleted: false } player)
                return Error(404, "player-not-found", "Spieler nicht gefunden.");
            if (s.Cameras.Any(c => c.Match is null && c.Camera.SteamId == body.SteamId && c.Camera.ExpiresAt > DateTimeOffset.UtcNow))
                return Error(409, "camera-exists", "Für diesen Spieler besteht bereits ein Spielerlink.");
            return Results.Json(Create(s, body.SteamId, player.Data["name"]?.ToString() ?? body.SteamId, null, DateTimeOffset.UtcNow.AddDays(body.Days), c));
        }));
        api.MapDelete("workspaces/{ws:guid}/playercam-presets/{id:guid}", (Guid ws, Guid id) => Guarded(ws, true, s => Revoke(s, id, null)));
        api.MapGet("workspaces/{ws:guid}/playercams", (Guid ws) => Guarded(ws, false, s =>
            Results.Json(s.Cameras.Where(c => c.Camera.ExpiresAt > DateTimeOffset.UtcNow).Select(c => c.Camera).ToArray())));

        // The playercam exchange: joining an active camera by its join address.
        app.MapPost("/api/v1/cast", (HttpContext c) =>
        {
            lock (cloud.Gate)
            {
                var camera = cloud.Spaces.SelectMany(s => s.Cameras).Select(x => x.Camera)
                    .FirstOrDefault(x => x.JoinUrl is { } join && new Uri(join).Query == c.Request.QueryString.Value);
                if (camera is null) return Error(404, "camera-not-found", "Kamera nicht gefunden.");
                if (camera.ExpiresAt <= DateTimeOffset.UtcNow) return Error(410, "camera-expired", "Kamera abgelaufen.");
                return Results.Json(new PlayercamConnection("browser-webrtc", $"wss://{c.Request.Host}/api/v1/cast/signal", Hex(), [], camera.ExpiresAt));
            }
        });

        // Match import: the match a source's id or address names, without substitutes unless asked.
        api.MapPost("matches/import", (FetchMatchImportRequest body) =>
        {
            if (body.Source is not ("faceit" or "dachcs")) return Error(400, "source-invalid", "Unbekannte Matchquelle.");
            var id = Uri.TryCreate(body.Input.Trim(), UriKind.Absolute, out var address) ? address.Segments.Last().Trim('/') : body.Input.Trim();
            lock (cloud.Gate)
            {
                if (!cloud.Matches.TryGetValue(body.Source + "/" + id, out var match)) return Error(404, "match-not-found", "Match nicht gefunden.");
                return Results.Json(body.IncludeTeamMembers ? match : match with { Teams = [.. match.Teams.Select(t => t with { Players = [.. t.Players.Where(p => !p.IsSubstitute)] })] });
            }
        });

        app.MapGet("/api/v1/system/status", () => new SystemStatusResponse("DORVIDEX Cloud stand-in", "v1", "stub"));

        // The update feed: a signed envelope naming the offered version and its setup file.
        var setup = UpdateManifest.SafeFileName(cloud.UpdateVersion);
        app.MapGet("/api/v1/updates/latest.json", (HttpContext c) =>
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new UpdateRelease(cloud.UpdateVersion, setup, cloud.Setup.Length, Convert.ToHexString(SHA256.HashData(cloud.Setup)),
                "Stand-in release.") { AssetUrl = $"https://{c.Request.Host}/api/v1/updates/{setup}" }, UpdateManifest.Json);
            return new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(cloud.UpdateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        });
        app.MapGet("/api/v1/updates/" + setup, () => Results.Bytes(cloud.Setup, "application/octet-stream"));

        app.MapPost("/stub/workspaces/{ws:guid}/huds", async (Guid ws, HttpContext c) =>
        {
            using var package = new MemoryStream();
            await c.Request.Body.CopyToAsync(package);
            var manifest = Manifest(package.ToArray()) ?? throw new InvalidDataException("hud.json fehlt.");
            var packageId = manifest["id"]!.ToString();
            lock (cloud.Gate)
            {
                var hud = cloud.Huds.TryGetValue(packageId, out var known) ? known : cloud.Huds[packageId] = Guid.NewGuid();
                cloud.Catalog.TryAdd(hud, new(new(hud, cloud.Organization.Id, manifest["name"]?.ToString() ?? packageId, "private", false)));
                var release = Publish(hud, manifest, package.ToArray(), "approved");
                var space = cloud.Spaces.First(s => s.Info.Id == ws);
                if (!space.Grants.Any(g => g.HudId == hud)) space.Grants.Add(new(hud, ws, true, null));
                return Results.Json(release);
            }
        });
        app.MapPut("/stub/matches/{source}/{id}", (string source, string id, ImportedMatch match) =>
        {
            lock (cloud.Gate) cloud.Matches[source + "/" + id] = match;
            return Results.NoContent();
        });
    }
}
