using System.Collections;

namespace TalroVia.Core.Db;

/// <summary>
/// One read-only page of rows, as a listing hands them back: the rows in the order given, counted
/// and indexed, and never changed through the page.
/// </summary>
/// <typeparam name="T">The row type.</typeparam>
public sealed class Page<T> : IReadOnlyList<T>
{
    private readonly IReadOnlyList<T> items;

    /// <summary>Wraps the rows of one page.</summary>
    /// <param name="items">The rows, in the order the listing gives them.</param>
    public Page(IReadOnlyList<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        this.items = items;
    }

    /// <inheritdoc />
    public int Count => items.Count;

    /// <inheritdoc />
    public T this[int index] => items[index];

    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
