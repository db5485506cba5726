using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>The request to open a till.</summary>
/// <param name="RegisterUid">The register to open, named by the caller.</param>
/// <param name="CountedFloat">Cash on hand at opening.</param>
/// <param name="Reason">The category spoken for the opening figure.</param>
/// <param name="Note">The operator's own words beside the category.</param>
/// <param name="ApprovedByUid">Who approved the opening, when someone had to; null otherwise.</param>
public readonly record struct OpenRegisterSession(
    Guid RegisterUid,
    Money CountedFloat,
    string Reason,
    string Note,
    Guid? ApprovedByUid = null);
