using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog;

/// <summary>The search index: the terms each record is found by, read by prefix, and the normaliser version they were written under.</summary>
public interface ISearchIndexStore
{
    /// <summary>Replaces every term of one record with <paramref name="terms"/>.</summary>
    void Replace(SearchEntityKind kind, Guid entityUid, IReadOnlyList<SearchTermEntry> terms);

    /// <summary>The terms starting with <paramref name="prefix"/>, at most <paramref name="maximumCandidates"/>, and whether more were left.</summary>
    (IReadOnlyList<SearchCandidate> Candidates, bool Truncated) PrefixScan(SearchEntityKind kind, string prefix, int maximumCandidates);

    /// <summary>As above, reading only the terms written in <paramref name="fields"/>.</summary>
    (IReadOnlyList<SearchCandidate> Candidates, bool Truncated) PrefixScan(SearchEntityKind kind, string prefix, int maximumCandidates, SearchWeightMask fields);

    /// <summary>The normaliser version the index was stamped with, null when never stamped.</summary>
    int? ReadNormaliserVersion();

    /// <summary>Stamps the index with the normaliser version it was written under.</summary>
    void WriteNormaliserVersion(int version);
}
