using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>One library item the operator has dropped into the selection - a family, a single product, or one of them with its variants ticked.</summary>
[EditionFeature(Feature.ProductImport)]
internal sealed class LibrarySelectedItem
{
    /// <summary>Initialises the selection record.</summary>
    /// <param name="item">The library item the selection is made from.</param>
    /// <param name="options">The item's configured variant rows - empty for anything but a configured family.</param>
    public LibrarySelectedItem(LibraryItem item, IReadOnlyList<LibraryOptionFacts> options)
    {
        // Options must not be null; a single product passes an empty list.
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(options);

        Item = item;
        Options = options;
    }

    /// <summary>The library item the selection is made from.</summary>
    public LibraryItem Item { get; }

    /// <summary>The item's configured variant rows - empty for anything but a configured family.</summary>
    public IReadOnlyList<LibraryOptionFacts> Options { get; }

    /// <summary>The option uids the operator has currently ticked.</summary>
    public HashSet<Guid> Ticked { get; } = [];

    /// <summary>How many products this entry contributes to the plan - one, or the family's ticked options.</summary>
    public int ProductCount => Item.IsFamily ? Ticked.Count : 1;

    /// <summary>The order the entry was dropped into the selection.</summary>
    public long Sequence { get; set; }

    /// <summary>How many of the configured options are available.</summary>
    public int AvailableOptions => Options.Count(option => option.Available);

    /// <summary>Converts the entry to the pick the application layer applies.</summary>
    /// <returns>The pick.</returns>
    public AddAllSelection ToPick() =>
        Item.IsFamily
            ? new AddAllSelection(Item.Uid, [.. Ticked])
            : new AddAllSelection(Item.Uid, null);
}
