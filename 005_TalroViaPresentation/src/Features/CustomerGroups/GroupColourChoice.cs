using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// One entry in the display-colour picker: the <c>#RRGGBB</c> <see cref="Hex"/>
/// value the colour is stored as (empty = no colour) plus its friendly
/// <see cref="Name"/>. <see cref="Fill"/> is a pre-built swatch brush — a plain
/// <see cref="SolidColorBrush"/>.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed record GroupColourChoice(string Hex, string Name)
{
    /// <summary>The swatch brush — a plain <see cref="SolidColorBrush"/>.</summary>
    public IBrush Fill { get; } =
        Hex.Length == 0
            ? new SolidColorBrush(Color.Parse("#94A3B8"))
            : new SolidColorBrush(Color.Parse(Hex));

    /// <summary>
    /// The colour list for the picker: the "no colour" entry (neutral grey
    /// swatch, given name) followed by the display-colour
    /// <see cref="CustomerGroupColours.Palette"/> presets, fresh instances each
    /// call.
    /// </summary>
    public static IReadOnlyList<GroupColourChoice> All(string noneName)
    {
        // The "no colour" entry comes first and uses an empty hex, which Fill maps to the grey
        // swatch instead of parsing.
        var list = new List<GroupColourChoice> { new(string.Empty, noneName) };
        // Each preset's hex string serves as its own display name.
        list.AddRange(CustomerGroupColours.Palette.Select(hex => new GroupColourChoice(hex, hex)));
        // The returned list is a new one each call, so callers may hold or bind it without sharing
        // state with other pickers.
        return list;
    }
}
