namespace TalroVia.Presentation.Catalog;

/// <summary>
/// Where the customer display's trade-in slots and layouts get product pictures from; the composition root hands
/// one in (built over the product image store and the picture renderer). The display only carries it.
/// </summary>
public interface IProductImageSource
{
}
