using System.Security.Cryptography;
using Ralrolia.Hud;

namespace DORVIDEX.Local;

/// <summary>
/// Keeps each Ralrolia secret as &lt;name&gt;.dpapi in the observer profile, protected for the
/// current Windows user. Files are replaced atomically, so a reader never sees half a secret.
/// </summary>
public sealed class WindowsSecretStore(string directory) : ISecretStore
{
    private string File(string name) => Path.Combine(directory, name + ".dpapi");

    public async ValueTask<byte[]?> ReadAsync(string name, CancellationToken cancellationToken)
    {
        var file = File(name);
        if (!System.IO.File.Exists(file)) return null;
        return ProtectedData.Unprotect(await System.IO.File.ReadAllBytesAsync(file, cancellationToken), null, DataProtectionScope.CurrentUser);
    }

    public async ValueTask WriteAsync(string name, ReadOnlyMemory<byte> value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var file = File(name);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await System.IO.File.WriteAllBytesAsync(temporary, ProtectedData.Protect(value.ToArray(), null, DataProtectionScope.CurrentUser), cancellationToken);
            System.IO.File.Move(temporary, file, true);
        }
        finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }

    public ValueTask DeleteAsync(string name, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        System.IO.File.Delete(File(name));
        return ValueTask.CompletedTask;
    }
}
