namespace TalroVia.Adapters.Lan;

/// <summary>
/// What opening a channel to another computer came to: the verdict and, only when it is
/// <see cref="ChannelVerdict.Open"/>, the connection, which the caller then owns and disposes.
/// </summary>
public sealed record ChannelOutcome(ChannelVerdict Verdict, PeerConnection? Connection);
