namespace TalroVia.Application.Catalog;

/// <summary>Makes variants of a product from the quick product dialog.</summary>
public interface IQuickProductVariants
{
    /// <summary>The attributes, with their values, that variants can be made over.</summary>
    IReadOnlyList<QuickVariantAxis> Attributes();

    /// <summary>Makes the variants the chosen values spell under the parent.</summary>
    Task<QuickVariantsOutcome> MakeAsync(Guid parentUid, IReadOnlyList<AttributeChoice> chosen, CancellationToken cancellationToken);
}
