namespace TalroVia.Application.Network;

/// <summary>
/// Whether this computer's branch makes decisions for itself or works at the
/// master PC's instruction. The seat that decides is the bind's information,
/// not the operator's.
/// </summary>
public interface IBranchRole
{
    /// <summary>
    /// Asynchronous because the role is read from the bind, not from anything the operator chose on
    /// this screen.
    /// </summary>
    Task<BranchRole> CurrentAsync(CancellationToken cancellationToken = default);
}
