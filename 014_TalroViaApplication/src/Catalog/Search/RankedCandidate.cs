namespace TalroVia.Application.Catalog.Search;

/// <summary>One indexed term a search returned: its ranking key, the uid order its ties fall to, and where it was found.</summary>
internal readonly record struct RankedCandidate(long Key, int UidRank, int Ordinal, int Word);
