using System;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Settings &gt; Returns page. Designer-safe parameterless ctor.
/// Hosts the return-reason and supplier-return-reason lookup managers.
/// </summary>
public sealed partial class ReturnsPageView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Runtime constructor; the view model must be non-null because Enter handling reads it from
    /// DataContext and ignores any other type.
    /// </summary>
    public ReturnsPageView(ReturnsPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        WireEnter();
    }

    public ReturnsPageView()
    {
        InitializeComponent();
        WireEnter();
    }

    /// <summary>Catch an Enter keypress that bubbled up out of a row's Add box (no-op when
    /// Add is disabled).</summary>
    private void OnAddRowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.Handled || DataContext is not ReturnsPageViewModel vm ||
            e.Source is not Avalonia.Visual source)
            return;
        // Any sender other than AddReasonRow is treated as the supplier row.
        bool customer = sender == AddReasonRow;
        TokenListEditorViewModel editor = customer ? vm.Reasons : vm.SupplierReasons;
        AffixBox box = customer ? NewReason : NewSupplierReason;
        // Only keys whose source is the matching entry box or something inside it count, so Enter
        // from other controls in the row still reaches them.
        if (!editor.CanAdd || (source != box && !box.IsVisualAncestorOf(source)))
            return;
        // Marked handled even if the command then declines to run.
        e.Handled = true;
        if (editor.AddCommand.CanExecute(null))
            editor.AddCommand.Execute(null);
    }
}
