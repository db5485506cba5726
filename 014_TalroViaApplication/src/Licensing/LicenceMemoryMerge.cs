using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// SPEC-F17 §16 — the cross-copy decision. A copy enters the merge wholly as its
/// <see cref="LicenceMemoryCopyRead.Record"/> or is wholly refused by name.
/// </summary>
[EditionFeature(Feature.Licensed)]
public static class LicenceMemoryMerge
{
    /// <summary>
    /// The merged outcome of every readable copy. Every copy that fails its tag,
    /// carries an unverifiable or foreign token, or is pinned to another business
    /// is refused by name.
    /// </summary>
    /// <param name="copies">Every copy, already read — including each failure.</param>
    /// <param name="sealedBusiness">
    /// The seal's business on the machine: the merged pin when no authenticated
    /// copy carries one.
    /// </param>
    /// <param name="verify">
    /// Verifies a token over exactly the read bytes it was decoded from.
    /// </param>
    /// <param name="inForceBusiness">
    /// The business in force, when known: it is the merged pin ahead of every
    /// copy's own pin and the seal.
    /// </param>
    /// <param name="custody">
    /// Pending-state custody is in force: a phone activation counts only from an
    /// authenticated copy.
    /// </param>
    public static LicenceMemoryMergeResult Merge(
        IReadOnlyList<LicenceMemoryCopyRead> copies,
        Guid? sealedBusiness,
        ILicenceTokenSignatureVerifier verify,
        Guid? inForceBusiness = null,
        bool custody = false)
    {
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(verify);

        var rejections = new List<LicenceMemoryRejection>();

        // A tag failure is a whole copy refused by name, counters included.
        var readable = new List<(string Name, LicenceMemoryRecord Record, bool Authenticated)>();

        foreach (var copy in copies)
        {
            if (copy.Rejected)
            {
                rejections.Add(new LicenceMemoryRejection(
                    copy.Name,
                    LicenceMemoryRejectionReason.TagFailed));
                continue;
            }

            if (copy.Record is { } record)
            {
                readable.Add((copy.Name, record, copy.Authenticated));
            }
        }

        // Whether any copy was present at all, readable or not.
        var anyCopyPresent = copies.Count > 0;

        if (readable.Count == 0)
        {
            return new LicenceMemoryMergeResult(null, rejections, AnyCopyPresent: anyCopyPresent);
        }

        // Verify each token once, over exactly its own bytes (§16.1). The two
        // foldings below each re-read this map rather than re-verify.
        var verified = new Dictionary<(string Copy, bool Trial), DecodedLicenceToken>();

        foreach (var (name, record, _) in readable)
        {
            Note(name, record.TrialToken, trial: true, verify, verified, rejections);
            Note(name, record.PaidToken, trial: false, verify, verified, rejections);
        }

        // The merged pin: the business in force, else the earliest pin of an
        // authenticated copy, else the seal, else the earliest pin of any other
        // copy, else the business of the earliest issued verified token.
        Guid? pin = inForceBusiness
                    ?? EarliestPin(readable.Where(static copy => copy.Authenticated))
                    ?? sealedBusiness
                    ?? EarliestPin(readable.Where(static copy => !copy.Authenticated))
                    ?? verified.Values
                        .OrderBy(static token => token.Claims.IssuedAt)
                        .Select(static token => (Guid?)token.Claims.BusinessId)
                        .FirstOrDefault();

        // A copy whose PIN disagrees is refused by name, counters and trial
        // mark with it (§16.4) — its pin may itself be the tampered field.
        var live = new List<(string Name, LicenceMemoryRecord Record, bool Authenticated)>();

        foreach (var copy in readable)
        {
            if (pin is { } known
                && copy.Record.PinnedBusinessUid is { } recorded
                && recorded != known)
            {
                rejections.Add(new LicenceMemoryRejection(
                    copy.Name,
                    LicenceMemoryRejectionReason.PinMismatch));
                continue;
            }

            live.Add(copy);
        }

        if (live.Count == 0)
        {
            return new LicenceMemoryMergeResult(null, rejections, AnyCopyPresent: anyCopyPresent);
        }

        // Each verified token of a live copy must carry the merged pin; the
        // survivors fold into one trial and one paid winner.
        DecodedLicenceToken? trialToken = null;
        DecodedLicenceToken? paidToken = null;

        foreach (var copy in live)
        {
            Keep(copy.Name, trial: true);
            Keep(copy.Name, trial: false);
        }

        // The trial run's expiry — the winning trial token's claims, else the
        // earliest phone mark's end.
        DateTimeOffset? trialEnd = trialToken?.Claims.SubscriptionExpiry
                                   ?? live
                                       .Where(static copy => copy.Record.PhoneTrial is not null)
                                       .Select(static copy => (DateTimeOffset?)copy.Record.PhoneTrial!.Ends)
                                       .Min();

        var earliestMark = live
            .Where(static copy => copy.Record.PhoneTrial is not null)
            .Select(static copy => copy.Record.PhoneTrial!)
            .OrderBy(static mark => mark.Ends)
            .FirstOrDefault();

        var minStart = live
            .Where(copy => trialEnd is not null
                           && copy.Record.StartsCountedForEnd == trialEnd)
            .Select(static copy => copy.Record.StartsAfterEnd)
            .DefaultIfEmpty(0)
            .Max();

        var anchor = live
            .Select(static copy => copy.Record)
            .OrderByDescending(static record => record.SeenAtWrite)
            .First();

        var derived = new LicenceMemoryRecord(
            Version: LicenceMemoryRecord.CurrentVersion,
            PinnedBusinessUid: pin,
            FirstWritten: live.Min(static copy => copy.Record.FirstWritten),
            LatestSeen: live.Max(static copy => copy.Record.LatestSeen),
            TrialToken: trialToken?.TokenBytes,
            PaidToken: paidToken?.TokenBytes,
            PhoneTrial: earliestMark,
            PhoneActivation: live.Any(Has),
            StartsAfterEnd: minStart,
            StartsCountedForEnd: minStart > 0 ? trialEnd : null,
            StartsTotal: live.Max(static copy => copy.Record.StartsTotal),
            SeenAtWrite: anchor.SeenAtWrite,
            TickAtWrite: anchor.TickAtWrite,
            LogonKeyHash: anchor.LogonKeyHash);

        return new LicenceMemoryMergeResult(derived, rejections, AnyCopyPresent: anyCopyPresent);

        // A verified token of another business is refused as foreign; the trial
        // winner is chosen by Supersedes, the paid winner by the later IAT.
        void Keep(string name, bool trial)
        {
            if (!verified.TryGetValue((name, trial), out var token))
            {
                return;
            }

            if (pin is { } business && token.Claims.BusinessId != business)
            {
                rejections.Add(new LicenceMemoryRejection(
                    name,
                    LicenceMemoryRejectionReason.ForeignToken));
                return;
            }

            if (trial)
            {
                if (trialToken is null || Supersedes(token, trialToken))
                {
                    trialToken = token;
                }
            }
            else if (paidToken is null || token.Claims.IssuedAt > paidToken.Claims.IssuedAt)
            {
                paidToken = token;
            }
        }

        // A phone activation counts from an unauthenticated copy only outside custody.
        bool Has((string Name, LicenceMemoryRecord Record, bool Authenticated) copy)
            => copy.Record.PhoneActivation && (copy.Authenticated || !custody);
    }

    /// <summary>
    /// The verified reading of one stored record: the trial end from its verified
    /// trial token, else its phone mark; phone activation from a verified paid
    /// token, or from the record's own mark while that is live; the starts after
    /// the end only while they were counted against that same end.
    /// </summary>
    public static LicenceMemoryView ToView(
        LicenceMemoryRecord? record,
        bool anyCopyRejected,
        bool phoneActivationLive,
        ILicenceTokenSignatureVerifier verify)
    {
        ArgumentNullException.ThrowIfNull(verify);

        if (record is null)
        {
            return new LicenceMemoryView(null, DateTimeOffset.MinValue, false, 0, null, anyCopyRejected);
        }

        DecodedLicenceToken? trial = record.TrialToken is { } tt ? verify.Verify(tt) : null;
        DecodedLicenceToken? pay = record.PaidToken is { } pt ? verify.Verify(pt) : null;

        var start = trial?.Claims.SubscriptionExpiry ?? record.PhoneTrial?.Ends;

        return new LicenceMemoryView(
            start,
            record.LatestSeen,
            pay is not null || (phoneActivationLive && record.PhoneActivation),
            start is not null && record.StartsCountedForEnd == start ? record.StartsAfterEnd : 0,
            record.PinnedBusinessUid,
            anyCopyRejected);
    }

    private static void Note(
        string name,
        byte[]? bytes,
        bool trial,
        ILicenceTokenSignatureVerifier verify,
        Dictionary<(string, bool), DecodedLicenceToken> verified,
        List<LicenceMemoryRejection> rejections)
    {
        if (bytes is not { Length: > 0 })
        {
            return;
        }

        var token = verify.Verify(bytes);
        var fits = trial
            ? token?.Claims.Kind == LicenceKind.Trial
            : token?.Claims.Kind != LicenceKind.Trial;

        if (token is null || !fits)
        {
            rejections.Add(new LicenceMemoryRejection(
                name,
                LicenceMemoryRejectionReason.UnverifiedToken));
            return;
        }

        verified[(name, trial)] = token;
    }

    private static Guid? EarliestPin(IEnumerable<(string Name, LicenceMemoryRecord Record, bool Authenticated)> copies)
        => copies
            .Where(static copy => copy.Record.PinnedBusinessUid is not null)
            .OrderBy(static copy => copy.Record.FirstWritten)
            .ThenBy(static copy => copy.Name, StringComparer.Ordinal)
            .Select(static copy => copy.Record.PinnedBusinessUid)
            .FirstOrDefault();

    /// <summary>
    /// SPEC-F17 §16.4: the higher <c>IAT</c> wins; on a tie the candidate
    /// supersedes only when both carry an <c>EXP</c> and the candidate's is the
    /// earlier; otherwise the current token stays in place.
    /// </summary>
    internal static bool Supersedes(DecodedLicenceToken candidate, DecodedLicenceToken current)
    {
        var order = candidate.Claims.IssuedAt.CompareTo(current.Claims.IssuedAt);

        if (order != 0)
            return order > 0;

        return candidate.Claims.SubscriptionExpiry is { } mine
               && current.Claims.SubscriptionExpiry is { } theirs
               && mine < theirs;
    }
}
