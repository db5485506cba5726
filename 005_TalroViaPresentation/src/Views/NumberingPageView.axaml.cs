using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Numbering screen's view. The layout lives in <c>NumberingPageView.axaml</c>; this
/// class tracks which affix box was last focused and forwards a few actions to the view model.
/// </summary>
[EditionFeature(Feature.Numbering)]
public sealed partial class NumberingPageView : UserControl
{
    /// <summary>
    /// Whether the suffix box, rather than the prefix box, was the last affix box given
    /// keyboard focus. Defaults to <c>false</c> — the prefix box.
    /// </summary>
    private bool lastBoxIsSuffix;

    public NumberingPageView(NumberingPageViewModel viewModel)
    {
        // A null view model is rejected here, so the handlers below only ever see a missing
        // DataContext if it is replaced later.
        ArgumentNullException.ThrowIfNull(viewModel);
        // DataContext is set before InitializeComponent so bindings in the layout resolve against
        // the view model from their first evaluation.
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>Records that the PREFIX box was the last one given focus.</summary>
    private void OnPrefixFocused(object? sender, FocusChangedEventArgs e) => lastBoxIsSuffix = false;

    /// <summary>Records that the SUFFIX box was the last one given focus.</summary>
    private void OnSuffixFocused(object? sender, FocusChangedEventArgs e) => lastBoxIsSuffix = true;

    /// <summary>Switches the page to its "missing" tab.</summary>
    private void OnShowMissing(object? sender, RoutedEventArgs e)
    {
        // The pattern check skips the action when DataContext has been cleared or swapped for
        // another type; the tab key must match one the view model knows.
        if (DataContext is NumberingPageViewModel viewModel)
            viewModel.SelectTab("missing");
    }

    /// <summary>Cancels the restore dialog, if one is open.</summary>
    private void OnDismissRestore(object? sender, RoutedEventArgs e)
        => (DataContext as NumberingPageViewModel)?.RestoreDialog?.Cancel();
}
