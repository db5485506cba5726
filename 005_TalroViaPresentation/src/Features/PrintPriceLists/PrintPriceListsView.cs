using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>
/// One line of the page's "Choose" table: a category or group with its tick.
/// Raises <see cref="E:PropertyChanged" /> so a tick moved from outside repaints in place.
/// </summary>
[EditionFeature(Feature.BatchBarcodePrinting)]
public sealed class PriceListTickRow : INotifyPropertyChanged
{
    private readonly Action<PriceListTickRow, bool> toggled;
    private bool isChecked;
    private string detail;

    public PriceListTickRow(
        Guid uid,
        string name,
        string detail,
        string unit,
        string price,
        string tickName,
        bool isChecked,
        Action<PriceListTickRow, bool> toggled)
    {
        Uid = uid;
        Name = name;
        this.detail = detail;
        Unit = unit;
        Price = price;
        TickName = tickName;
        this.isChecked = isChecked;
        this.toggled = toggled;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Uid { get; }

    public string Name { get; }

    /// <summary>
    /// The second line (blank where the line has none).
    /// </summary>
    public string Detail
    {
        get => detail;
        set
        {
            if (value == detail) return;
            detail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
        }
    }

    public string Unit { get; }

    public string Price { get; }

    /// <summary>
    /// The name the line announces for its tick.
    /// </summary>
    public string TickName { get; }

    /// <summary>
    /// The line's tick; a change is announced and passed on to the toggle callback.
    /// </summary>
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // An unchanged value raises nothing and leaves the callback uncalled, so binding a
            // value back to the same state is free.
            if (value == isChecked) return;
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            // Only a change made through this setter reaches the toggle callback, and it is called
            // after the repaint is announced; Set skips the callback so a tick moved from outside
            // cannot loop back into the owner.
            toggled(this, value);
        }
    }

    /// <summary>
    /// Moves the tick and announces it, WITHOUT passing it on to the toggle callback.
    /// </summary>
    public void Set(bool value)
    {
        // Same early return as IsChecked, so moving the tick to the state it already has raises no
        // change.
        if (value == isChecked) return;
        isChecked = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
    }
}

/// <summary>
/// One remembered price list: what the cashier chose, under the name they gave it.
/// </summary>
[EditionFeature(Feature.BatchBarcodePrinting)]
public sealed record PriceListSetup(
    string Name,
    Guid GroupUid,
    IReadOnlyList<Guid> Categories,
    bool IncludeUncategorised,
    bool OnlyInStock,
    bool IncludeArchived,
    bool ByCategory,
    bool ShowDate);

/// <summary>
/// The remembered lists as ONE text value: a JSON array, bounded to <see cref="Capacity" /> entries.
/// An empty value stands for no lists; text that cannot be read as a list is an empty list.
/// </summary>
[EditionFeature(Feature.BatchBarcodePrinting)]
public static class PriceListSetupCodec
{
    /// <summary>
    /// The most lists kept.
    /// </summary>
    public const int Capacity = 12;

    /// <summary>
    /// The list as its one text value (<see cref="Capacity" /> lists at most, the first kept).
    /// </summary>
    public static string Serialise(IReadOnlyList<PriceListSetup> setups)
    {
        // A null list throws here rather than being written as a JSON null.
        ArgumentNullException.ThrowIfNull(setups);

        // Only the first twelve lists are written, so callers keep the newest first to make the
        // oldest fall off.
        return JsonSerializer.Serialize(setups.Take(Capacity));
    }

    /// <summary>
    /// The lists a text value stands for, the first <see cref="Capacity" /> kept; an empty or unreadable value
    /// is an empty list.
    /// </summary>
    public static IReadOnlyList<PriceListSetup> Parse(string? text)
    {
        // Null, empty or whitespace text stands for no lists without calling the deserialiser.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<PriceListSetup>();
        try
        {
            // A JSON null array reads as empty, and entries that are null, unnamed or carry no
            // category list are dropped before the first twelve are kept. Twenty readable entries
            // of which three are unnamed keep the first twelve of the other seventeen.
            return [.. (JsonSerializer.Deserialize<List<PriceListSetup>>(text)
                        ?? new List<PriceListSetup>()).Where(setup =>
                setup is not null && !string.IsNullOrEmpty(setup.Name) && setup.Categories is not null)
                .Take(Capacity)];
        }
        catch (JsonException)
        {
            return Array.Empty<PriceListSetup>();
        }
    }
}
