using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>فئة للاستيراد (توحّد عبر UID).</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportCategory(Guid Uid, string Name, Guid? ParentUid, bool IsArchived);
