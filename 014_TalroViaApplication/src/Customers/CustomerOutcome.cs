using System.Collections.Generic;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Security;
using AuditValue = TalroVia.Core.Auditing.AuditValue;

namespace TalroVia.Application.Customers;

/// <summary>
/// What a customer edit amounted to, together with any existing customers that hold the same details.
/// </summary>
public readonly record struct CustomerOutcome(
    CustomerVerdict Verdict,
    Guid Uid,
    IReadOnlyList<DuplicateCandidate>? Duplicates = null)
{
    /// <summary>The duplicates found; empty when there were none.</summary>
    public IReadOnlyList<DuplicateCandidate> Candidates => Duplicates ?? System.Array.Empty<DuplicateCandidate>();
}
