namespace TalroVia.Application.Catalog;

/// <summary>Counts the catalogue and names its newest products, for an edition's product limit.</summary>
public interface INewestProductReader
{
    /// <summary>How many products the catalogue holds.</summary>
    int CountAll();

    /// <summary>The uids of the <paramref name="count"/> newest products.</summary>
    IReadOnlyList<Guid> Newest(int count);
}
