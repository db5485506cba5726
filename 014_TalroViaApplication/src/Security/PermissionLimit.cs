namespace TalroVia.Application.Security;

/// <summary>
/// The greatest amount a person may spend through one permission, stated in the currency's
/// smallest unit.
///
/// A limit is either not held, held with no ceiling (<see cref="Unbounded"/>), or held up to a
/// ceiling (<see cref="UpTo"/>).
/// </summary>
public readonly record struct PermissionLimit : IEquatable<PermissionLimit>
{
    /// <summary>
    /// All false/zero in the default struct, so default(PermissionLimit) equals NotHeld.
    /// </summary>
    private readonly bool _held;
    private readonly bool _unbounded;
    /// <summary>
    /// Ignored when unbounded or not held; Unbounded and NotHeld both store 0, so only the flags
    /// distinguish them from UpTo(0).
    /// </summary>
    private readonly long _scaledUnits;

    private PermissionLimit(bool held, bool unbounded, long scaledUnits)
    {
        _held = held;
        _unbounded = unbounded;
        _scaledUnits = scaledUnits;
    }

    /// <summary>Whether the person holds the key at all.</summary>
    public bool IsHeld => _held;

    /// <summary>True when the holder may exceed any number supplied.</summary>
    public bool IsUnbounded => _unbounded;

    /// <summary>The ceiling in the currency's smallest unit; meaningful only when held and bounded.</summary>
    public long ScaledUnits => _scaledUnits;

    /// <summary>Held, with no ceiling.</summary>
    public static PermissionLimit Unbounded { get; } = new(held: true, unbounded: true, scaledUnits: 0);

    /// <summary>A key the person does not hold; permits nothing.</summary>
    public static PermissionLimit NotHeld { get; } = new(held: false, unbounded: false, scaledUnits: 0);

    /// <summary>A held key bounded at <paramref name="scaledUnits"/>, the ceiling in the currency's smallest unit.</summary>
    public static PermissionLimit UpTo(long scaledUnits)
    {
        // Zero is allowed: UpTo(0) is held but permits only a request of 0 or less.
        ArgumentOutOfRangeException.ThrowIfNegative(scaledUnits);
        return new PermissionLimit(held: true, unbounded: false, scaledUnits);
    }

    /// <summary>True when the key is held and <paramref name="requestedScaledUnits"/> is within the ceiling.</summary>
    public bool Permits(long requestedScaledUnits) => IsHeld && (IsUnbounded || requestedScaledUnits <= ScaledUnits);

    /// <summary>
    /// The limit a person gets by holding both this limit and <paramref name="other"/> — the
    /// most-permissive merge applied to a limit: a key held by either side is held, no ceiling
    /// beats any ceiling, and otherwise the greater ceiling applies.
    /// </summary>
    public PermissionLimit Union(PermissionLimit other)
    {
        // NotHeld is the identity: NotHeld.Union(x) is x, and the order of arguments never changes
        // the result.
        if (!IsHeld)
        {
            return other;
        }

        if (!other.IsHeld)
        {
            return this;
        }

        // Unbounded absorbs everything: the union of "no limit" with anything is "no limit".
        if (IsUnbounded || other.IsUnbounded)
        {
            return Unbounded;
        }

        // Greater ceiling wins, for example UpTo(2000) with UpTo(5000) gives UpTo(5000); neither
        // is negative, so UpTo cannot throw here.
        return UpTo(Math.Max(ScaledUnits, other.ScaledUnits));
    }
}
