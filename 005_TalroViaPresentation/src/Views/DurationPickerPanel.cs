using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Reporting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The shared duration panel: a preset list and two month grids, hosted by
/// <see cref="DurationPickerLayer"/> while some picker owns it. The owning
/// picker's view model is bound as its data context, and closing only hides
/// it so reopening is immediate.
/// </summary>
[TemplatePart(FirstMonthPart, typeof(DurationMonthView))]
[TemplatePart(SecondMonthPart, typeof(DurationMonthView))]
public sealed partial class DurationPickerPanel : TemplatedControl
{
    const string PresetsPart = "PART_Presets";
    const string FromPart = "PART_From";
    const string ToPart = "PART_To";
    const string FirstMonthPart = "PART_FirstMonth";
    const string SecondMonthPart = "PART_SecondMonth";
    const string CancelPart = "PART_Cancel";
    const string ApplyPart = "PART_Apply";
    const string PreviousClass = "month-previous";
    const string NextClass = "month-next";

    DurationMonthView? firstMonth;
    DurationMonthView? secondMonth;
    readonly ObservableCollection<DurationPresetChoice> choices = [];
    DurationPickerViewModel? followed;
    bool syncingPresets;

    /// <summary>Raised when an apply or cancel action asks to close the panel.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Null while no picker owns the panel. Handlers then do nothing.
    /// </summary>
    DurationPickerViewModel? ViewModel => DataContext as DurationPickerViewModel;

    // Pre-creates the preset rows while no view model is bound.
    internal void WarmPresets()
    {
        if (ViewModel is not null)
        {
            return;
        }

        // Seven rows are made ahead of time. Later syncs reuse them through Update rather than
        // creating new controls.
        while (choices.Count < 7)
        {
            choices.Add(new DurationPresetChoice());
        }
    }

    // The preset rows are re-synced only when the selected preset row changes
    // or all properties are reported changed.
    void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(DurationPickerViewModel.SelectedPresetRow))
        {
            SyncPresets();
        }
    }

    void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        RefreshPalette();
    }

    // One palette value set on the panel root and read by every day cell.
    void RefreshPalette()
    {
        DurationDayCell.SetPalette(this, DurationDayPalette.Resolve(this));
    }

    void OnDayClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } model)
        {
            return;
        }

        // Only clicks that come from a day cell with a bound cell are handled. Focus follows the
        // cursor only when the model reports the click was taken.
        if (e.Source is DurationDayCell { Cell: { } cell })
        {
            if (model.ClickDay(cell.Date))
            {
                PostFocusCursor();
            }

            e.Handled = true;
        }
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } model)
        {
            return;
        }

        // Escape cancels and closes from anywhere inside the panel, not only from the grid.
        if (e.Key == Key.Escape)
        {
            CancelAndClose(model);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            HandleEnter(model, e);
            return;
        }

        // Arrow and page keys act only when focus is on a day cell, so the preset list and other
        // inputs keep their own keys.
        if (e.Source is DurationDayCell)
        {
            HandleGridKey(model, e);
        }
    }

    void HandleGridKey(DurationPickerViewModel model, KeyEventArgs e)
    {
        // Arrows move the cursor by days or weeks, page keys by months;
        // Home, End and all other keys are left unhandled.
        switch (e.Key)
        {
            case Key.Left:
                model.MoveCursor(-1);
                break;
            case Key.Right:
                model.MoveCursor(1);
                break;
            case Key.Up:
                model.MoveCursor(-7);
                break;
            case Key.Down:
                model.MoveCursor(7);
                break;
            case Key.PageUp:
                model.MoveCursorMonths(-1);
                break;
            case Key.PageDown:
                model.MoveCursorMonths(1);
                break;
            case Key.Home or Key.End:
                return;
            default:
                return;
        }

        // Reached only for a key that moved the cursor. Focus is then moved to the new cursor
        // cell.
        e.Handled = true;
        PostFocusCursor();
    }

    void ApplyAndClose(DurationPickerViewModel model)
    {
        // Closes only when the model accepts the range; a rejected apply leaves the panel open.
        if (model.Apply())
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    void CancelAndClose(DurationPickerViewModel model)
    {
        // Cancel always closes, whatever the model state.
        model.Cancel();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    void PostFocusCursor()
    {
        // Queued at Loaded priority so it runs after pending layout.
        Dispatcher.UIThread.Post(FocusCursor, DispatcherPriority.Loaded);
    }
}

/// <summary>
/// A reusable preset row shown by the shared panel's preset list. It raises
/// change notifications only when a displayed value actually changes.
/// </summary>
public sealed class DurationPresetChoice : System.ComponentModel.INotifyPropertyChanged
{
    TalroVia.Application.Reporting.ReportPreset preset;
    string name = string.Empty;
    bool isSelected;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public TalroVia.Application.Reporting.ReportPreset Preset => preset;
    public string Name => name;
    public bool IsSelected => isSelected;

    /// <summary>
    /// Preset changes raise no notification because the row does not display the preset. Name is
    /// compared ordinally, so a case-only change still notifies.
    /// </summary>
    internal void Update(DurationPresetRow row)
    {
        if (preset != row.Preset)
        {
            preset = row.Preset;
        }

        if (!string.Equals(name, row.Name, StringComparison.Ordinal))
        {
            name = row.Name;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Name)));
        }

        if (isSelected != row.IsSelected)
        {
            isSelected = row.IsSelected;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
