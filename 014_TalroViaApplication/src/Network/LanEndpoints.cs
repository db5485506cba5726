namespace TalroVia.Application.Network;

using System;
using TalroVia.Core.Editions;

/// <summary>Where a branch computer is to be found on its local network, written down once so that the discovery datagram, the short message channel and the strings that read them do not restate it.</summary>
[EditionFeature(Feature.Connected)]
public static class LanEndpoints
{
    /// <summary>The UDP port on which a computer announces its existence and answers announcements.</summary>
    public const int DiscoveryPort = 47707;

    /// <summary>The TCP port on which one computer connects to another to read, write and stream.</summary>
    public const int ChannelPort = 47708;

    /// <summary>How many announcements may be missed before a peer a computer has stopped hearing is taken to have gone, because a datagram may legitimately not arrive.</summary>
    public const int AdvertisementRepeats = 3;

    /// <summary>How often a computer announces itself.
    /// <para>Frequent enough that a computer which comes online is found within a few seconds, and no more frequent than that, since a datagram is received by every other computer on the network whether or not it is interested and each one costs attention out of all proportion to its size.</para></summary>
    public static readonly TimeSpan AdvertisementInterval = TimeSpan.FromSeconds(5);

    /// <summary>How stale a sighting may be before the peer is taken to have gone.</summary>
    /// <remarks>This is <see cref="AdvertisementInterval" /> allowed to repeat <see cref="AdvertisementRepeats" /> times with a second to spare: a computer that stops announcing, from being switched off or asleep or suspended, is not heard again, and waiting is how a listener tells that apart from one whose datagram was merely lost.</remarks>
    public static readonly TimeSpan PeerFreshness = TimeSpan.FromSeconds(16);

    /// <summary>How long establishing the TCP connection itself may take, before any of the protocol's own timeouts apply.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Bounds the exchange both ends must make before a channel carries anything else.</summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Bounds the pairing exchange.</summary>
    public static readonly TimeSpan PairingExchangeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Bounds one replication exchange.
    /// <para>Longer than <see cref="HandshakeTimeout" />, since an exchange can legitimately take as long as its largest batch of data takes to read and write; as short as it can still be, so an exchange that is hung is recognised as hung rather than merely slow.</para></summary>
    public static readonly TimeSpan ReplicationExchangeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long a branch computer waits between replication exchanges.
    /// <para>Fifteen seconds is enough that work entered at one computer is at another within about that time.</para></summary>
    public static readonly TimeSpan ReplicationInterval = TimeSpan.FromSeconds(15);
}
