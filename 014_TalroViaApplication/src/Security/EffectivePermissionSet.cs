using System;
using System.Collections.Frozen;
using System.Collections.Generic;
namespace TalroVia.Application.Security;

/// <summary>
/// The only <see cref="IPermissionSet"/> and the only <see cref="IPermissionLimits"/> ‚Äî
/// a <b>single</b> class implementing both interfaces.
///
/// <para>Serving both interfaces from one object keeps whether a permission is held and
/// how far it reaches from being answered by different sources.</para>
///
/// <para>It answers a point query rather than enumerating (¬ß6.1): a capability guard
/// consults the set on every privileged action, so the projection is an index rather
/// than a list to walk.</para>
/// </summary>
public sealed class EffectivePermissionSet : IPermissionSet, IPermissionLimits
{
    public static EffectivePermissionSet None { get; } = new(
        FrozenSet<PermissionKey>.Empty, FrozenDictionary<PermissionKey, PermissionLimit>.Empty);

    private readonly FrozenSet<PermissionKey> held;
    private readonly FrozenDictionary<PermissionKey, PermissionLimit> limits;

    private EffectivePermissionSet(
        FrozenSet<PermissionKey> held, FrozenDictionary<PermissionKey, PermissionLimit> limits)
    {
        this.held = held;
        this.limits = limits;
    }

    public IReadOnlyCollection<PermissionKey> Held => held;

    public bool Has(PermissionKey permission) => held.Contains(permission);

    public PermissionLimit LimitFor(PermissionKey permission)
    {
        // A permission not held reports NotHeld even if a limit were recorded, so Has and LimitFor
        // never disagree.
        if (!held.Contains(permission)) return PermissionLimit.NotHeld;
        // A held key with no recorded limit reaches without bound.
        return limits.TryGetValue(permission, out var limit) ? limit : PermissionLimit.Unbounded;
    }

    /// <returns>
    /// A set granting each key's assignments unioned (¬ß6.2): two holdings of the
    /// same key combine.
    ///
    /// <para>A key outside the catalog is refused rather than projected (¬ß6.6).</para>
    /// </returns>
    public static EffectivePermissionSet Of(IEnumerable<KeyValuePair<PermissionKey, PermissionLimit>> holdings)
    {
        ArgumentNullException.ThrowIfNull(holdings);

        var combined = new Dictionary<PermissionKey, PermissionLimit>();
        foreach (var (key, limit) in holdings)
        {
            // The whole projection fails on the first undeclared key, so no partial set is ever
            // built from a bad list.
            if (!PermissionCatalog.IsDeclared(key))
            {
                throw new ArgumentException(
                    FormattableString.Invariant($"'{key}' is not in the permission catalog and cannot be granted. §6.6 requires an unknown identifier to be refused rather than silently granted."),
                    nameof(holdings));
            }
            // Repeated holdings of a key fold through Union in input order, so two grants of one
            // permission widen rather than the later overwriting the earlier.
            combined[key] = combined.TryGetValue(key, out var earlier) ? earlier.Union(limit) : limit;
        }

        // Both frozen views come from the same combined map, so every limit key is also a held
        // key.
        return new EffectivePermissionSet(combined.Keys.ToFrozenSet(), combined.ToFrozenDictionary());
    }
}
