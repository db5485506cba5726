using TalroVia.Core.Identity;

namespace TalroVia.Application.Catalog;

/// <summary>Orders UUIDv7 values by their stored form.</summary>
internal sealed class Uuid7Comparer : IComparer<Guid>
{
    internal static Uuid7Comparer Instance { get; } = new Uuid7Comparer();

    /// <summary>
    /// Ordering follows Uuid7Storage, not Guid.CompareTo, so sorted results match the stored form.
    /// </summary>
    public int Compare(Guid x, Guid y) => Uuid7Storage.Compare(x, y);
}
