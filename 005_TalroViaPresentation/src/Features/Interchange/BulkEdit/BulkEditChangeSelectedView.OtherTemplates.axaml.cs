using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditChangeSelectedView
{
    /// <summary>Lays the choice cards out left to right, wrapping.</summary>
    private static readonly FuncTemplate<Panel?> ChoiceCardsPanel =
        new(() => new WrapPanel());

    /// <summary>A dropdown entry: the choice title.</summary>
    private static readonly FuncDataTemplate<object> ChoiceTitleTemplate =
        new((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") });

    /// <summary>A dropdown entry: the option label.</summary>
    private static readonly FuncDataTemplate<object> OptionLabelTemplate =
        new((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") });

    /// <summary>One preview row: item, value before, value after, warning.</summary>
    private static readonly FuncDataTemplate<object> PreviewRowTemplate =
        new((_, _) => BuildPreviewRow());

    /// <summary>
    /// The bindings look up Name, Before, After and Warning by name on whatever row object the
    /// template is given.
    /// </summary>
    private static Control BuildPreviewRow()
    {
        // Every row builds its own grid, so the three fixed widths are what keep the before, after
        // and warning columns lined up from row to row; the name takes whatever width is left.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140,140,160"),
            Margin = new Thickness(14, 8, 14, 8),
        };

        // Long names are cut with an ellipsis so they never push the value columns sideways.
        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Name"),
        };
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        var before = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Classes = { "hint" },
            [!TextBlock.TextProperty] = new Binding("Before"),
        };
        Grid.SetColumn(before, 1);
        grid.Children.Add(before);

        var after = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("After"),
        };
        Grid.SetColumn(after, 2);
        grid.Children.Add(after);

        // The left margin keeps the warning text clear of the right-aligned after value.
        var warning = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("Warning"),
        };
        // Taking the brush as a resource observable, rather than a one-off lookup, lets the
        // warning colour follow theme changes once the row sits in the visual tree.
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("BrarivanWarningTextBrush"));
        Grid.SetColumn(warning, 3);
        grid.Children.Add(warning);

        return grid;
    }
}

/// <summary>
/// One tile choice — the change type, the warehouse, the reason, or the
/// amount picker.
/// </summary>
[EditionFeature(Feature.InterchangeBulkEditWizard)]
public sealed class BulkEditChoiceItem
{
    /// <summary>Builds a tile choice.</summary>
    public BulkEditChoiceItem(
        string title, string detail, BulkEditValue value,
        MovementReason? reason = null, bool keepsTyped = false, bool isChoosable = true)
    {
        Title = title;
        // HasDetail counts both null and empty as no sub-line.
        Detail = detail;
        Value = value;
        Reason = reason;
        KeepsTyped = keepsTyped;
        IsChoosable = isChoosable;
    }

    /// <summary>Tile title.</summary>
    public string Title { get; }
    /// <summary>Tile sub-line; empty when there is none.</summary>
    public string Detail { get; }
    /// <summary>Whether the tile carries a sub-line.</summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    /// <summary>The committed value.</summary>
    public BulkEditValue Value { get; }
    /// <summary>The implied movement reason, when any.</summary>
    public MovementReason? Reason { get; }
    /// <summary>Whether typed digits carry across (amount tiles).</summary>
    public bool KeepsTyped { get; }
    /// <summary>Whether the tile is a live choice or a locked-out note.</summary>
    public bool IsChoosable { get; }
}
