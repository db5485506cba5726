using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// A line of the distribution grid: either a heading the user cannot type on
/// or a cell the user types an amount into.
/// </summary>
[EditionFeature(Feature.Variants)]
public abstract class DistributeLine : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name. A bare Raise() inside a setter
    /// therefore reports that property.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
    { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}

/// <summary>A line the user cannot type on.</summary>
[EditionFeature(Feature.Variants)]
public sealed class DistributeHeaderLine : DistributeLine
{
    public string Title { get; internal set; } = string.Empty;

    /// <summary>The hint shown with the title; empty when there is none.</summary>
    private string hint = string.Empty;
    public string Hint
    {
        get => hint;
        // HasHint is computed from hint, so it has to be raised here as well. Without that, the
        // grid would keep a stale HasHint.
        internal set { hint = value; Raise(); Raise(nameof(HasHint)); }
    }
    /// <summary>
    /// An empty hint counts as no hint. Hint starts empty.
    /// </summary>
    public bool HasHint => hint.Length > 0;

    private bool isOver;
    /// <summary>True when the grid should mark this line as over.</summary>
    public bool IsOver
    {
        get => isOver;
        internal set { isOver = value; Raise(); }
    }
}

/// <summary>
/// A text cell the user types an amount into. Each change of its text calls
/// back, so the page can rebuild.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class DistributeCellLine : DistributeLine
{
    private readonly Action changed;
    private string text = string.Empty;

    /// <summary>
    /// The constructor is internal, so cells are built only inside this assembly. The callback is
    /// required, because Text calls it without a null check.
    /// </summary>
    internal DistributeCellLine(Guid variantUid, string variantName, Action changed)
    {
        VariantUid = variantUid;
        VariantName = variantName;
        this.changed = changed;
    }

    public Guid VariantUid { get; }
    public string VariantName { get; }

    public string Text
    {
        get => text;
        set
        {
            // Ordinal equality returns early when the text is unchanged. Setting the same text
            // again therefore does not call back and rebuild the page.
            if (string.Equals(text, value, StringComparison.Ordinal))
            { return; }
            // A null value is stored as empty, so Text never returns null.
            text = value ?? string.Empty;
            Raise();
            // The callback runs after Raise, so the rebuild sees the stored text.
            changed();
        }
    }
}
