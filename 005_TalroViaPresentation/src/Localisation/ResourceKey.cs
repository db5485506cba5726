namespace TalroVia.Presentation.Localisation;

/// <summary>
/// A stable identifier for one piece of text in the string catalogue.
/// </summary>
public readonly struct ResourceKey : IEquatable<ResourceKey>
{
    /// <summary>
    /// Null only in default(ResourceKey); For never stores null or whitespace.
    /// </summary>
    private readonly string? _value;

    private ResourceKey(string value) => _value = value;

    /// <summary>
    /// Names the string with the given catalogue identifier, in the form <c>area.surface.element</c>.
    /// </summary>
    public static ResourceKey For(string value)
    {
        // Rejects null, empty and whitespace, so any key built through For is present; only
        // default(ResourceKey) is absent.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return new ResourceKey(value);
    }

    /// <summary>
    /// Whether the key names anything, for a slot left empty by design.
    /// </summary>
    public bool IsPresent => _value is not null;

    /// <summary>
    /// The catalogue identifier.
    /// </summary>
    public string Value => _value
        ?? throw new InvalidOperationException(
            "A default ResourceKey has no catalog identifier. Create keys with ResourceKey.For.");

    /// <summary>
    /// Ordinal and case-sensitive: "a.B" and "a.b" are different keys. Two default keys compare
    /// equal.
    /// </summary>
    public bool Equals(ResourceKey other) => string.Equals(_value, other._value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ResourceKey other && Equals(other);

    /// <summary>
    /// Must stay consistent with Equals: ordinal hashing, and 0 for the default key.
    /// </summary>
    public override int GetHashCode() => _value is null ? 0 : StringComparer.Ordinal.GetHashCode(_value);

    /// <summary>
    /// Returns "(default)" for display only; use Value to get the identifier.
    /// </summary>
    public override string ToString() => _value ?? "(default)";

    public static bool operator ==(ResourceKey left, ResourceKey right) => left.Equals(right);

    public static bool operator !=(ResourceKey left, ResourceKey right) => !left.Equals(right);
}
