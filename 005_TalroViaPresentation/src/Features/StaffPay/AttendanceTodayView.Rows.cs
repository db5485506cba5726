/*
 * Builds the today view's row templates in code rather than XAML: a strip for someone who clocked
 * in and never out, and one person's five-column row. Every binding path is relative to the row
 * item, which becomes the data context of each built control and is inherited by its children.
 * ClockCell builds both the came-in and left columns from the same layout. It differs only by the
 * paths and click handler passed in. Time boxes share OnTimeKeyDown, and the Save button and the
 * now buttons are wired to the view's handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The two row templates of the today view: a missing-exit strip and one person's row.</summary>
public sealed partial class AttendanceTodayView
{
    /// <summary>
    /// One person who clocked in and never out: who and when, the leaving time to type and Save,
    /// or why it cannot be fixed here.
    /// </summary>
    private Control BuildMissingExitStrip()
    {
        var strip = new Border { Padding = new Thickness(12, 8), Margin = new Thickness(0, 0, 0, 6) };
        strip.Classes.Add("card");

        // Only the text column stretches, so long names and errors wrap while the time box and
        // Save keep their own widths.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12 };
        strip.Child = grid;

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var lead = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        lead.Bind(TextBlock.TextProperty, new Binding("Lead"));
        texts.Children.Add(lead);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        texts.Children.Add(text);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("late");
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // The error line takes space only while HasError is true, so a strip without an error
        // stays two lines tall.
        error.Bind(IsVisibleProperty, new Binding("HasError"));
        texts.Children.Add(error);
        var noFix = new TextBlock { TextWrapping = TextWrapping.Wrap };
        noFix.Classes.Add("note");
        noFix.Bind(TextBlock.TextProperty, new Binding("Words.NoFix"));
        // The note binds to CannotFix while the time box and Save bind to CanFix, so each side
        // follows its own flag.
        noFix.Bind(IsVisibleProperty, new Binding("CannotFix"));
        texts.Children.Add(noFix);
        grid.Children.Add(texts);

        var left = new TimeBox { Width = 140, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(left, 1);
        left.Bind(TimeBox.RuleProperty, new Binding("Rule"));
        // Text and Value are both two-way, so the row keeps the typed text even while it does not
        // yet parse into a time.
        left.Bind(TimeBox.TextProperty, new Binding("LeftText") { Mode = BindingMode.TwoWay });
        left.Bind(TimeBox.ValueProperty, new Binding("LeftValue") { Mode = BindingMode.TwoWay });
        left.Bind(TimeBox.PlaceholderProperty, new Binding("Words.Placeholder"));
        left.Bind(TimeBox.AccessibleNameProperty, new Binding("Words.TimeName"));
        left.Bind(TimeBox.PickerLabelProperty, new Binding("Words.LeftAt"));
        left.Bind(IsVisibleProperty, new Binding("CanFix"));
        // The box and Save both bind to IsIdle, so they are disabled together whenever it is
        // false.
        left.Bind(IsEnabledProperty, new Binding("IsIdle"));
        // This is the same key handler that ClockCell attaches to its time boxes.
        left.AddHandler(KeyDownEvent, OnTimeKeyDown);
        grid.Children.Add(left);

        var save = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(save, 2);
        save.Classes.Add("primary");
        save.Bind(ContentControl.ContentProperty, new Binding("Words.Save"));
        save.Bind(IsVisibleProperty, new Binding("CanFix"));
        save.Bind(IsEnabledProperty, new Binding("IsIdle"));
        // The button inherits the strip's data context, so the handler can reach the row item
        // through the sender.
        save.Click += OnSaveExit;
        grid.Children.Add(save);

        return strip;
    }

    /// <summary>
    /// One person's row, in the header's five columns: name and sub-line, status, came in, left,
    /// and the note.
    /// </summary>
    private Control BuildTodayRow()
    {
        var row = new Border { Padding = new Thickness(16, 8), MinHeight = 52 };
        row.Classes.Add("att-row");
        // The 176 and 336 pixel columns are fixed. The two star columns split the rest 1.4 to 1,
        // so 480 pixels left over gives 280 for the person and 200 for the note.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.4*,176,336,336,*") };
        row.Child = grid;

        // No column is set, so the person cell sits in column 0.
        var person = new PersonCell();
        person.Bind(PersonCell.PersonNameProperty, new Binding("Name"));
        person.Bind(PersonCell.SubTextProperty, new Binding("Sub"));
        grid.Children.Add(person);

        var status = new ComboBox { VerticalAlignment = VerticalAlignment.Center, MinWidth = 150 };
        Grid.SetColumn(status, 1);
        status.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusOptions"));
        status.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
        status.Bind(IsEnabledProperty, new Binding("CanMark"));
        status.Bind(AutomationProperties.NameProperty, new Binding("StatusName"));
        grid.Children.Add(status);

        // Only the came-in column gets late paths. The left column passes null for both, so it
        // never gets a late label.
        grid.Children.Add(ClockCell(2, "InText", "HasIn", "LateText", "HasLate", "CameInNowText", "ShowsCameInNow",
            "ShowsInDash", "CameAtTyped", "CameAtValue", "CameAtText", OnCameIn));
        grid.Children.Add(ClockCell(3, "OutText", "HasOut", null, null, "LeftNowText", "ShowsLeftNow",
            "ShowsOutDash", "LeftAtTyped", "LeftAtValue", "LeftAtText", OnLeft));

        var note = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(note, 4);
        note.Classes.Add("note");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(IsVisibleProperty, new Binding("HasNote"));
        grid.Children.Add(note);

        return row;
    }

    /// <summary>
    /// One clock column: the time already clocked (with how late), else a "now" button and a box
    /// to type an earlier time, else a dash.
    /// </summary>
    private Control ClockCell(int column, string timePath, string hasTimePath, string? latePath, string? hasLatePath,
        string nowTextPath, string showsNowPath, string dashPath, string typedPath, string valuePath, string atPath,
        System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> now)
    {
        var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(cell, column);

        var time = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        time.Classes.Add("time");
        time.Bind(TextBlock.TextProperty, new Binding(timePath));
        time.Bind(IsVisibleProperty, new Binding(hasTimePath));
        cell.Children.Add(time);

        // Both paths must be given, otherwise no late label is built at all.
        if (latePath is not null && hasLatePath is not null)
        {
            var late = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            late.Classes.Add("late");
            late.Bind(TextBlock.TextProperty, new Binding(latePath));
            late.Bind(IsVisibleProperty, new Binding(hasLatePath));
            cell.Children.Add(late);
        }

        // OnCameIn and OnLeft act only when the sender is a Button whose data context is a
        // MarkAttendanceRowViewModel, which this button inherits from the row.
        var button = new Button { VerticalAlignment = VerticalAlignment.Center };
        button.Bind(ContentControl.ContentProperty, new Binding(nowTextPath));
        button.Bind(IsVisibleProperty, new Binding(showsNowPath));
        button.Bind(IsEnabledProperty, new Binding("IsIdle"));
        // The handler is chosen per column by the caller: OnCameIn for column 2 and OnLeft for
        // column 3.
        button.Click += now;
        cell.Children.Add(button);

        var box = new TimeBox { Width = 150, VerticalAlignment = VerticalAlignment.Center };
        box.Bind(TimeBox.RuleProperty, new Binding("Rule"));
        box.Bind(TimeBox.TextProperty, new Binding(typedPath) { Mode = BindingMode.TwoWay });
        box.Bind(TimeBox.ValueProperty, new Binding(valuePath) { Mode = BindingMode.TwoWay });
        // One path feeds the accessible name, the placeholder and the picker label, so all three
        // always show the same text.
        box.Bind(TimeBox.AccessibleNameProperty, new Binding(atPath));
        box.Bind(TimeBox.PlaceholderProperty, new Binding(atPath));
        box.Bind(TimeBox.PickerLabelProperty, new Binding(atPath));
        // The box uses the same visibility path as the now button, so the quick stamp and the
        // typed time appear and hide together.
        box.Bind(IsVisibleProperty, new Binding(showsNowPath));
        box.Bind(IsEnabledProperty, new Binding("IsIdle"));
        box.AddHandler(KeyDownEvent, OnTimeKeyDown);
        cell.Children.Add(box);

        var dash = new TextBlock { Text = "—", VerticalAlignment = VerticalAlignment.Center };
        dash.Classes.Add("note");
        // The dash has fixed text, and only its visibility comes from the row.
        dash.Bind(IsVisibleProperty, new Binding(dashPath));
        cell.Children.Add(dash);

        return cell;
    }
}
