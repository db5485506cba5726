/*
 * Lays out a staff attendance-pay settings page entirely in code, binding every text, visibility
 * flag and field by string path to whatever view model is the DataContext, so the same tree works
 * for any model set later. The seven weekday checkboxes are the one part kept in step by hand:
 * OnDataContextChanged and OnModelChanged push the model's flag set into the boxes, and each box's
 * change handler writes its single bit back, with settingWeekdays stopping the two directions from
 * feeding each other. A draft registration from the model is held while the page is in a visual
 * tree, taken on attach or on a DataContext change and disposed on detach. Escape and the page's
 * save key are handled at page level, and a consequence dialog sits over the scrolled page in the
 * same grid cell.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Staff ▸ attendance pay setup: the days off every week, how a month is split for pay, the hours in a
/// working day, what a holiday worked in adds, a worked example, and the public holidays (added and taken
/// off). Built in code over an <see cref="AttendancePaySettingsViewModel"/> given as DataContext; the
/// composition starts the model's load itself.
/// </summary>
public sealed class AttendancePaySettingsView : UserControl
{
    /// <summary>
    /// One box per weekday; box index i stands for the flag 1 &lt;&lt; i, a mapping that
    /// BuildWeekly and ShowWeekdays both depend on.
    /// </summary>
    private readonly CheckBox[] weekdayBoxes = new CheckBox[7];
    /// <summary>
    /// The model whose PropertyChanged is subscribed, kept so the handler can be taken off the old
    /// model when the DataContext changes.
    /// </summary>
    private AttendancePaySettingsViewModel? watched;
    /// <summary>
    /// Held from RegisterDraft while the page is attached; the ??= on attach and the null check in
    /// OnDataContextChanged keep at most one registration held at a time.
    /// </summary>
    private IDisposable? draftRegistration;
    /// <summary>
    /// True only while ShowWeekdays is writing IsChecked, so the boxes' change handlers do not
    /// write those same values back into the model.
    /// </summary>
    private bool settingWeekdays;

    /// <summary>Creates the view; its content binds to the DataContext set afterwards.</summary>
    public AttendancePaySettingsView()
    {
        var page = new StackPanel { Spacing = 16, Margin = new Thickness(24), MaxWidth = 880, HorizontalAlignment = HorizontalAlignment.Left };

        // Children stack in the order added; the Hint and Message builders pair a text path with a
        // bool path that shows or hides the line.
        page.Children.Add(Text("Title", 20, FontWeight.SemiBold));
        page.Children.Add(Hint("ChangedLine", "HasChangedLine"));
        page.Children.Add(Message("Failure", "HasFailure", Brushes.Firebrick));
        page.Children.Add(Message("Refusal", "IsRefused", Brushes.Firebrick));
        page.Children.Add(Message("Notice", "HasNotice", null));

        page.Children.Add(BuildWeekly());
        page.Children.Add(BuildSplit());
        page.Children.Add(BuildHours());
        page.Children.Add(BuildHolidayWork());
        page.Children.Add(BuildExample());
        page.Children.Add(BuildSaveBar());
        page.Children.Add(BuildHolidays());
        page.Children.Add(BuildAddPanel());
        page.Children.Add(BuildRemovePanel());

        // Added to root after the ScrollViewer, so it shares the grid's single cell and draws over
        // the page rather than below it.
        var leave = new ConsequenceDialog();
        leave.Bind(DataContextProperty, new Binding("LeaveQuestion.Dialog"));
        // Read from the page's model: the dialog's own DataContext is the question's dialog.
        leave.Bind(ConsequenceDialog.IsOpenProperty, new Binding("DataContext.LeaveQuestion.IsOpen") { Source = this });
        // Bound to the same flag as IsOpen, so a closed dialog takes no space and no pointer input
        // from the page beneath.
        leave.Bind(IsVisibleProperty, new Binding("DataContext.LeaveQuestion.IsOpen") { Source = this });

        var root = new Grid();
        root.Children.Add(new ScrollViewer { Content = page });
        root.Children.Add(leave);
        Content = root;

        // Registered for both the tunnel and bubble phases; once OnKeyDown sets Handled, the
        // bubble call is skipped because handled events are not delivered here.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: false);
        DetachedFromVisualTree += (_, _) =>
        {
            // Cleared after disposing so the next attach takes a fresh registration instead of
            // keeping the disposed one.
            draftRegistration?.Dispose();
            draftRegistration = null;
        };
        // Takes a registration only when none is held and a model is present; if
        // OnDataContextChanged already registered, this leaves it alone.
        AttachedToVisualTree += (_, _) => draftRegistration ??= Model?.RegisterDraft();
    }

    /// <summary>
    /// Null for a missing DataContext or one of another type, and every handler below then does
    /// nothing.
    /// </summary>
    private AttendancePaySettingsViewModel? Model => DataContext as AttendancePaySettingsViewModel;

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old model is unhooked first so a replaced model no longer drives these boxes.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
        }

        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            // Registers here only when the page is already inside a top level; before that, the
            // AttachedToVisualTree handler does it.
            if (draftRegistration is null && TopLevel.GetTopLevel(this) is not null)
            {
                draftRegistration = watched.RegisterDraft();
            }
        }

        // Runs even when the model goes away, in which case every box is cleared.
        ShowWeekdays();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties may have changed, so the boxes are
        // refreshed then as well.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(AttendancePaySettingsViewModel.WeeklyHolidays))
        {
            ShowWeekdays();
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        // A key already claimed, by a child or on the tunnel pass, is left alone.
        if (model is null || e.Handled)
        {
            return;
        }

        // Escape counts only with no modifiers, and the key is swallowed only when the model's
        // Escape reports it used it; otherwise routing continues.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = model.Escape();
        }
        else if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e) && model.CanSave)
        {
            e.Handled = true;
            // Fire and forget: the task is discarded, so the handler returns at once and any
            // outcome is left to the model.
            _ = model.SaveAsync();
        }
    }

    // ---- the week off ----

    private Control BuildWeekly()
    {
        var card = Card("weekly_title", "weekly_text");
        card.Children.Add(Hint("WeekStartLine", null));
        var days = new WrapPanel { Orientation = Orientation.Horizontal };
        days.Bind(AutomationNameProperty, new Binding("Words[weekly_name]"));
        for (var index = 0; index < weekdayBoxes.Length; index++)
        {
            // Index 0 gives 1 and index 6 gives 64; index 2, for example, gives 4.
            var flag = (Weekdays)(1 << index); // WeekdaySet.Order: Monday first, Monday the lowest flag.
            var box = new CheckBox { Margin = new Thickness(0, 0, 12, 0) };
            box.Bind(ContentControl.ContentProperty, new Binding($"WeekdayNames[{index}]"));
            // flag and box are declared inside the loop, so each handler captures its own day
            // rather than the last one.
            box.IsCheckedChanged += (_, _) => OnWeekdayToggled(flag, box.IsChecked == true);
            weekdayBoxes[index] = box;
            days.Children.Add(box);
        }

        card.Children.Add(days);
        card.Children.Add(Message("WeeklyMessage", "HasWeeklyMessage", Brushes.Firebrick));
        return card;
    }

    private void OnWeekdayToggled(Weekdays flag, bool isOn)
    {
        var model = Model;
        if (settingWeekdays || model is null)
        {
            return;
        }

        // Worked case: a set holding Saturday (32) and Sunday (64) is 96; ticking Friday (index 4,
        // flag 16) ORs to 112, and unticking ANDs with the complement back to 96.
        model.WeeklyHolidays = isOn ? model.WeeklyHolidays | flag : model.WeeklyHolidays & ~flag;
    }

    private void ShowWeekdays()
    {
        // With no model, None is used, so all boxes show unticked.
        var set = Model?.WeeklyHolidays ?? Weekdays.None;
        // The guard is reset in finally so a throwing setter cannot leave the boxes permanently
        // cut off from the model.
        settingWeekdays = true;
        try
        {
            for (var index = 0; index < weekdayBoxes.Length; index++)
            {
                weekdayBoxes[index].IsChecked = (set & (Weekdays)(1 << index)) != 0;
            }
        }
        finally
        {
            settingWeekdays = false;
        }
    }

    // ---- the month split, the hours, a holiday worked in ----

    private Control BuildSplit()
    {
        var card = Card("card_split", null);
        // Single selection, with SelectedSplit bound two-way so a click writes the chosen option
        // straight back to the model.
        var choices = new ListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new FuncDataTemplate<StaffSplitOption>((_, _) =>
            {
                var panel = new StackPanel { Spacing = 2, Margin = new Thickness(4) };
                panel.Children.Add(Text("Title", 14, FontWeight.SemiBold));
                panel.Children.Add(Hint("Line", null));
                return panel;
            }),
        };
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("SplitOptions"));
        choices.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSplit") { Mode = BindingMode.TwoWay });
        choices.Bind(AutomationNameProperty, new Binding("Words[split_name]"));
        card.Children.Add(choices);
        return card;
    }

    private Control BuildHours()
    {
        var card = Card("card_hours", null);
        card.Children.Add(HoursRow("hours_standard_title", "hours_standard_text", "hours_standard_name", "StandardField"));
        card.Children.Add(HoursRow("hours_half_title", "hours_half_text", "hours_half_name", "HalfDayField"));
        return card;
    }

    /// <summary>
    /// The field path is used twice: as the box's Field and with ".Message" added for the error
    /// line, so "StandardField" also binds "StandardField.Message".
    /// </summary>
    private static Control HoursRow(string title, string line, string name, string field)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(Text($"Words[{title}]", 14, FontWeight.SemiBold));
        row.Children.Add(Hint($"Words[{line}]", null));
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var box = new ValidatedTextBox { Width = 120 };
        box.Bind(ValidatedTextBox.FieldProperty, new Binding(field));
        box.Bind(AutomationNameProperty, new Binding($"Words[{name}]"));
        entry.Children.Add(box);
        var unit = Hint("Words[hours_unit]", null);
        unit.VerticalAlignment = VerticalAlignment.Center;
        entry.Children.Add(unit);
        row.Children.Add(entry);
        var message = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding(field + ".Message"));
        row.Children.Add(message);
        return row;
    }

    private Control BuildHolidayWork()
    {
        var card = Card("holiday_work_title", "holiday_work_text");
        var choices = new ComboBox
        {
            MinWidth = 240,
            ItemTemplate = new FuncDataTemplate<HolidayWorkChoice>((_, _) => Text("Name", 14, FontWeight.Normal)),
        };
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("HolidayWorkChoices"));
        choices.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("SelectedHolidayWork") { Mode = BindingMode.TwoWay });
        choices.Bind(AutomationNameProperty, new Binding("Words[holiday_work_name]"));
        card.Children.Add(choices);
        return card;
    }

    private Control BuildExample()
    {
        var card = Card("example_lead", null);
        card.Bind(IsVisibleProperty, new Binding("HasExample"));
        card.Children.Add(Hint("ExampleIntro", null));
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ExampleLine>((line, _) =>
            {
                var block = new TextBlock { TextWrapping = TextWrapping.Wrap };
                // A null item yields an empty block instead of failing.
                if (line is not null)
                {
                    foreach (var run in line.Runs)
                    {
                        block.Inlines!.Add(new Run(run.Text + " ") { FontWeight = run.Bold ? FontWeight.SemiBold : FontWeight.Normal });
                    }
                }

                return block;
            }),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExampleLines"));
        card.Children.Add(lines);
        card.Children.Add(Hint("Words[rules_note]", null));
        return card;
    }

    private Control BuildSaveBar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Shown only while IsDirty holds.
        var unsaved = Hint("Words[unsaved]", "IsDirty");
        unsaved.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(unsaved);

        var cancel = new Button();
        cancel.Bind(ContentControl.ContentProperty, new Binding("Words[cancel]"));
        cancel.Bind(IsVisibleProperty, new Binding("ShowsCancel"));
        // Cancel is shown only while ShowsCancel holds and calls Discard on the model.
        cancel.Click += (_, _) => Model?.Discard();
        bar.Children.Add(cancel);

        var save = new Button();
        save.Classes.Add("primary");
        save.Bind(ContentControl.ContentProperty, new Binding("Words[save]"));
        save.Bind(IsEnabledProperty, new Binding("CanSave"));
        save.Bind(ToolTip.TipProperty, new Binding("SaveKey"));
        // The click checks CanSave again, the same test the keyboard path applies before saving.
        save.Click += (_, _) =>
        {
            if (Model is { CanSave: true } model)
            {
                _ = model.SaveAsync();
            }
        };
        bar.Children.Add(save);
        return bar;
    }

    // ---- public holidays ----

    private Control BuildHolidays()
    {
        var card = Card("holidays_title", "holidays_note");
        card.Children.Add(Hint("MoonText", null));

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var add = new Button();
        add.Bind(ContentControl.ContentProperty, new Binding("Words[holidays_add]"));
        // The leading "!" negates the bound value, so Add is disabled while any dialog is open.
        add.Bind(IsEnabledProperty, new Binding("!IsAnyDialogOpen"));
        add.Click += (_, _) => Model?.BeginAdd();
        tools.Children.Add(add);
        var showRemoved = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        showRemoved.Bind(ContentControl.ContentProperty, new Binding("Words[show_removed]"));
        showRemoved.Bind(ToggleButtonIsCheckedProperty, new Binding("ShowRemoved") { Mode = BindingMode.TwoWay });
        tools.Children.Add(showRemoved);
        var count = Hint("HolidaysCount", null);
        count.VerticalAlignment = VerticalAlignment.Center;
        tools.Children.Add(count);
        card.Children.Add(tools);

        // Header and rows use the same column definitions, "200,*,*,Auto", so header cells line up
        // with row cells.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*,*,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        header.Children.Add(Cell(Hint("Words[column_day]", null), 0));
        header.Children.Add(Cell(Hint("Words[column_holiday]", null), 1));
        header.Children.Add(Cell(Hint("Words[column_how]", null), 2));
        // The header is hidden when there are no holidays, while the empty-list text below is
        // shown instead.
        header.Bind(IsVisibleProperty, new Binding("!HasNoHolidays"));
        card.Children.Add(header);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<HolidayRowViewModel>((_, _) => BuildHolidayRow()),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("HolidayRows"));
        card.Children.Add(rows);
        card.Children.Add(Hint("HolidaysEmptyText", "HasNoHolidays"));
        return card;
    }

    private Control BuildHolidayRow()
    {
        // Built fresh for each HolidayRowViewModel, so its own bindings read the row item.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*,*,Auto"), Margin = new Thickness(0, 4) };
        row.Children.Add(Cell(Text("DayText", 14, FontWeight.Normal), 0));
        var name = new StackPanel { Spacing = 2 };
        name.Children.Add(Text("Name", 14, FontWeight.SemiBold));
        name.Children.Add(Hint("RemovedText", "IsRemoved"));
        row.Children.Add(Cell(name, 1));
        row.Children.Add(Cell(Hint("HowText", null), 2));
        var remove = new Button();
        // The page's words, read from the nearest UserControl's context; a path built in code names the ancestor by its
        // source, because a type in "$parent[…]" is resolved only in markup.
        remove.Bind(ContentControl.ContentProperty, new Binding("DataContext.Words[row_remove]")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        remove.Bind(AutomationNameProperty, new Binding("RemoveName"));
        remove.Bind(IsVisibleProperty, new Binding("CanRemove"));
        // The button's DataContext is its row item from the template; the model is still read from
        // the page through Model.
        remove.Click += (sender, _) =>
        {
            if ((sender as Control)?.DataContext is HolidayRowViewModel holiday)
            {
                Model?.BeginRemove(holiday);
            }
        };
        row.Children.Add(Cell(remove, 3));
        return row;
    }

    private Control BuildAddPanel()
    {
        var panel = Card("add_title", "add_subtitle");
        // The add card appears only while IsAddShown holds.
        panel.Bind(IsVisibleProperty, new Binding("IsAddShown"));

        var name = new TextBox();
        name.Bind(TextBox.TextProperty, new Binding("AddName") { Mode = BindingMode.TwoWay });
        name.Bind(AutomationNameProperty, new Binding("Words[add_name]"));
        panel.Children.Add(Labelled("Words[add_name]", name, "AddNameMessage", "HasAddNameMessage"));

        var first = new CalendarDatePicker();
        // DayConverter moves between the model's DateOnly and the picker's DateTime in both
        // directions.
        first.Bind(CalendarDatePicker.SelectedDateProperty, new Binding("AddFirst") { Mode = BindingMode.TwoWay, Converter = DayConverter.Instance });
        first.Bind(AutomationNameProperty, new Binding("Words[add_first]"));
        panel.Children.Add(Labelled("Words[add_first]", first, "AddFirstMessage", "HasAddFirstMessage"));

        var last = new CalendarDatePicker();
        last.Bind(CalendarDatePicker.SelectedDateProperty, new Binding("AddLast") { Mode = BindingMode.TwoWay, Converter = DayConverter.Instance });
        last.Bind(AutomationNameProperty, new Binding("Words[add_last]"));
        var lastField = Labelled("Words[add_last]", last, "AddLastMessage", "HasAddLastMessage");
        lastField.Children.Add(Hint("Words[add_last_hint]", null));
        panel.Children.Add(lastField);

        panel.Children.Add(Message("AddError", "HasAddError", Brushes.Firebrick));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button();
        cancel.Bind(ContentControl.ContentProperty, new Binding("Words[cancel]"));
        cancel.Click += (_, _) => Model?.RequestCloseAdd();
        actions.Children.Add(cancel);
        var save = new Button();
        save.Classes.Add("primary");
        save.Bind(ContentControl.ContentProperty, new Binding("Words[add_save]"));
        // SaveAddAsync is started and not awaited; validation messages come back through the bound
        // message lines.
        save.Click += (_, _) => Model?.SaveAddAsync();
        actions.Children.Add(save);
        panel.Children.Add(actions);
        return panel;
    }

    private Control BuildRemovePanel()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Bind(IsVisibleProperty, new Binding("IsRemoveOpen"));
        panel.Children.Add(Text("RemoveTitle", 16, FontWeight.SemiBold));
        panel.Children.Add(Hint("RemoveQuestion", null));
        panel.Children.Add(Hint("Words[remove_consequence]", null));
        panel.Children.Add(Hint("Words[remove_hint]", null));

        // One button per ReasonChoice; choosing a reason is itself the confirmation, so no
        // separate confirm button exists.
        var reasons = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ReasonChoice>((_, _) =>
            {
                var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2) };
                var words = new StackPanel { Spacing = 2 };
                words.Children.Add(Text("Title", 14, FontWeight.SemiBold));
                words.Children.Add(Hint("Line", null));
                button.Content = words;
                button.Click += (sender, args) =>
                {
                    // The reason is taken from the clicked button's item, and the removal starts
                    // without being awaited.
                    if ((sender as Control)?.DataContext is ReasonChoice reason && Model is { } model)
                    {
                        _ = model.ConfirmRemoveAsync(reason);
                    }
                };
                return button;
            }),
        };
        reasons.Bind(ItemsControl.ItemsSourceProperty, new Binding("RemoveReasons"));
        panel.Children.Add(reasons);
        panel.Children.Add(Message("RemoveError", "HasRemoveError", Brushes.Firebrick));

        var keep = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        keep.Bind(ContentControl.ContentProperty, new Binding("Words[remove_keep]"));
        keep.Bind(ToolTip.TipProperty, new Binding("Words[remove_keep_line]"));
        // KeepHoliday backs out of the removal without choosing a reason.
        keep.Click += (_, _) => Model?.KeepHoliday();
        panel.Children.Add(keep);

        // The frame carries the same IsRemoveOpen binding as the panel inside it, through the
        // indexer binding syntax, so the border hides along with its content.
        return new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16),
            Child = panel,
            [!IsVisibleProperty] = new Binding("IsRemoveOpen"),
        };
    }

    // ---- small builders ----

    private static readonly AttachedProperty<string?> AutomationNameProperty = Avalonia.Automation.AutomationProperties.NameProperty;

    /// <summary>
    /// Short name for the toggle state property, used for the two-way ShowRemoved box.
    /// </summary>
    private static readonly StyledProperty<bool?> ToggleButtonIsCheckedProperty = Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;

    /// <summary>
    /// A titled card: a 16-point semi-bold title, then an optional faded line when lineWord is not
    /// null.
    /// </summary>
    private static StackPanel Card(string titleWord, string? lineWord)
    {
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(Text($"Words[{titleWord}]", 16, FontWeight.SemiBold));
        if (lineWord is not null)
        {
            card.Children.Add(Hint($"Words[{lineWord}]", null));
        }

        return card;
    }

    /// <summary>
    /// Label, field and an error line that shows only while its flag path holds.
    /// </summary>
    private static StackPanel Labelled(string labelPath, Control field, string messagePath, string hasMessagePath)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(Text(labelPath, 13, FontWeight.SemiBold));
        stack.Children.Add(field);
        stack.Children.Add(Message(messagePath, hasMessagePath, Brushes.Firebrick));
        return stack;
    }

    /// <summary>
    /// The given path is bound relative to whatever DataContext the block inherits, which inside
    /// item templates is the item.
    /// </summary>
    private static TextBlock Text(string path, double size, FontWeight weight)
    {
        var block = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        block.Bind(TextBlock.TextProperty, new Binding(path));
        return block;
    }

    /// <summary>
    /// A faded, wrapping line at 0.7 opacity; visibility is bound only when a path is given,
    /// otherwise it stays visible.
    /// </summary>
    private static TextBlock Hint(string path, string? visiblePath)
    {
        var block = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        block.Bind(TextBlock.TextProperty, new Binding(path));
        if (visiblePath is not null)
        {
            block.Bind(IsVisibleProperty, new Binding(visiblePath));
        }

        return block;
    }

    /// <summary>
    /// Visibility is always bound; a null brush keeps the inherited foreground, which the neutral
    /// notice uses.
    /// </summary>
    private static TextBlock Message(string path, string visiblePath, IBrush? brush)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (brush is not null)
        {
            block.Foreground = brush;
        }

        block.Bind(TextBlock.TextProperty, new Binding(path));
        block.Bind(IsVisibleProperty, new Binding(visiblePath));
        return block;
    }

    /// <summary>
    /// Places the control in its column, centres it vertically and leaves 12 pixels clear on its
    /// right.
    /// </summary>
    private static Control Cell(Control control, int column)
    {
        Grid.SetColumn(control, column);
        control.VerticalAlignment = VerticalAlignment.Center;
        control.Margin = new Thickness(0, 0, 12, 0);
        return control;
    }

    /// <summary>DateOnly? on the model, DateTime? on the calendar picker.</summary>
    private sealed class DayConverter : IValueConverter
    {
        /// <summary>
        /// Holds no state, so one instance serves both pickers.
        /// </summary>
        public static readonly DayConverter Instance = new();

        /// <summary>
        /// A day maps to that same day at midnight; any other value, null included, maps to null
        /// and clears the picker.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is DateOnly day ? day.ToDateTime(TimeOnly.MinValue) : null;

        /// <summary>
        /// The time part is dropped, so any moment within a day maps back to that same day.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is DateTime moment ? DateOnly.FromDateTime(moment) : null;
    }
}
