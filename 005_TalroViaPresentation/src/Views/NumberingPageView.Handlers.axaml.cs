/*
 * Handlers for a numbering page, forwarding button clicks and focus changes to the view model
 * given to the constructor, which becomes the DataContext. Buttons carry their argument in Tag: a
 * Guid selects an entry to edit, and a string is a piece added to the prefix or suffix. Focus
 * handlers record which of those two boxes was focused last, so OnPiece knows where the piece goes
 * and where focus returns.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[Core.Editions.EditionFeature(Core.Editions.Feature.FiscalData)]
public sealed partial class NumberingPageView : UserControl
{
    /// <summary>
    /// Starts false, so pieces go to the prefix until the suffix box has been focused.
    /// </summary>
    private bool lastBoxIsSuffix;

    public NumberingPageView(NumberingPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Set before InitializeComponent so the markup's bindings find the view model as soon as
        // they are created.
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnChange(object? sender, RoutedEventArgs e)
    {
        // Clicks from a sender that is not a button, or whose Tag is not a Guid, are ignored.
        if (DataContext is NumberingPageViewModel vm && sender is Button b && b.Tag is Guid id)
        {
            vm.Select(id);
            // The editor stands below the list: bring it into view once it has been laid out.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => this.FindControl<Control>("EditorCard")?.BringIntoView(),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // SaveAsync is handed to ViewTasks.Observe instead of being awaited, so the handler
        // returns at once.
        if (DataContext is NumberingPageViewModel vm)
            ViewTasks.Observe(vm.SaveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => (DataContext as NumberingPageViewModel)?.Cancel();

    private void OnPiece(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not NumberingPageViewModel vm || sender is not Button b || b.Tag is not string piece)
        {
            return;
        }
        vm.AddPiece(piece, lastBoxIsSuffix);
        // Land focus back in the box that received the piece, at its end,
        // so the operator can keep typing or add the next piece directly.
        TextBox? target = this.FindControl<TextBox>(lastBoxIsSuffix ? "SuffixBox" : "PrefixBox");
        if (target is not null)
        {
            target.Focus();
            // An empty or null Text puts the caret at index 0.
            target.CaretIndex = target.Text?.Length ?? 0;
        }
    }

    private void OnPrefixFocused(object? sender, FocusChangedEventArgs e) => lastBoxIsSuffix = false;
    private void OnSuffixFocused(object? sender, FocusChangedEventArgs e) => lastBoxIsSuffix = true;

    private void OnShowMissing(object? sender, RoutedEventArgs e)
    {
        if (DataContext is NumberingPageViewModel vm)
        {
            vm.SelectTab("missing");
        }
    }

    private void OnDismissRestore(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no restore dialog is open.
        if (DataContext is NumberingPageViewModel vm && vm.RestoreDialog is ConsequenceDialogViewModel dialog)
        {
            dialog.Cancel();
        }
    }
}
