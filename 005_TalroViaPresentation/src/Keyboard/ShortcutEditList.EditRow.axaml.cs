/*
 * Builds one row of the shortcut edit list in code as a fixed-height border holding a three-column
 * grid: key caps on the left, the action title with its markers in the middle, and the row's
 * buttons and lock marker on the right. Each element takes its text, visibility and state from
 * bindings on the row's data context, and its colours from dynamic theme resources. The three
 * buttons pass clicks to OnPutBack, OnChange and OnTurnOff.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Keyboard;

public sealed partial class ShortcutEditList : UserControl
{
    /// <summary>
    /// Builds one shortcut row: the combo caps, the action's title with a
    /// conflict dot and a note, then the put-back, change and turn-off
    /// buttons with a lock icon and its note.
    /// </summary>
    private Control BuildEditRow()
    {
        // The fixed 52-pixel height keeps row height the same whichever optional notes, buttons or
        // lock marker are visible.
        var row = new Border { Height = 52 };
        row.Classes.Add("edit-row");
        // A null source means the class follows the data context. "live" marks the row being
        // captured and "other" marks rows while some other row captures, so styles can tell the
        // two apart.
        row.BindClass("live", new Binding("IsCapturing"), null);
        row.BindClass("other", new Binding("IsOtherCapturing"), null);

        // The caps column is a fixed 232 pixels so caps line up from row to row. The title takes
        // whatever width is left, and the actions column sizes to the buttons that are visible.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("232,*,Auto"),
            ColumnSpacing = 14,
        };
        row.Child = grid;

        // Left-to-right flow keeps the key caps in typing order even when the surrounding layout
        // runs right to left.
        var caps = new ShortcutCapsView
        {
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(caps, 0);
        caps.Bind(ShortcutCapsView.CapsProperty, new Binding("Caps"));
        caps.Bind(ShortcutCapsView.SlotTextProperty, new Binding("SlotText"));
        caps.Bind(ShortcutCapsView.SlotIsBadProperty, new Binding("SlotIsBad"));
        // Screen readers get the spoken form of the combo here, not the visual cap text.
        caps.Bind(AutomationProperties.NameProperty, new Binding("CapsSpoken"));
        grid.Children.Add(caps);

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titlePanel, 1);
        grid.Children.Add(titlePanel);

        var conflictDot = new Ellipse
        {
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Resource lookups are dynamic, so brushes and sizes follow a theme change without the row
        // being rebuilt.
        conflictDot.Bind(Shape.FillProperty, new DynamicResourceExtension("BrarivanWarningBrush"));
        // The dot is hidden unless a conflict exists, so it only takes up space beside the title
        // when it is shown.
        conflictDot.Bind(Visual.IsVisibleProperty, new Binding("HasConflict"));
        titlePanel.Children.Add(conflictDot);

        var title = new TextBlock();
        title.Classes.Add("edit-text");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanText1Brush"));
        titlePanel.Children.Add(title);

        var note = new TextBlock();
        note.Classes.Add("edit-note");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        titlePanel.Children.Add(note);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var putBack = new Button();
        putBack.Classes.Add("link");
        putBack.Classes.Add("compact");
        // Tag carries the row's Item on the button itself, because the click handler receives only
        // the sender and event args.
        putBack.Bind(Control.TagProperty, new Binding("Item"));
        putBack.Click += OnPutBack;
        putBack.Bind(ContentControl.ContentProperty, new Binding("PutBackText"));
        // Each button shows only when its matching Can* value is true, so a row can show any mix
        // of the three.
        putBack.Bind(Visual.IsVisibleProperty, new Binding("CanPutBack"));
        actions.Children.Add(putBack);

        var change = new Button();
        change.Classes.Add("secondary");
        change.Classes.Add("compact");
        change.Bind(Control.TagProperty, new Binding("Item"));
        change.Click += OnChange;
        change.Bind(ContentControl.ContentProperty, new Binding("ChangeText"));
        change.Bind(Visual.IsVisibleProperty, new Binding("CanChange"));
        actions.Children.Add(change);

        var turnOff = new Button();
        turnOff.Classes.Add("link");
        turnOff.Classes.Add("compact");
        turnOff.Bind(Control.TagProperty, new Binding("Item"));
        turnOff.Click += OnTurnOff;
        turnOff.Bind(ContentControl.ContentProperty, new Binding("TurnOffText"));
        turnOff.Bind(Visual.IsVisibleProperty, new Binding("CanTurnOff"));
        actions.Children.Add(turnOff);

        // The lock icon and its note sit after the buttons, in the right-aligned actions panel.
        var lockIcon = new SymbolIcon
        {
            Symbol = Symbol.LockClosed,
            VerticalAlignment = VerticalAlignment.Center,
        };
        lockIcon.Bind(SymbolIcon.FontSizeProperty, new DynamicResourceExtension("BrarivanIconInline"));
        lockIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrarivanText3Brush"));
        lockIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        actions.Children.Add(lockIcon);

        var lockNote = new TextBlock();
        lockNote.Classes.Add("edit-note");
        lockNote.Bind(TextBlock.TextProperty, new Binding("LockNote"));
        lockNote.Bind(Visual.IsVisibleProperty, new Binding("HasLockNote"));
        actions.Children.Add(lockNote);

        // The border is returned, not the grid, because the live and other state classes sit on
        // the border.
        return row;
    }
}
