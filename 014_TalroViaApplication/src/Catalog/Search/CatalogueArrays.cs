namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// A catalogue at rest: the word table, the inverted index over it and the columns a hit is ranked and presented from. None of the
/// arrays is edited in place once the value is built — the next build puts a fresh one in the slot — so a reader reads them without
/// a lock.
/// </summary>
internal sealed class CatalogueArrays(
    WordTable words, int[] postingStart, int[] postings, Guid[] uids, bool[] archived, int[] popularity, int[] uidRank,
    int[] firstStart, int[] firstWords, byte[] nameWordCount)
{
  internal WordTable Words { get; } = words;

  internal int[] PostingStart { get; } = postingStart;

  internal int[] Postings { get; } = postings;

  /// <summary>
  /// Uids, Archived, Popularity and UidRank are read by product position. Postings seem to index
  /// these same positions, with PostingStart marking where each word's run begins.
  /// </summary>
  internal Guid[] Uids { get; } = uids;

  internal bool[] Archived { get; } = archived;

  internal int[] Popularity { get; } = popularity;

  internal int[] UidRank { get; } = uidRank;

  internal int[] FirstStart { get; } = firstStart;

  internal int[] FirstWords { get; } = firstWords;

  internal byte[] NameWordCount { get; } = nameWordCount;
}
