using System;
using System.Collections.Generic;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Where failed-attempt counts and lockouts survive a restart.
///
/// <para>Persisting the count is what stops a power cycle from zeroing the failed-attempt
/// budget; without it the limiter is in-memory policy and fails the moment a device
/// reboots (¬ß4.12.7).</para>
/// </summary>
public interface IAuthFailureStore
{
    LockoutState Read(Guid userUid);

    void Write(Guid userUid, LockoutState state);

    /// <returns>
    /// Every held state, keyed by user uid. The default reads each user in turn through
    /// <see cref="Read"/>; a store may answer in one pass instead.
    /// </returns>
    IReadOnlyDictionary<Guid, LockoutState> ReadMany(IReadOnlyCollection<Guid> userUids)
    {
        // Every requested uid gets an entry, so callers can index the result without checking for
        // absent users.
        ArgumentNullException.ThrowIfNull(userUids);
        var cleared = new Dictionary<Guid, LockoutState>();
        // Duplicate uids in the input collapse to one entry.
        foreach (var uid in userUids) cleared[uid] = Read(uid);
        return cleared;
    }
}
