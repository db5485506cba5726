/*
 * Code-behind for the attendance page: it builds the time-pair rows in code, routes keyboard
 * shortcuts and button clicks to the page view model, and moves focus into the day panel's form
 * when that form first shows. Handlers that save first call CommitTimes, then pass the returned
 * task to ViewTasks.Observe instead of awaiting it. OnModelChanged keeps a single subscription on
 * the model's current panel, and OnPanelChanged uses panelWasLoaded so focus is posted once per
 * watched panel. The view model is read from DataContext on each use, so every handler does
 * nothing while it is absent.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;
using System.ComponentModel;
using System.Linq;
using TalroVia.Core.Editions;


namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.AttendanceAndPayroll)]
public sealed partial class StaffAttendancePageView : UserControl
{
    private StaffAttendancePageViewModel? watched;
    /// <summary>
    /// The panel whose PropertyChanged is subscribed, kept so the handler can be removed when the
    /// panel is replaced or cleared.
    /// </summary>
    private AttendanceDayPanelViewModel? watchedPanel;
    /// <summary>
    /// Set once focus has been posted for watchedPanel; reset only when a different panel starts
    /// being watched.
    /// </summary>
    private bool panelWasLoaded;

    public StaffAttendancePageView()
    {
        InitializeComponent();
        // The delegate ignores its arguments and builds a fresh row; recycling is allowed because
        // every row binds to its DataContext rather than holding the pair.
        PanelPairs.ItemTemplate = new FuncDataTemplate<AttendancePairEditor>(delegate { return BuildPairRow(); }, true);
        // The page's keys are read on the way down, so they work with the keyboard in a box too.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    private StaffAttendancePageViewModel? Model
    {
        get { return this.DataContext as StaffAttendancePageViewModel; }
    }

    private static void Observe(System.Threading.Tasks.Task running)
    {
        TalroVia.Presentation.ViewTasks.Observe(running);
    }

    /// <summary>
    /// Two equal columns hold the came-in and left fields and an auto-sized third column holds the
    /// remove button; all bindings resolve against the row's AttendancePairEditor.
    /// </summary>
    private Grid BuildPairRow()
    {
        Grid row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
            ColumnSpacing = 16,
            Margin = new Thickness(0, 0, 0, 12),
        };

        row.Children.Add(BuildTimeField(0, "CameInLabel", "CameInText", "CameInValue"));
        row.Children.Add(BuildTimeField(1, "LeftLabel", "LeftText", "LeftValue"));

        Button remove = new Button
        {
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("icon");
        // The button is hidden while the pair's CanRemove is false, and its accessible name and
        // tooltip share RemoveName.
        remove.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        // OnRemoveBreak finds the pair from the button's DataContext, so no per-row state is
        // needed here.
        remove.Click += OnRemoveBreak;
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveName"));
        remove.Bind(ToolTip.TipProperty, new Binding("RemoveName"));

        SymbolIcon icon = new SymbolIcon
        {
            Symbol = Symbol.Dismiss,
        };
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        remove.Content = icon;

        row.Children.Add(remove);
        return row;
    }

    /// <summary>
    /// Places a caption and a TimeBox in the given grid column; the caption's path also supplies
    /// the box's accessible name, and both the text and value paths are bound two-way.
    /// </summary>
    private static StackPanel BuildTimeField(int column, string labelPath, string textPath, string valuePath)
    {
        StackPanel field = new StackPanel
        {
            Spacing = 6,
        };
        Grid.SetColumn(field, column);

        TextBlock caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding(labelPath));
        caption.Classes.Add("field-label");
        field.Children.Add(caption);

        TimeBox box = new TimeBox();
        box.Bind(TimeBox.RuleProperty, new Binding("Rule"));
        box.Bind(TimeBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
        box.Bind(TimeBox.ValueProperty, new Binding(valuePath) { Mode = BindingMode.TwoWay });
        box.Bind(TimeBox.PlaceholderProperty, new Binding("Placeholder"));
        box.Bind(TimeBox.AccessibleNameProperty, new Binding(labelPath));
        field.Children.Add(box);

        return field;
    }

    /// <summary>
    /// Only a change to a different panel instance moves the subscription, unsubscribing the old
    /// panel first so it cannot reach OnPanelChanged; the return skips the clearing branch. A null
    /// panel drops the subscription, and the same instance changes nothing.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        AttendanceDayPanelViewModel? current = Model?.Panel;
        if (current is not null && !ReferenceEquals(current, watchedPanel))
        {
            if (watchedPanel is not null)
            {
                watchedPanel.PropertyChanged -= OnPanelChanged;
            }

            watchedPanel = current;
            panelWasLoaded = false;
            current.PropertyChanged += OnPanelChanged;
            return;
        }

        if (Model?.Panel is null && watchedPanel is not null)
        {
            watchedPanel.PropertyChanged -= OnPanelChanged;
            watchedPanel = null;
        }
    }

    private void OnPanelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is AttendanceDayPanelViewModel panel
            && panel.ShowsForm
            && panel.IsEditable
            && !panelWasLoaded)
        {
            panelWasLoaded = true;
            // Posting at Loaded priority lets the form's TimeBoxes enter the visual tree before
            // they are searched.
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate
            {
                // The panel may have been closed or replaced before the post runs; focus is then
                // skipped. Otherwise the first TimeBox in tree order with ShowsStoredValue gets
                // focus, and none does if no box matches.
                if (ReferenceEquals(Model?.Panel, watchedPanel))
                {
                    System.Linq.Enumerable
                        .OfType<Views.TimeBox>(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(this))
                        .Where(delegate(Views.TimeBox box) { return box.ShowsStoredValue; })
                        .FirstOrDefault()
                        ?.Focus(Avalonia.Input.NavigationMethod.Unspecified);
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Save paths run this before saving so every TimeBox's Commit happens ahead of the save.
    /// </summary>
    private void CommitTimes()
    {
        foreach (Views.TimeBox box in this.GetVisualDescendants().OfType<Views.TimeBox>())
        {
            box.Commit();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        StaffAttendancePageViewModel? model = Model;
        if (model is null)
        {
            return;
        }

        // The save key only acts while a dialog is open and mark-everyone only while none is;
        // marking the event handled keeps the key from reaching the focused box.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.IsAnyDialogOpen)
        {
            e.Handled = true;
            CommitTimes();
            Observe(model.SaveAsync());
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.AttendanceMarkEveryone, e) && !model.IsAnyDialogOpen)
        {
            e.Handled = true;
            model.BeginMarkEveryone();
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Escape with no modifiers reaches the model only if nothing below handled it; the model's
        // result decides whether the event stops, so an unused Escape keeps bubbling.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            StaffAttendancePageViewModel? model = Model;
            if (model is not null)
            {
                e.Handled = model.Escape();
            }
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e)
    {
        Model?.Escape();
    }

    private void OnClosePanel(object? sender, RoutedEventArgs e)
    {
        Model?.RequestClosePanel();
    }

    private void OnSavePanel(object? sender, RoutedEventArgs e)
    {
        AttendanceDayPanelViewModel? panel = Model?.Panel;
        if (panel is null)
        {
            return;
        }

        CommitTimes();
        Observe(panel.SaveAsync());
    }

    private void OnStatus(object? sender, RoutedEventArgs e)
    {
        // The status comes from the clicked control's Tag; a sender without a DayStatusChoice tag
        // changes nothing.
        if (Model?.Panel is { } panel && (sender as Control)?.Tag is Views.DayStatusChoice status)
        {
            panel.Status = status;
        }
    }

    private void OnAddBreak(object? sender, RoutedEventArgs e)
    {
        Model?.Panel?.AddBreak();
    }

    private void OnRemoveBreak(object? sender, RoutedEventArgs e)
    {
        AttendancePairEditor? pair = (sender as Control)?.DataContext as AttendancePairEditor;
        if (pair is not null)
        {
            Model?.Panel?.RemoveBreak(pair);
        }
    }

    private void OnCancelConfirm(object? sender, RoutedEventArgs e)
    {
        Model?.Today.CancelMarkEveryone();
    }

    private void OnConfirmGo(object? sender, RoutedEventArgs e)
    {
        StaffAttendancePageViewModel? model = Model;
        if (model is null)
        {
            return;
        }

        Observe(model.Today.ConfirmMarkEveryoneAsync());
    }
}
