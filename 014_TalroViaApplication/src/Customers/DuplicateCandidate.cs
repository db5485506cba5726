using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// One existing customer that a save was matched against, and the reason for the match.
/// </summary>
/// <param name="Existing">The customer already held.</param>
/// <param name="Reason">Which rule matched.</param>
/// <param name="MatchedValue">The value that matched.</param>
public readonly record struct DuplicateCandidate(Customer Existing, DuplicateReason Reason, string MatchedValue);
