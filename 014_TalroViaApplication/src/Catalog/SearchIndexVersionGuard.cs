using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>Outcome of comparing the read-side DB's stamped normaliser version with this build's.</summary>
public readonly record struct SearchIndexCheck(SearchIndexVerdict Verdict, int? StoredVersion, int ExpectedVersion);

/// <summary>
/// Boot-time check of the search index's normaliser-version stamp — pure detect-and-report; the
/// re-index itself is a separate step. <see cref="Check"/> is safe to call every boot; it only
/// stamps the version when none was stored yet.
/// </summary>
public sealed class SearchIndexVersionGuard
{
    private readonly ISearchIndexStore index;

    public SearchIndexVersionGuard(ISearchIndexStore index)
    {
        ArgumentNullException.ThrowIfNull(index);
        this.index = index;
    }

    public SearchIndexCheck Check()
    {
        int? stored = index.ReadNormaliserVersion();
        if (stored == null)
        {
            // Only a missing stamp is written; a mismatched stamp is reported, never overwritten,
            // so a pending re-index is not hidden.
            index.WriteNormaliserVersion(5);
            return new SearchIndexCheck(SearchIndexVerdict.Initialised, null, 5);
        }

        // Any stored value other than 5, lower or higher, asks for a re-index.
        return stored.Value == 5
            ? new SearchIndexCheck(SearchIndexVerdict.UpToDate, stored, 5)
            : new SearchIndexCheck(SearchIndexVerdict.ReindexRequired, stored, 5);
    }
}

/// <summary>Progress of one re-index pass.</summary>
public readonly record struct SearchReindexProgress(int Done, int Total);
