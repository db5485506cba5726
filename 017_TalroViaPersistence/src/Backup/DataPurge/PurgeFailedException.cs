using System;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>
/// Raised before anything is committed when the removal cannot restate the books exactly, and between the two phases when the
/// save abandons. The database is returned to its state before the call.
/// </summary>
[EditionFeature(Feature.DataPurge)]
internal sealed class PurgeFailedException : Exception
{
    /// <summary>
    /// Pass the underlying failure as inner so its cause stays attached when the save abandons.
    /// </summary>
    public PurgeFailedException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
