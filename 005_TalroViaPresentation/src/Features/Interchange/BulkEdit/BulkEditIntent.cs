using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// What another screen asks the bulk-edit page to open with. A document's intent fills the chooser
/// with that document, as if the shop had picked it; a products intent locks the edit to exactly
/// the products handed over.
/// </summary>
/// <param name="Sources">Where the products come from, in order.</param>
/// <param name="IsLocked">True when the edit is held to these products and the chooser is not offered.</param>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkEditIntent(IReadOnlyList<BulkEditSource> Sources, bool IsLocked)
{
    /// <summary>Opens the products of one document.</summary>
    public static BulkEditIntent Document(BulkEditDocumentKind kind, Guid documentUid) =>
        new([new BulkEditSource(BulkEditSourceKind.Document, Uid: documentUid, DocumentKind: kind)], IsLocked: false);

    /// <summary>Opens exactly these products, locked to them.</summary>
    public static BulkEditIntent Products(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        return new([new BulkEditSource(BulkEditSourceKind.Products, ProductUids: productUids)], IsLocked: true);
    }
}
