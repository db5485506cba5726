using System.Net.NetworkInformation;
using System.Net.Sockets;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// This computer's IPv4 address, read from the operating system. When the
/// query fails or is not supported the answer is null.
/// </summary>
[EditionFeature(Feature.Network)]
internal static class ThisComputerNetwork
{
    /// <summary>
    /// The first up, non-loopback, non-tunnel interface with a gateway and an
    /// IPv4 address, described as its name followed by that address. Null
    /// when no such interface exists.
    /// </summary>
    public static string? Describe()
    {
        try
        {
            // Interfaces are taken in the order the operating system lists them; the first that
            // qualifies wins.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                bool reachable = nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                        and not NetworkInterfaceType.Tunnel;
                if (!reachable)
                {
                    continue;
                }
                IPInterfaceProperties properties = nic.GetIPProperties();
                // An interface with no gateway is skipped as one that reaches no other network.
                if (properties.GatewayAddresses.Count == 0)
                {
                    continue;
                }
                UnicastIPAddressInformation? ipv4 = properties.UnicastAddresses.FirstOrDefault(
                    candidate => candidate.Address.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4 is { } address)
                {
                    return $"{nic.Name} ({address.Address})";
                }
            }
        }
        catch (NetworkInformationException)
        {
            // The query itself failed: no address to report.
        }
        catch (PlatformNotSupportedException)
        {
            // The operating system answers no such query.
        }
        return null;
    }
}
