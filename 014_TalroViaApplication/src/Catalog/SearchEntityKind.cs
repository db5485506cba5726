namespace TalroVia.Application.Catalog;

/// <summary>Which kind of record a search index term belongs to; the value is what the index stores.</summary>
public enum SearchEntityKind
{
    /// <summary>A catalogue product.</summary>
    Product = 1,
}
