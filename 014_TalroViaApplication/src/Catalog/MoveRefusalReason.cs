/*
 * Reasons a product is refused from a move; zero names no reason.
 */
namespace TalroVia.Application.Catalog;

public enum MoveRefusalReason
{
    UnknownProduct = 1,
    VariantMovesWithParent = 2,
}
