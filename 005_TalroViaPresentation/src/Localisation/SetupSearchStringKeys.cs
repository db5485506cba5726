namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys for the screen-search box and its results list.
/// </summary>
public static class SetupSearchStringKeys
{
	/// <summary>The words in the box when nothing has been typed.</summary>
	public static readonly ResourceKey Placeholder = ResourceKey.For("setup.search.placeholder");

	/// <summary>The control's own label, and the results' too.</summary>
	public static readonly ResourceKey BoxName = ResourceKey.For("setup.search.box_name");

	/// <summary>Read once when the results open.</summary>
	public static readonly ResourceKey ResultsName = ResourceKey.For("setup.search.results_name");

	/// <summary>A match's own name.</summary>
	public static readonly ResourceKey ResultName = ResourceKey.For("setup.search.result_name");
	/// <summary>
	/// Clear empties the box. Header and Found caption the results list.
	/// </summary>
	public static readonly ResourceKey Clear = ResourceKey.For("setup.search.clear");
	public static readonly ResourceKey Header = ResourceKey.For("setup.search.header");
	public static readonly ResourceKey Found = ResourceKey.For("setup.search.found");
	/// <summary>
	/// Names the tab a match lives on, shown with each result.
	/// </summary>
	public static readonly ResourceKey WhereTab = ResourceKey.For("setup.search.where_tab");
	/// <summary>
	/// NoneHeading and NoneText are shown together when a search finds nothing.
	/// </summary>
	public static readonly ResourceKey NoneHeading = ResourceKey.For("setup.search.none_heading");
	public static readonly ResourceKey NoneText = ResourceKey.For("setup.search.none_text");
	public static readonly ResourceKey Foot = ResourceKey.For("setup.search.foot");
}
