/*
 * Datastore tripwire modes; Off is zero, so an unset field means off.
 */
namespace TalroVia.Composition;

public enum DatastoreTripwireMode
{
    Off = 0,
    Count = 1,
    Log = 2,
    Throw = 3,
}
