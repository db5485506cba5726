/*
 * Reads attribute rows and the in-use value rows for find options.
 */
namespace TalroVia.Application.Catalog.Search;

public interface IFindOptionVocabulary
{
    IReadOnlyList<FindAttributeRow> Attributes();

    IReadOnlyList<FindValueRow> ValuesInUse();
}
