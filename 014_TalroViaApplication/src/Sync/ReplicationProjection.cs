/*
 * Defines the states reported for pending replication work, for product picture arrival and for
 * seeding; only the picture enum carries the replication edition marker.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

public enum PendingWorkReason
{
    NotYetAttempted = 1,
    Retrying = 2,
    SetAside = 3
}

[EditionFeature(Feature.Replication)]
public enum ProductPictureState
{
    NoPictures = 0,
    AllHeld = 1,
    Arriving = 2,
    NotOnMainComputer = 3
}

public enum SeedingState
{
    Complete = 1,
    Pending = 2,
    InProgress = 3,
    Deferred = 4
}
