/*
 * Three states a search index check can report, numbered from one.
 */
namespace TalroVia.Application.Catalog;

public enum SearchIndexVerdict
{
    UpToDate = 1,
    Initialised = 2,
    ReindexRequired = 3,
}
