/*
 * Tells whether a line came in together with a main product.
 */
namespace TalroVia.Presentation.Purchases;

public interface IProductLineRun
{
    bool CameWithMainProduct { get; }
}
