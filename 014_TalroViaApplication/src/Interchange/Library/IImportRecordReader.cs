using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Reads IMPORT RECORDS for the Product Library screen.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IImportRecordReader
{
    /// <summary>How many imported files the library holds.</summary>
    int Count();

    /// <summary>
    /// skip and take page the records. Count() gives the total to page against.
    /// </summary>
    IReadOnlyList<ImportRecordSummary> Page(int skip, int take);

    /// <summary>
    /// The record by uid, or by number when one is given. Null when there is none.
    /// </summary>
    ImportRecordSummary Find(Guid uid, string number = "");

    /// <summary>
    /// One page of the product uids this import still links.
    /// </summary>
    IReadOnlyList<Guid> ProductsOf(Guid uid, int skip, int take);

    /// <summary>How many links the import still has — the count <see cref="ProductsOf"/>'s page boundaries cut against.</summary>
    int ProductCountOf(Guid uid);
}

/// <summary>
/// Imported products nobody has sold or stocked since.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IImportedNeverStockedReader
{
    /// <summary>
    /// <paramref name="days"/> before <paramref name="now"/> is the cutoff; <paramref name="minimumAdded"/>
    /// is the fewest that must have been added.
    /// </summary>
    IReadOnlyList<ImportedNeverStocked> Read(DateTimeOffset now, int days, int minimumAdded);
}
