using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Dorvidex.Tests.Localization;

public sealed class ApiClientRulesTests
{
    private static JsonObject J(string json) => JsonNode.Parse(json)!.AsObject();

    [Theory]
    [InlineData("""{"a":2}""", """{"a":3}""", """{"a":2}""", "a")]
    [InlineData("""{"a":1}""", """{"a":3}""", """{"a":3}""", "")]
    [InlineData("""{"a":1}""", """{}""", """{}""", "")]
    [InlineData("""{"a":2}""", """{"a":2}""", """{"a":2}""", "")]
    public void MergeTakesOneSidedChangesAndFlagsConflicts(string local, string remote, string merged, string conflicts)
    {
        var outcome = DocumentMerge.Merge(J("""{"a":1}"""), J(local), J(remote));
        Assert.Equal(merged, outcome.Data.ToJsonString());
        Assert.Equal(conflicts, string.Join(",", outcome.Conflicts));
    }

    [Fact]
    public void ConflictBlocksOnlyItsPartition()
    {
        CloudDocument Doc(string kind, string id) => new(kind, id, 1, false, []);
        var documents = new[] { Doc("cast", "1"), Doc("team", "2"), Doc("startupConfig", "s") };
        Assert.Equal(["cast/1", "team/2"], SyncPartitions.Blocked(["library"], documents).Order());
        Assert.Equal(["startupConfig/s"], SyncPartitions.Blocked(["startupConfig/s"], documents));
    }

    [Theory]
    [InlineData("u1", 0, 0, true)]
    [InlineData("u2", 0, 0, false)]
    [InlineData("u1", 2, 0, false)]
    [InlineData("u1", 0, 10, false)]
    public async Task OfflinePermitNeedsSignedCurrentTokenOfUser(string user, int hoursLater, int lastSeenMinutesAhead, bool admitted)
    {
        using var rsa = RSA.Create(2048);
        var key = new RsaSecurityKey(rsa) { KeyId = "k" };
        var now = DateTimeOffset.UtcNow;
        var permit = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "https://issuer.example/", Audience = "dorvidex-desktop-offline",
            Subject = new ClaimsIdentity([new Claim("sub", "u1")]),
            NotBefore = now.AddMinutes(-1).UtcDateTime, Expires = now.AddHours(1).UtcDateTime,
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
        });
        var rsaKey = rsa.ExportParameters(false);
        var keys = $$"""{"keys":[{"kty":"RSA","kid":"k","n":"{{Base64UrlEncoder.Encode(rsaKey.Modulus)}}","e":"{{Base64UrlEncoder.Encode(rsaKey.Exponent)}}"}]}""";
        var at = now.AddHours(hoursLater);
        Assert.Equal(admitted, await OfflineAdmission.Validate(permit, keys, "https://issuer.example/", user, at, at.AddMinutes(lastSeenMinutesAhead)));
    }

    [Theory]
    [InlineData(3, 3, null)]
    [InlineData(3, 4, "nicht vollständig")]
    [InlineData(3, 2, "angekündigten Größe")]
    public async Task CopyChecksAnnouncedLength(int bytes, int announced, string? error)
    {
        var copy = TransferStreams.CopyAndHashAsync(new MemoryStream(new byte[bytes]), new MemoryStream(), announced);
        if (error is null) Assert.Equal("709E80C88487A2411E1EE4DFB9F22A861492D20C4765150C0C794ABD70F8147C", await copy);
        else Assert.Contains(error, (await Assert.ThrowsAsync<InvalidDataException>(() => copy)).Message);
    }
}
