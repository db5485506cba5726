using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Application.CustomerDisplay;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>One attached display on the setup screen. Selecting the row hands
/// it to the chooser; only the selected row reveals its note.</summary>
[TalroVia.Core.Editions.EditionFeatureAttribute(TalroVia.Core.Editions.Feature.CustomerDisplay)]
public sealed class CustomerDisplayMonitorChoice : INotifyPropertyChanged
{
    private readonly Action<CustomerDisplayMonitorChoice> _choose;
    private bool _selected;

    public CustomerDisplayMonitorChoice(
        CustomerDisplayMonitor monitor, string title, string detail, string note,
        Action<CustomerDisplayMonitorChoice> choose)
    {
        Monitor = monitor;
        Title = title;
        Detail = detail;
        Note = note;
        _choose = choose;
    }

    public CustomerDisplayMonitor Monitor { get; }

    public string Title { get; }

    public string Detail { get; }

    public string Note { get; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Setting true only asks the chooser to select this row; _selected and the events
            // change only through Mark, so a chooser that never calls Mark leaves the row
            // unselected. Setting false is ignored, so a row cannot deselect itself.
            if (value) _choose(this);
        }
    }

    public void Mark(bool selected)
    {
        // Returning on an unchanged value keeps Mark from raising events, so the chooser can mark
        // every row each time without flooding bindings.
        if (_selected == selected) return;
        _selected = selected;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        // ShowNote derives from _selected, so it must be raised with IsSelected or the note stays
        // stale.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowNote)));
    }

    /// <summary>
    /// An empty note is never shown, even on the selected row.
    /// </summary>
    public bool ShowNote => _selected && Note.Length > 0;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A display-scale choice: an invariant token and its label.</summary>
[TalroVia.Core.Editions.EditionFeatureAttribute(TalroVia.Core.Editions.Feature.CustomerDisplay)]
public sealed record CustomerDisplayScaleChoice(string Token, string Label);

/// <summary>A display-language choice: an invariant token and its label.</summary>
[TalroVia.Core.Editions.EditionFeatureAttribute(TalroVia.Core.Editions.Feature.CustomerDisplay)]
public sealed record CustomerDisplayLanguageChoice(string Token, string Label);

/// <summary>One built-in layout, drawn as a small screen from the layout's
/// schematic block outlines.</summary>
[TalroVia.Core.Editions.EditionFeatureAttribute(TalroVia.Core.Editions.Feature.CustomerDisplay)]
public sealed class CustomerDisplayLayoutCard : INotifyPropertyChanged
{
    private readonly Action<CustomerDisplayLayoutCard> _choose;
    private bool _selected;

    /// <summary>
    /// A non-empty <paramref name="suggested"/> marks the card as suggested.
    /// </summary>
    public CustomerDisplayLayoutCard(
        CustomerDisplayLayout layout, string title, string suits, string suggested,
        Action<CustomerDisplayLayoutCard> choose)
    {
        Layout = layout;
        Title = title;
        Suits = suits;
        Suggested = suggested;
        // The schematic is fixed at construction, so the preview follows the layout the card was
        // built with.
        Schematic = CdLayoutSchematic.Of(layout);
        _choose = choose;
    }

    public CustomerDisplayLayout Layout { get; }

    public string Title { get; }

    public string Suits { get; }

    public string Suggested { get; }

    public bool IsSuggested => Suggested.Length > 0;

    /// <summary>The drawing's block outlines as path data, kept by
    /// <see cref="CdLayoutSchematic"/>.</summary>
    public CdLayoutSchematic Schematic { get; }

    /// <summary>
    /// Each read parses again and returns a new Geometry.
    /// </summary>
    public Geometry? CardsGeometry => Parse(Schematic.Cards);

    public Geometry? LinesGeometry => Parse(Schematic.Lines);

    public Geometry? AccentGeometry => Parse(Schematic.Accent);

    public Geometry? StripGeometry => Parse(Schematic.Strip);

    /// <summary>
    /// An empty path string yields null so the view draws nothing for that part; Geometry.Parse is
    /// only given non-empty data.
    /// </summary>
    private static Geometry? Parse(string data) =>
        data.Length == 0 ? null : Geometry.Parse(data);

    /// <summary>Setting this to true hands the card to the chooser; the shown
    /// state changes only through <see cref="Mark"/>.</summary>
    public bool IsSelected
    {
        get => _selected;
        set
        {
            // As with the monitor row, only the chooser's call to Mark changes the shown state; a
            // false value from the binding does nothing.
            if (value) _choose(this);
        }
    }

    public void Mark(bool selected)
    {
        if (_selected == selected) return;
        _selected = selected;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
