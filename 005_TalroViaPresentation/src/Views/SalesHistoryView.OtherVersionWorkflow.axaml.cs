/*
 * Code-behind for the closed-sale correction and void workflow in the sales history view. It
 * closes the dialog and returns focus to the POS search input, scrolls the correction reasons list
 * by a fixed step, and marks a reason box with a danger border when its input fails the view
 * model's checks. Both focus and key events feed the same validation.
 */
namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;
using System;
using System.Threading.Tasks;

public sealed partial class SalesHistoryView : UserControl
{
    private async void CloseFiscalDialog_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SalesHistoryViewModel model)
            model.CancelClosedWorkflowCommand.Execute(null);

        // Yields before looking for the window so the cancel command's UI changes are processed
        // before focus moves.
        await Task.Yield();

        if (this.FindAncestorOfType<TopLevel>()
                is PosWindow window
            && window.FocusSearchInput())
            return;

        // If the first focus attempt does not succeed, waits 60 ms and tries once more, this time
        // ignoring the result.
        await Task.Delay(60);

        if (this.FindAncestorOfType<TopLevel>()
            is PosWindow delayedWindow)
        {
            delayedWindow.FocusSearchInput();
        }
    }

    /// <summary>
    /// Replaces default wheel scrolling only when the content overflows the viewport and the wheel
    /// moves vertically.
    /// </summary>
    private void CorrectionReasonsScroll_PointerWheelChanged(
        object? sender,
        PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer
            || scrollViewer.Extent.Height <= scrollViewer.Viewport.Height
            || e.Delta.Y == 0)
            return;

        // Each wheel unit moves 42 px. For example, an offset of 100 with Delta.Y 1 gives 58, and
        // Delta.Y -2 gives 184, clamped to maxY.
        const double wheelDelta = 42d;
        var maxY = Math.Max(
            0,
            scrollViewer.Extent.Height
            - scrollViewer.Viewport.Height);
        var nextY = Math.Clamp(
            scrollViewer.Offset.Y - (e.Delta.Y * wheelDelta),
            0,
            maxY);

        scrollViewer.Offset = scrollViewer.Offset.WithY(nextY);
        e.Handled = true;
    }

    private void ClosedWorkflowFieldGotFocus(object? sender,
        FocusChangedEventArgs e)
    {
        // Removes the local danger brush so the box falls back to its styled border.
        if (e.Source is TextBox box)
            box.ClearValue(TextBox.BorderBrushProperty);
    }

    private void ClosedWorkflowFieldLostFocus(object? sender,
        RoutedEventArgs e)
    {
        // Skips validation when no closed-sale workflow is open and keyboard focus is still inside
        // a reason box.
        if (!IsCurrentClosedWorkflowStepIdle())
            return;

        if (sender is not TextBox box)
            return;

        if (DataContext is not SalesHistoryViewModel model)
            return;

        if (model.IsWorkflowOpen || model.IsRefundOpen)
            return;

        var err = false;

        if (box.Name == "CorrectionReasonBox")
        {
            err = !model.IsCorrectionTargetSelected;
            if (!err && model.IsCorrectionConfirmationStep)
                err = !model.IsCorrectionReasonValid;
        }
        else if (box.Name == "VoidReasonBox")
        {
            err = !model.VoidReason.Trim().HasLetters();
            if (!err && model.IsVoidConfirmationStep)
                err = !model.IsVoidReasonValid;
        }
        else
        {
            // Any box other than the two reason boxes is always marked as an error.
            err = true;
        }

        if (err)
            box.SetValue(TextBox.BorderBrushProperty, SemanticColors.Danger);
    }

    private void ClosedWorkflowFieldKeyUp(object? sender,
        KeyEventArgs e)
    {
        if (sender is TextBox box)
            ClosedWorkflowFieldLostFocus(box, e);
    }

    private bool IsCurrentClosedSaleWorkflowOpen()
        => DataContext is SalesHistoryViewModel m
            && (m.IsCorrectionOpen || m.IsVoidSaleOpen);

    private bool IsCurrentClosedWorkflowStepIdle()
    {
        // An open correction or void workflow counts as idle without checking focus.
        if (IsCurrentClosedSaleWorkflowOpen())
            return true;

        var correctionReason = this
            .FindNameScope()
            ?.Find<TextBox>("CorrectionReasonBox");
        var voidReason = this
            .FindNameScope()
            ?.Find<TextBox>("VoidReasonBox");

        return (correctionReason is null
                   || !correctionReason.IsKeyboardFocusWithin)
               && (voidReason is null
                   || !voidReason.IsKeyboardFocusWithin);
    }
}
