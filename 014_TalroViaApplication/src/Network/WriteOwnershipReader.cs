
namespace TalroVia.Application.Network;

/// <summary>Reads write ownership, in the application layer rather than beside the page that draws it.</summary>
/// <remarks>
/// <para>
/// The directory is read fresh each time, because the one fact a terminal cannot know from its own files
/// is whether the writer has been replaced underneath it and the directory is the only place that says who
/// writes now.
/// </para>
/// </remarks>
public sealed class WriteOwnershipReader : IWriteOwnershipQuery
{
    private readonly Func<BranchRole> role;
    private readonly Func<Guid?> provenCoordinator;
    private readonly IBranchTopologyQuery directory;

    /// <param name="provenCoordinator">What the client's own files prove the coordinator is.</param>
    public WriteOwnershipReader(
        Func<BranchRole> role,
        Func<Guid?> provenCoordinator,
        IBranchTopologyQuery directory)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(provenCoordinator);
        ArgumentNullException.ThrowIfNull(directory);
        this.role = role;
        this.provenCoordinator = provenCoordinator;
        this.directory = directory;
    }

    public CoordinatorStanding Read()
    {
        // Any role other than client owns its own writes, so there is no coordinator to look up.
        if (role() != BranchRole.Client)
        {
            return CoordinatorStanding.Solo;
        }

        // A client whose own files prove no coordinator, as on a freshly paired terminal, reports
        // not originating and not known.
        var coordinator = provenCoordinator();
        if (coordinator is not { } id)
        {
            return new CoordinatorStanding(false, "", null);
        }

        // Only the directory says who writes now, so it is read on every call and never cached.
        foreach (var row in directory.Read())
        {
            if (row.DeviceUid == id)
            {
                return new CoordinatorStanding(false, row.Name, row.LastSeenUtc) { CoordinatorKnown = true };
            }
        }

        // A coordinator that is proven locally but absent from the directory is treated the same
        // as one that is unknown, with no name and no last-seen time.
        return new CoordinatorStanding(false, "", null);
    }
}
