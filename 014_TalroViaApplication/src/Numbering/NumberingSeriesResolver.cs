using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Which numbering series a (document type, branch, register) tuple
/// should number from.
/// </summary>
/// <remarks>
/// <para>
/// Pure enough to test without a database: it speaks only to
/// <see cref="INumberingSeriesStore"/>, which itself speaks only to
/// definitions.
/// </para>
/// </remarks>
public static class NumberingSeriesResolver
{
    /// <summary>
    /// The most specific <b>ACTIVE</b> series applicable to
    /// (<paramref name="documentType"/>, <paramref name="branchUid"/>,
    /// <paramref name="registerUid"/>), falling back to the most
    /// specific active branch-wide series;
    /// <see langword="null"/> when no active series is assigned at either
    /// level.
    /// </summary>
    /// <param name="store">Where the operator's explicit assignments live.</param>
    /// <param name="documentType">The kind of document being numbered.</param>
    /// <param name="branchUid">The branch a sequence number is being drawn for.</param>
    /// <param name="registerUid">
    /// Which register the sequence number is being drawn for, or
    /// <see langword="null"/> when the surface has no register concept
    /// -- which resolves straight to the branch-wide fallback; there is
    /// no register binding to miss.
    /// The branch-scoped sentinel (<see cref="NumberingSeriesDefinition.BranchScopedRegister"/>)
    /// also resolves straight to the branch-wide tier.
    /// </param>
    /// <remarks>
    /// A register-bound series that has been disabled falls through to
    /// the branch-wide level rather than failing outright: an operator
    /// who disables a register-specific sequence mid-stream still has
    /// somewhere coherent to number documents from.
    /// </remarks>
    public static NumberingSeriesDefinition? Resolve(
        INumberingSeriesStore store,
        NumberedDocumentType documentType,
        Guid branchUid,
        Guid? registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Guid.Empty is the branch-scoped sentinel, so passing it skips the register lookup just
        // as a null register does.
        if (registerUid is { } specificRegister
            && specificRegister != NumberingSeriesDefinition.BranchScopedRegister)
        {
            var specific = store.FindByBinding(documentType, branchUid, specificRegister);

            // An inactive register-bound series is passed over, not returned, so the branch-wide
            // series takes over.
            if (specific is { IsActive: true })
            {
                return specific;
            }
        }

        // The branch-wide lookup runs for every caller, including one whose register-bound series
        // was found but inactive.
        var branchWide = store.FindByBinding(documentType, branchUid, registerUid: null);
        // An inactive branch-wide series gives null, so the caller never receives a disabled
        // series.
        return branchWide is { IsActive: true } ? branchWide : null;
    }
}
