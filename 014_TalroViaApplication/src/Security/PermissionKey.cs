namespace TalroVia.Application.Security;

/// <summary>
/// A preverified permission name, obtainable from the validating factory.
///
/// This is a boundary in the same way <c>Money</c> is: <c>new PermissionKey("sales.creat")</c>
/// does not compile, only <c>PermissionKey.For("sales.creat")</c> does, and that operation
/// throws on a name nothing declares. A typo in a gate therefore fails when the key is created,
/// rather than producing a gate that quietly protects nothing.
///
/// Equality is by name alone. A key is an identity, not a grant — it carries nothing about a
/// person or about a limit, so results may be cached and compared freely. The zero value names
/// no operation; prefer <see cref="For"/> at every call site, because the zero value exists only
/// because a struct has one, and reading its <see cref="Name"/> throws.
/// </summary>
public readonly struct PermissionKey : IEquatable<PermissionKey>
{
    /// <summary>
    /// Null only in the zero value; every constructed key carries a name, so IsPresent, Name and
    /// ToString all branch on this one field.
    /// </summary>
    private readonly string? _name;

    private PermissionKey(string name) => _name = name;

    /// <summary>Create a key for a declared permission name.</summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is not in the catalog.</exception>
    public static PermissionKey For(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The catalog check happens once, here, so a misspelt name throws during type
        // initialisation of whoever declares the key rather than when a gate is first asked.
        if (!PermissionCatalog.IsDeclared(name))
        {
            throw new ArgumentException(
                $"'{name}' is not in the permission catalog. Permissions come from " +
                "10-users-roles-security-audit.md §4 and are declared in PermissionCatalog; a gate " +
                "on a name nothing declares enforces nothing, so the key cannot be created " +
                "(SEC-PRM-001, SEC-PRM-006).",
                nameof(name));
        }
        return new PermissionKey(name);
    }

    /// <summary>
    /// Creates a key without consulting the catalog. Internal to the application core.
    /// </summary>
    internal static PermissionKey Declare(string name) => new(name);

    /// <summary>
    /// The name. Throws on the zero value rather than returning null, so a caller that reached
    /// an ungated operation with a default key finds out instead of comparing against null.
    /// </summary>
    public string Name => _name ?? throw new InvalidOperationException(
        "A default PermissionKey names no operation. Create keys with PermissionKey.For.");

    /// <summary>Whether this key names anything. False only for the zero value.</summary>
    public bool IsPresent => _name is not null;

    /// <summary>
    /// Ordinal and case-sensitive: "Sales.Create" and "sales.create" are different keys, so no
    /// lookup folds case. Two zero values compare equal.
    /// </summary>
    public bool Equals(PermissionKey other) => string.Equals(_name, other._name, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is PermissionKey other && Equals(other);

    /// <summary>
    /// Must agree with Equals: the same ordinal comparer, and 0 for the zero value so all default
    /// keys share one bucket.
    /// </summary>
    public override int GetHashCode() => _name is null ? 0 : StringComparer.Ordinal.GetHashCode(_name);

    /// <summary>
    /// Never throws, unlike Name, so a default key can still be logged or shown in a debugger.
    /// </summary>
    public override string ToString() => _name ?? "(default)";

    public static bool operator ==(PermissionKey left, PermissionKey right) => left.Equals(right);

    public static bool operator !=(PermissionKey left, PermissionKey right) => !left.Equals(right);
}
