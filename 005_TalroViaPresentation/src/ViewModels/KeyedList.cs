using System.Collections.ObjectModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A fixed list of rows handed to a view, compared by its items: two lists holding equal rows in the same
/// order are equal, so re-reading the same rows does not read as a change to whoever compares them.
/// </summary>
public sealed class KeyedList<T> : ReadOnlyCollection<T>, IEquatable<KeyedList<T>>
{
    public KeyedList(IList<T> items)
        : base(items is null ? throw new ArgumentNullException(nameof(items)) : [.. items])
    {
    }

    public bool Equals(KeyedList<T>? other) =>
        other is not null && (ReferenceEquals(this, other) || this.SequenceEqual(other));

    public override bool Equals(object? obj) => Equals(obj as KeyedList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in this) hash.Add(item);
        return hash.ToHashCode();
    }
}
