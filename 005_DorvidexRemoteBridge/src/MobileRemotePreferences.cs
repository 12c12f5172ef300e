using System.Net;
using System.Net.Sockets;

namespace Dorvidex.RemoteBridge;

/// <summary>The stored choice of address, port, bind mode and automatic start of the mobile remote.</summary>
public sealed record MobileRemotePreferences
{
    public string Address { get; init; } = "";
    public int Port { get; init; } = 49495;
    public MobileRemoteBindMode BindMode { get; init; } = MobileRemoteBindMode.SelectedAddress;
    public bool AutoStart { get; init; }

    /// <summary>
    /// The address may stay empty until a network is chosen, except for an automatic start.
    /// </summary>
    public void Validate()
    {
        if (Port is < 1 or > 65535 || !Enum.IsDefined(BindMode) ||
            (Address.Length > 0 || AutoStart) && !(IPAddress.TryParse(Address, out var address) && address.AddressFamily == AddressFamily.InterNetwork))
            throw new ArgumentException("Invalid mobile remote preferences.");
    }
}
