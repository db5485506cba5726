namespace TalroVia.Application.Sync;

/// <summary>The verdict on a grant, together with the grant it concerns.</summary>
public sealed record SequenceGrantOutcome(SequenceGrantVerdict Verdict, SequenceGrant Grant);
