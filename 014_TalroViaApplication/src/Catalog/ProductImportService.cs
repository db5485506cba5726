/*
 * Defines the data shapes for catalog import and listing: a stored image record, an exception that
 * carries the product ceiling that was hit, and a list request. The request's defaults give a
 * grouped, name-sorted, ascending first page of 50 with no filters.
 */
namespace TalroVia.Application.Catalog;

// An image as held in store: the SHA-256 hash of its bytes, its media type and the bytes themselves.
public sealed record StoredProductImage(string Hash, string MediaType, byte[] Bytes);

public sealed class ProductLimitReachedException : Exception
{
	public ProductLimitReachedException(int ceiling)
		: base(FormattableString.Invariant($"The product limit of {ceiling} has been reached."))
	{
		// Kept as a property so callers can read the limit without parsing the invariant-formatted
		// message.
		Ceiling = ceiling;
	}
	public int Ceiling { get; }
}

public sealed record ProductListRequest
{
	public const int MaximumPageSize = 200;

	public const int NotSoldDays = 90;

	/// <summary>
	/// Defaults to an empty collection rather than null, so consumers can enumerate it without a
	/// null check.
	/// </summary>
	public IReadOnlyCollection<Guid> Matching { get; init; } = [];
	public ProductListShow Show { get; init; } = ProductListShow.Grouped;
	public IReadOnlySet<Guid> ExpandedFamilies { get; init; } = new HashSet<Guid>();
	public IReadOnlySet<Guid> CollapsedFamilies { get; init; } = new HashSet<Guid>();
	public ProductListBasis? Basis { get; init; }
	public ProductWorklist Worklist { get; init; } = ProductWorklist.All;
	public IReadOnlySet<Guid> AddedByImport { get; init; } = new HashSet<Guid>();
	public Guid? CategoryUid { get; init; }
	public Guid? BrandUid { get; init; }
	public ProductStockFilter Stock { get; init; } = ProductStockFilter.Any;
	public ProductListSort Sort { get; init; } = ProductListSort.Name;
	public bool IncludeMatchingUids { get; init; }
	public bool Descending { get; init; }
	public int PageIndex { get; init; }
	public int PageSize { get; init; } = 50;
}
