using System;

namespace TalroVia.Application.Finance;

/// <summary>One posting an account store reads, before the money is named
/// and the balance run.</summary>
/// <param name="OccurredAt">The instant of the posting.</param>
/// <param name="SourceType">The posting's source code.</param>
/// <param name="Description">What the posting was, in words.</param>
/// <param name="DocumentNumber">The record's number.</param>
/// <param name="DebitE4">What came in, zero when none did.</param>
/// <param name="CreditE4">What went out, zero when none did.</param>
/// <param name="ActorName">Who made the posting.</param>
/// <param name="IsReversal">Whether the posting undoes another.</param>
/// <param name="IsVoided">Whether its record has been voided.</param>
public readonly record struct AccountLeg(DateTimeOffset OccurredAt, int SourceType, string Description, string DocumentNumber, long DebitE4, long CreditE4, string ActorName, bool IsReversal, bool IsVoided)
{
    /// <summary>Which record the posting came from. An account store that
    /// reads legs carries it, anything else leaves it empty.</summary>
    public Guid SourceUid { get; init; }
}
