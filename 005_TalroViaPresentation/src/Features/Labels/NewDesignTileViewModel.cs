namespace TalroVia.Presentation.Features.Labels;

using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

/// <summary>
/// A design-list tile that starts a new, unsaved design.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class NewDesignTileViewModel
{
	private readonly DesignsWords words;

	/// <param name="words">The shared words; every string comes from them.</param>
	public NewDesignTileViewModel(DesignsWords words)
	{
		// A null words would only fail later, when Title or Hint is first read; throwing here ties
		// the fault to construction.
		ArgumentNullException.ThrowIfNull(words);

		// Title and Hint read through words on each access, so the strings follow the localiser
		// without rebuilding the tile.
		this.words = words;
	}

	/// <summary>The tile's title.</summary>
	public string Title
		=> words.Text(BarcodeLabelsDesignsStringKeys.ListNew);

	/// <summary>The tile's hint, naming how many shapes it starts from.</summary>
	public string Hint
		=> words.Text(
			BarcodeLabelsDesignsStringKeys.ListNewTileHint,
			("count", words.Formatter.Count(LabelFormats.InOrder.Count)));
}
