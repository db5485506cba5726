using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The ONE import snapshot the bulk-create steps share instead of loading it again each time.
/// </summary>
[EditionFeature(Feature.Purchases)]
public sealed class BulkCreateShop
{
    private readonly IImportSnapshotSource source;
    // Read and written with volatile semantics, so any caller thread sees the latest snapshot.
    private ImportSnapshot? kept;

    public BulkCreateShop(IImportSnapshotSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        this.source = source;
    }

    /// <summary>The kept snapshot, or a fresh one if none is kept.</summary>
    public ImportSnapshot Current()
        => System.Threading.Volatile.Read(in kept) ?? Refresh();

    /// <summary>ALWAYS a fresh snapshot straight from the source, kept for later calls.</summary>
    public ImportSnapshot Refresh()
    {
        var snapshot = source.Load();
        System.Threading.Volatile.Write(ref kept, snapshot);
        return snapshot;
    }

    /// <summary>Drops the kept snapshot, so the next read loads fresh data.</summary>
    public void Forget() => System.Threading.Volatile.Write(ref kept, null);
}
