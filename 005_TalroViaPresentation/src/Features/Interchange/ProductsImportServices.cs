using System.ComponentModel;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The services the import page cuts against: the flow's services
/// (<see cref="ProductsImportServices.Flow"/>), the import history's
/// reader, and the ability to turn a stored user id back into a name.
/// </summary>
/// <param name="Flow">The services the import flow performs its operations with.</param>
/// <param name="Records">Null where no import history is available.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ProductsImportServices(
    ProductImportFlowServices Flow,
    Func<UserActor, IReadOnlyList<TalroVia.Application.Interchange.InterchangeHistoryEntry>> History,
    Func<Guid, string> NameOf,
    DraftLeaveGuard? DraftLeave = null,
    ImportHistoryServices? Records = null);

/// <summary>
/// One line tick on the import page's pass-two screen — one per result
/// line, labelled from the result itself.
/// </summary>
/// <remarks>
/// A line that cannot be ticked is a refusal (<see cref="CanTick"/> false);
/// its tick never changes.
/// </remarks>
[EditionFeature(Feature.ProductImport)]
public sealed class SheetChoice : INotifyPropertyChanged
{
    /// <summary>
    /// Set once here and never swapped, so every change on this line reports to the same owner.
    /// </summary>
    private readonly Action<SheetChoice> _changed;
    private bool _isTicked;

    /// <summary>A line on the screen; starts ticked when it can be ticked.</summary>
    public SheetChoice(int index, string title, string line, string tickName, string hint,
        bool canTick, Action<SheetChoice> changed)
    {
        // The callback is required because every tick change reports to it; without this check the
        // first tick would throw later, far from where the line was built.
        ArgumentNullException.ThrowIfNull(changed);

        Index = index;
        Title = title;
        Line = line;
        TickName = tickName;
        Hint = hint;
        CanTick = canTick;
        // A refusal starts unticked and, since the setter ignores it, stays unticked; a tickable
        // line starts ticked, so everything applies until the merchant unticks it.
        _isTicked = canTick;
        _changed = changed;
    }

    /// <summary>Fires when the tick or the cell's text changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The cell's place among the result's outcomes.</summary>
    public int Index { get; }

    /// <summary>The outcome's kind — the cell's title.</summary>
    public string Title { get; }

    /// <summary>What the tick cuts out, named the way the result names it.</summary>
    public string Line { get; private set; }

    /// <summary>The tick box's own caption.</summary>
    public string TickName { get; private set; }

    /// <summary>The hint shown next to the tick, or empty when there is none.</summary>
    public string Hint { get; private set; }

    /// <summary>
    /// Derived from Hint, so it is only refreshed through Relabel's all-properties event, never on
    /// its own.
    /// </summary>
    public bool HasHint => Hint.Length > 0;

    public bool CanTick { get; }

    /// <summary>What the cut reads: a tickable line's box; false for a refusal.</summary>
    public bool IsTicked
    {
        get => _isTicked;
        set
        {
            // A refusal's tick stays false whatever the screen binds to it, and setting the
            // current value again neither raises PropertyChanged nor calls back, so a two-way
            // binding echoing the same value cannot loop into the callback.
            if (!CanTick || value == _isTicked) return;
            _isTicked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTicked)));
            // The owner's callback runs after the tick has changed and the binding has been told,
            // so it reads the new IsTicked when it recounts what the cut will apply.
            _changed(this);
        }
    }

    /// <summary>Relabels the cell beneath an open screen, so the line carries what would be written now.</summary>
    internal void Relabel(string line, string tickName, string hint)
    {
        Line = line;
        TickName = tickName;
        Hint = hint;
        // An empty property name tells bindings that every property may have changed, covering
        // Line, TickName, Hint and the derived HasHint in one event. The tick is left as it is and
        // the callback is not called, since relabelling changes no choice.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

/// <summary>
/// One row of a count column — a display name and its count, indented or
/// marked as a heading as the column needs.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed record TaxonomyLine(string Text, string Count, bool IsIndented, bool IsHeading);

/// <summary>
/// One unit the workbook asked for that is not on this place's own list,
/// and how many rows asked for it.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed record UnknownUnitLine(string Unit, string Count);

/// <summary>
/// One recurring reason a line was skipped or changed, and how many lines
/// hit it.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed record WarningLine(string Message, string Count);

/// <summary>
/// One fixable problem, shown to the merchant before anything is applied.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed record ProblemLine(string Row, string Column, string Typed,
    string What, string Fix, string Becomes);

/// <summary>
/// One mode option on the start screen.
/// </summary>
/// <param name="Mode">The mode this option picks.</param>
/// <param name="Title">The mode's name.</param>
/// <param name="Line">What it changes about the merchant's catalogue.</param>
/// <param name="IsAvailable">Whether the logged-in actor may run this mode.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ModeChoice(
    ProductImportMode Mode, string Title, string Line, bool IsAvailable);

/// <summary>
/// One line of a finished import's result — a label and its figure.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed record ResultDetailLine(string Label, string Figure);
