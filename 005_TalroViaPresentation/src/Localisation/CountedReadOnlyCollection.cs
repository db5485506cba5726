using System.Collections;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// A read-only view of a list the caller hands over and no longer touches: its count and its items
/// in order, with no way back to the list to change it.
/// </summary>
public sealed class CountedReadOnlyCollection<T> : IReadOnlyCollection<T>
{
    private readonly List<T> _items;

    public CountedReadOnlyCollection(List<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = items;
    }

    public int Count => _items.Count;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
