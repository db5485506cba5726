/*
 * Builds one editable shortcut row per BuildEditRow call as a fresh control tree, with no shared
 * controls between rows. Every changing value comes from a binding path such as Label, Caps,
 * CanChange or IsLocked, resolved against the DataContext the row receives. The three buttons
 * carry the row's CommandId in Tag and raise the OnPutBack, OnChange and OnTurnOff handlers of
 * this list.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// List of editable keyboard shortcuts. Each row is a single Grid with columns
/// <c>1.3* 0.9* * Auto</c>, column spacing 16, side margin 14 and height 48.
///
/// Cells, left to right:
/// • <b>Label well</b> — a 9-px warning dot, the action's label and an optional note.
/// • <b>Detail</b> — body-sized note text, ellipsized when trimmed.
/// • <b>Shortcut</b> — the caps chips via <see cref="ShortcutCapsView"/>.
/// • <b>Actions</b> — "put back", "change" and "turn off" buttons, an icon and a status note,
///   in a right-aligned block at least 200 wide; each part is shown or hidden by its binding.
/// </summary>
public sealed partial class ShortcutEditList : UserControl
{
    /// <summary>
    /// Loads only the markup half of the partial class; rows come from BuildEditRow, not from this
    /// constructor.
    /// </summary>
    public ShortcutEditList() => InitializeComponent();

    private Control BuildEditRow()
    {
        var row = new Border { Height = 48 };
        row.Classes.Add("edit-row");
        // The null anchor argument leaves the class binding on the row itself; "live" and "other"
        // toggle as IsLive and IsOther change.
        row.BindClass("live", new Binding("IsLive"), null);
        row.BindClass("other", new Binding("IsOther"), null);

        // After Auto and spacing, star columns share the rest 1.3:0.9:1. Example: width 800, minus
        // margins 28 and spacing 48 leaves 724; actions at 200 leave 524, split about 212.9, 147.4
        // and 163.8.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.3*,0.9*,*,Auto"),
            ColumnSpacing = 16,
            Margin = new Thickness(14, 0, 14, 0),
        };
        // The Border holds only the grid; each cell is placed by Grid.SetColumn, not by child
        // order.
        row.Child = grid;

        // Label well: warning dot, label and note.
        var labelWell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(labelWell, 0);
        grid.Children.Add(labelWell);

        var warnDot = new Ellipse
        {
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The fill follows the resource, so it updates if the resource changes; visibility alone
        // comes from ShowWarnDot.
        warnDot.Bind(Shape.FillProperty, warnDot.GetResourceObservable("BrarivanWarningBrush"));
        warnDot.Bind(Visual.IsVisibleProperty, new Binding("ShowWarnDot"));
        labelWell.Children.Add(warnDot);

        var label = new TextBlock();
        label.Classes.Add("edit-text");
        label.Classes.Add("dense");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Foreground comes from the resource rather than the row's data, so every label shares one
        // colour.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("BrarivanText1Brush"));
        labelWell.Children.Add(label);

        var note = new TextBlock();
        note.Classes.Add("edit-note");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        labelWell.Children.Add(note);

        // Detail text.
        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("edit-note");
        detail.Bind(TextBlock.FontSizeProperty, detail.GetResourceObservable("BrarivanFontBody"));
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        // Shortcut caps.
        var caps = new ShortcutCapsView
        {
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(caps, 2);
        caps.Bind(ShortcutCapsView.CapsProperty, new Binding("Caps"));
        caps.Bind(ShortcutCapsView.SlotTextProperty, new Binding("SlotText"));
        caps.Bind(ShortcutCapsView.SlotIsBadProperty, new Binding("SlotIsBad"));
        // Screen readers get AccessibleName for the caps, which otherwise show only as chips.
        caps.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        grid.Children.Add(caps);

        // Actions.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            MinWidth = 200,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        var putBack = new Button();
        putBack.Classes.Add("link");
        putBack.Classes.Add("compact");
        // The clicked button carries its row's CommandId, and the same handler is attached in
        // every row.
        putBack.Bind(Control.TagProperty, new Binding("CommandId"));
        putBack.Click += OnPutBack;
        putBack.Bind(ContentControl.ContentProperty, new Binding("PutBackLabel"));
        putBack.Bind(Visual.IsVisibleProperty, new Binding("CanPutBack"));
        actions.Children.Add(putBack);

        var change = new Button();
        change.Classes.Add("secondary");
        change.Classes.Add("compact");
        change.Bind(Control.TagProperty, new Binding("CommandId"));
        change.Click += OnChange;
        change.Bind(ContentControl.ContentProperty, new Binding("ChangeLabel"));
        change.Bind(Visual.IsVisibleProperty, new Binding("CanChange"));
        actions.Children.Add(change);

        var turnOff = new Button();
        turnOff.Classes.Add("link");
        turnOff.Classes.Add("compact");
        turnOff.Bind(Control.TagProperty, new Binding("CommandId"));
        turnOff.Click += OnTurnOff;
        turnOff.Bind(ContentControl.ContentProperty, new Binding("TurnOffLabel"));
        turnOff.Bind(Visual.IsVisibleProperty, new Binding("CanTurnOff"));
        actions.Children.Add(turnOff);

        var icon = new SymbolIcon
        {
            Symbol = (Symbol)1080,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        icon.Bind(SymbolIcon.ForegroundProperty, icon.GetResourceObservable("BrarivanText3Brush"));
        // Shown only while IsLocked is true.
        icon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        actions.Children.Add(icon);

        var status = new TextBlock();
        status.Classes.Add("edit-note");
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // Hidden whenever HasStatusText is false.
        status.Bind(Visual.IsVisibleProperty, new Binding("HasStatusText"));
        actions.Children.Add(status);

        // Returns the Border, so the edit-row, live and other classes sit on the outermost element
        // of the row.
        return row;
    }
}
