/*
 * Defines the shared types of the HUD: status and response-kind enums, plus the interfaces used to
 * read artifacts, stream game snapshots, store secrets, send camera commands and publish camera
 * paths.
 */
namespace Ralrolia.Hud;

public enum CloudCameraAssetStatus { None, Ready, Cached, Missing, Rejected, Checking, Downloading, Offline, Failed, Stale }
public enum RalroliaResponseKind { Player, Camera }
public interface IArtifacts
{
    IReadOnlyList<string> Paths { get; }
    /// <summary>
    /// The default cap, 128L &lt;&lt; 20, is 134,217,728 bytes (128 MiB) per read.
    /// </summary>
    byte[] Read(string path, long maxBytes = 128L << 20);
}
public interface IHudGameStateSource
{
    IAsyncEnumerable<GameSnapshot> ReadAllAsync(CancellationToken cancellationToken);
}
public interface ISecretStore
{
    ValueTask<byte[]?> ReadAsync(string name, CancellationToken cancellationToken);
    ValueTask WriteAsync(string name, ReadOnlyMemory<byte> value, CancellationToken cancellationToken);
    ValueTask DeleteAsync(string name, CancellationToken cancellationToken);
}
public interface IHudCameraControl
{
    ValueTask SendCommandAsync(string command, CancellationToken cancellationToken);
    ValueTask<string> PublishCameraPathAsync(string name, ReadOnlyMemory<byte> xml, CancellationToken cancellationToken);
}
