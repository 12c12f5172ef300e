/*
 * Sets up and checks local authorization for Stream Deck clients, and defines the records
 * exchanged with them. The constructor reuses the token from an existing connection.json or makes
 * a new one, then rewrites that file with the base URL. Accepts checks each request's bearer
 * header against that token. DeckCommand carries a command's target and its optional fields, while
 * DeckView and DeckReply carry state and results.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

public sealed class StreamDeckAccess
{
    public string Token { get; }
    public StreamDeckAccess(string directory, string baseUrl)
    {
        var folder = Path.Combine(directory, "streamdeck");
        Directory.CreateDirectory(folder);
        var connection = Path.Combine(folder, "connection.json");
        // 32 random bytes give a 64-character hex token, the same length the stored-token check
        // demands.
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        if(File.Exists(connection))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(connection));
            var current = document.RootElement.GetProperty("token").GetString();
            // A malformed stored token stops startup instead of being silently replaced.
            if(current is null || current.Length!=64 || !current.All(char.IsAsciiHexDigit)) throw new InvalidDataException(UiText.T("Ungültige lokale Stream-Deck-Verbindungskonfiguration."));
            Token=current;
        }
        // Writing a uniquely named temp file and moving it over connection.json replaces the file
        // whole, and the finally removes the temp file if the move fails.
        var temporary = connection+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            File.WriteAllText(temporary,JsonSerializer.Serialize(new{version=1,baseUrl,token=Token}));
            File.Move(temporary,connection,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public bool Accepts(HttpContext context)
    {
        // Requests with an Origin or Sec-Fetch-Site header are refused outright.
        if(context.Request.Headers.Origin.Count!=0||context.Request.Headers.ContainsKey("Sec-Fetch-Site"))return false;
        var header=context.Request.Headers.Authorization.ToString();
        // "Bearer " is 7 characters, so a 64-character token needs a 71-character header, and
        // FixedTimeEquals then compares it.
        return header.StartsWith("Bearer ",StringComparison.Ordinal)&&header.Length==Token.Length+7&&CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header[7..]),Encoding.UTF8.GetBytes(Token));
    }
}
public sealed record DeckCommand(Guid Id,string Type,string InstanceId,string WorkspaceId)
{
    public string? HudId{get;init;}
    public string? Version{get;init;}
    public string? Section{get;init;}
    public string? Field{get;init;}
    public string? Operation{get;init;}
    /// <summary>
    /// The default is a JSON null element, not an undefined JsonElement.
    /// </summary>
    public JsonElement Value{get;init;}=JsonSerializer.SerializeToElement<object?>(null);
    public DeckChange[]? Changes{get;init;}
    public int? Slot{get;init;}
    public string? SteamId{get;init;}
    public string? Route{get;init;}
    public string? Category{get;init;}
    public bool? Enabled{get;init;}
    public string? MatchId{get;init;}
    public string? MatchRevision{get;init;}
    public string? MapId{get;init;}
    public string? TeamId{get;init;}
}
public sealed record DeckView(string InstanceId,long Revision,string Route);
public sealed record DeckReply(bool Ok,string? Error=null,int? Delivered=null);
