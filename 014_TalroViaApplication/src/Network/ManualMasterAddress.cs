namespace TalroVia.Application.Network;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TalroVia.Core.Editions;

/// <summary>A computer about to be told to take a branch's data from another, written by whoever told it.</summary>
/// <param name="Host">As written, kept exactly as written rather than normalised, so the message sent to the master and the words shown before it are both the words whoever pressed the button chose.</param>
/// <param name="Address">The address when <paramref name="Host" /> is written as one, or <see langword="null" /> for a computer name.</param>
[EditionFeature(Feature.Connected)]
public sealed record ManualMasterEndpoint(string Host, IPAddress? Address)
{
    /// <summary>Gets the text the computer was named by.</summary>
    public string Text => this.Host;
}

/// <summary>Reads what whoever pressed the button wrote.</summary>
[EditionFeature(Feature.Connected)]
public static class ManualMasterAddress
{
    /// <summary>Reads what was written.
    /// <para>Refusing anything that is not exactly a computer and its port, rather than normalising.</para></summary>
    /// <param name="text">What was written.</param>
    /// <param name="endpoint">The address, or <see langword="null" /> when nothing usable was typed, in which case this returns <see langword="false" />.</param>
    /// <param name="problem">What was wrong with it when nothing usable was typed.</param>
    /// <returns><see langword="true" /> when the text names a computer and its port.</returns>
    public static bool TryParse(string? text, out ManualMasterEndpoint? endpoint, out ManualAddressProblem problem)
    {
        endpoint = null;
        problem = ManualAddressProblem.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // From here on, every failure that sets nothing more specific is reported as not being an
        // address.
        problem = ManualAddressProblem.NotAnAddress;
        if (!NetworkAddress.TryParse(text, out var parsed) || parsed is not { } network)
        {
            return false;
        }

        // Only the channel port is accepted, because the connection is made on that port and any
        // other port would be used for nothing.
        if (network.Port != LanEndpoints.ChannelPort)
        {
            problem = ManualAddressProblem.PortNotUsed;
            return false;
        }

        var host = network.Host;
        IPAddress? address = null;
        // Text made only of digits and dots is judged as an address; anything else must pass as a
        // computer name.
        if (LooksNumeric(host))
        {
            // Only four numeric groups: a dotted number with another dot on the end neither addresses a computer nor names one.
            if (!IPAddress.TryParse(host, out address) || address.AddressFamily != AddressFamily.InterNetwork || host.Count(character => character == '.') != 3)
            {
                return false;
            }

            var octets = address.GetAddressBytes();
            // Multicast and reserved addresses start at 224 in the first octet, so any first octet
            // from 224 upward is refused.
            if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast) || octets[0] >= 224)
            {
                // The local machine, the unspecified address, the broadcast one and multicast ones are described as what they are rather than as a computer that could not be found.
                problem = ManualAddressProblem.NotAnotherComputer;
                return false;
            }
        }
        else if (!IsComputerName(host))
        {
            return false;
        }

        endpoint = new ManualMasterEndpoint(host, address);
        // On success the problem is reset to its default, so a caller never sees a problem left
        // over from the earlier checks.
        problem = default;
        return true;
    }

    private static bool LooksNumeric(string host) => host.All(character => char.IsAsciiDigit(character) || character == '.');

    private static bool IsComputerName(string host)
    {
        // A name may be at most 253 characters and may not start with a hyphen or a dot, nor end
        // with a dot.
        if (host.Length > 253 || host.StartsWith('-') || host.StartsWith('.') || host.EndsWith('.'))
        {
            return false;
        }

        return host.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }
}

/// <summary>The answer about an address typed by hand.</summary>
/// <param name="Verdict">Whether it named one understood immediately or is to be asked after.</param>
/// <param name="Address">The address.</param>
/// <param name="Peer">The computer that accounts for the address, or <see langword="null" />.</param>
/// <param name="Beacon">The beacon that accounts for the address, or <see langword="null" />.</param>
/// <param name="Problem">What was wrong, when <paramref name="Address" /> was not an address.</param>
[EditionFeature(Feature.Connected)]
public sealed record ManualAddressResult(ManualAddressVerdict Verdict, string Address, DiscoveredPeer? Peer = null, MasterPcBeacon? Beacon = null, ManualAddressProblem? Problem = null)
{
    /// <summary>Gets a value indicating whether it is found.</summary>
    public bool IsFound => this.Verdict == ManualAddressVerdict.Found;
}
