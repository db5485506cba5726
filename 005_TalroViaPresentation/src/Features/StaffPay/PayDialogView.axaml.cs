/*
 * Code-behind for the staff pay dialog, forwarding each button click and line focus change to the
 * PayDialogViewModel held in DataContext. Asynchronous model calls are handed to
 * PayViewTasks.Observe rather than awaited, so handlers return at once. Save-and-exit first pushes
 * pending time box input into the model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffPay)]
public sealed partial class PayDialogView : UserControl
{
    public PayDialogView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, and then every handler below does
    /// nothing.
    /// </summary>
    private PayDialogViewModel? Model => this.DataContext as PayDialogViewModel;

    /// <summary>Commits every time box so a number typed but not yet tabbed
    /// out reaches the model before saving.</summary>
    private void CommitTimes()
    {
        // Searching all visual descendants reaches time boxes nested inside per-line templates,
        // not just direct children.
        foreach (TimeBox box in this.GetVisualDescendants().OfType<TimeBox>())
        {
            box.Commit();
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => this.Model?.Cancel();

    private void OnMake(object? sender, RoutedEventArgs e)
    {
        PayDialogViewModel? model = this.Model;

        if (model is not null)
        {
            // The click handler does not wait for saving to finish.
            PayViewTasks.Observe(model.SaveAsync());
        }
    }

    private void OnToday(object? sender, RoutedEventArgs e) => this.Model?.GoToday();

    private void OnWeekEnd(object? sender, RoutedEventArgs e) => this.Model?.GoWeekEnd();

    private void OnMonthEnd(object? sender, RoutedEventArgs e) => this.Model?.GoMonthEnd();

    private void OnInstead(object? sender, RoutedEventArgs e) => this.Model?.PayUpToInstead();

    /// <summary>Times typed but not yet tabbed out are committed before saving.</summary>
    private void OnSaveExit(object? sender, RoutedEventArgs e)
    {
        PayDialogViewModel? model = this.Model;

        if (model is not null)
        {
            // This must run before SaveExitAsync starts, or the model would save values it held
            // before the edit.
            this.CommitTimes();
            PayViewTasks.Observe(model.SaveExitAsync());
        }
    }

    private void OnAddLine(object? sender, RoutedEventArgs e) => this.Model?.AddLine();

    private void OnRemoveLine(object? sender, RoutedEventArgs e)
    {
        PayDialogViewModel? model = this.Model;

        // Inside a per-line template the clicked control's DataContext is that line's view model;
        // clicks carrying any other context are ignored.
        if (model is not null && (sender as Control)?.DataContext is PayLineEditorViewModel line)
        {
            PayViewTasks.Observe(model.RemoveLineAsync(line));
        }
    }

    private void OnLineLostFocus(object? sender, RoutedEventArgs e)
    {
        PayDialogViewModel? model = this.Model;

        if (model is not null)
        {
            // Commits all lines through the model, not only the one that lost focus.
            PayViewTasks.Observe(model.CommitLinesAsync());
        }
    }
}
