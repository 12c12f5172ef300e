using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Ralrolia.Hud;

namespace DORVIDEX.Local;

/// <summary>
/// Keeps each Ralrolia secret as &lt;name&gt;.dpapi in the observer profile, protected for the
/// current Windows user. Files are replaced atomically, so a reader never sees half a secret.
/// Where DPAPI is missing (not Windows), ASP.NET Core data protection with its keys in the profile
/// stands in.
/// </summary>
public sealed class WindowsSecretStore(string directory) : ISecretStore
{
    private readonly IDataProtector? protector = OperatingSystem.IsWindows() ? null
        : DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(directory, "keys"))).CreateProtector("Ralrolia secrets");
    private string File(string name) => Path.Combine(directory, name + ".dpapi");

    public async ValueTask<byte[]?> ReadAsync(string name, CancellationToken cancellationToken)
    {
        var file = File(name);
        if (!System.IO.File.Exists(file)) return null;
        var bytes = await System.IO.File.ReadAllBytesAsync(file, cancellationToken);
        return protector?.Unprotect(bytes) ?? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
    }

    public async ValueTask WriteAsync(string name, ReadOnlyMemory<byte> value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var file = File(name);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await System.IO.File.WriteAllBytesAsync(temporary, protector?.Protect(value.ToArray()) ?? ProtectedData.Protect(value.ToArray(), null, DataProtectionScope.CurrentUser), cancellationToken);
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
