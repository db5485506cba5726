namespace TalroVia.Application.Network;

/// <summary>
/// The forest as the screen sees it, kept apart from pairing. Pairing asks most
/// of the same questions, but it must not be paired because you wanted to look.
/// </summary>
public interface IBranchTopologyQuery
{
    /// <summary>
    /// Synchronous, and only reads: asking for the list must never start pairing.
    /// </summary>
    IReadOnlyList<BranchDeviceRow> Read();
}
