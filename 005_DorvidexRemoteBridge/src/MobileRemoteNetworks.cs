/*
 * Walks every interface that is up and collects each private IPv4 unicast address together with
 * the interface's name; the loopback setting skips the walk.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dorvidex.RemoteBridge;

/// <summary>
/// Picks the private IPv4 addresses (10/8, 172.16/12, 192.168/16) of the interfaces that are up.
/// The environment setting DORVIDEX_REMOTE_LOOPBACK=1 offers only 127.0.0.1, for runs on one machine.
/// </summary>
public static class MobileRemoteNetworks
{
    public static IReadOnlyList<MobileRemoteNetwork> Available()
    {
        if (Environment.GetEnvironmentVariable("DORVIDEX_REMOTE_LOOPBACK") == "1") return [new("Loopback", IPAddress.Loopback.ToString())];
        var networks = new List<MobileRemoteNetwork>();
        try
        {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                foreach (var address in network.GetIPProperties().UnicastAddresses.Select(a => a.Address).Where(IsPrivate))
                    networks.Add(new(network.Name, address.ToString()));
        }
        catch (NetworkInformationException) { }
        return networks;
    }

    internal static bool IsPrivate(IPAddress address)
    {
        // IPv6 addresses are never counted as private.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        // The mask keeps the top four bits of the second byte: 172.31 gives 31 & 0xF0 = 16 and is
        // private, while 172.32 gives 32 and is not.
        return bytes[0] == 10 || bytes[0] == 172 && (bytes[1] & 0xF0) == 16 || bytes[0] == 192 && bytes[1] == 168;
    }
}
