/*
 * Builds seven weekday check boxes and keeps them in step with the view model's WeeklyOff flags in
 * both directions. It also hands table sort requests and the change action to the view model. Each
 * DataContext change moves the PropertyChanged subscription to the new model and redraws the
 * boxes. The settingWeekdays flag stops the view's own redraws from writing back into the model.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.StaffPay;

namespace TalroVia.Presentation.Views;

/// <summary>The pay-history' sortable table and the "changes the pay" link; code-behind owns both
/// because the table's request-a-sort seam and the row model stay code - no bindings box in
/// BrarivanTable (the precedent TerminalProductListTabView and StaffWorkHistoryView keep).</summary>
[EditionFeature(Feature.Staff)]
public sealed partial class StaffMemberPayTabView : UserControl
{
    /// <summary>
    /// Box i stands for flag 1 &lt;&lt; i, so the array order must match the Weekdays bit order.
    /// </summary>
    private readonly CheckBox[] weekdayBoxes = new CheckBox[7];
    private StaffMemberPayTabViewModel? watched;
    /// <summary>
    /// True only while ShowWeekdays sets IsChecked, so the IsCheckedChanged events that follow are
    /// ignored.
    /// </summary>
    private bool settingWeekdays;

    public StaffMemberPayTabView()
    {
        InitializeComponent();
        for (var index = 0; index < weekdayBoxes.Length; index++)
        {
            // For example, index 2 gives flag 4.
            var flag = (Weekdays)(1 << index); // WeekdaySet.Order: Monday first, Monday the lowest flag.
            var box = new CheckBox { Margin = new Thickness(0, 0, 12, 0) };
            // The label comes through DataContext, so it follows whichever view model is current.
            box.Bind(ContentControl.ContentProperty, new Binding($"WeekdayNames[{index}]"));
            box.IsCheckedChanged += (_, _) => OnWeekdayToggled(flag, box.IsChecked == true);
            weekdayBoxes[index] = box;
            WeeklyOffPanel.Children.Add(box);
        }

        DataContextChanged += (_, _) => Watch();
    }

    /// <summary>Follows the view model's weekly off into the day boxes.</summary>
    private void Watch()
    {
        // Unhooking the old model stops a replaced view model from redrawing these boxes.
        if (watched is not null)
            watched.PropertyChanged -= OnModelChanged;
        watched = DataContext as StaffMemberPayTabViewModel;
        if (watched is not null)
            watched.PropertyChanged += OnModelChanged;
        ShowWeekdays();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty name means every property may have changed, so the boxes are redrawn
        // then too.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(StaffMemberPayTabViewModel.WeeklyOff))
            ShowWeekdays();
    }

    private void OnWeekdayToggled(Weekdays flag, bool isOn)
    {
        if (settingWeekdays || watched is not { } model)
            return;
        // With WeeklyOff 0b0001, turning on index 2 gives 0b0101, and turning it off clears only
        // that bit.
        model.WeeklyOff = isOn ? model.WeeklyOff | flag : model.WeeklyOff & ~flag;
    }

    private void ShowWeekdays()
    {
        // With no model, every box is cleared.
        var set = watched?.WeeklyOff ?? Weekdays.None;
        settingWeekdays = true;
        try
        {
            for (var index = 0; index < weekdayBoxes.Length; index++)
                weekdayBoxes[index].IsChecked = (set & (Weekdays)(1 << index)) != 0;
        }
        finally
        {
            // Runs even if setting a box throws, so later toggles still reach the model.
            settingWeekdays = false;
        }
    }

    private void OnHistorySortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        (DataContext as StaffMemberPayTabViewModel)?.SortHistory(e.Direction);
        // The request is marked handled even when DataContext is not the pay view model.
        e.Handled = true;
    }

    private void OnChange(object? sender, RoutedEventArgs e)
        => (DataContext as StaffMemberPayTabViewModel)?.BeginChange();
}
