using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The sheet hosted by Bulk Edit: the ribbon of actions, the find box and the grid.
///
/// It is a VIEW obeying the separation contract at the top of
/// <see cref="BulkEditGridViewModel"/> — it makes no decision of meaning, computes nothing,
/// and owns no table. It forwards what the user did to the view-model's methods
/// (the very routes every test drives) and binds the sheet's parts to the model's properties.
///
/// Separation contract — BulkEditGridView
/// ======================================
/// Allowed in this file
///   Showing and positioning things: overlays, popovers, focus, keyboard.
///   Forwarding events to the view-model and handing it what the sheet reported
///   (key + position for a ranged commit — the model decides what a range means).
///   Choosing presentation constants: widths, colours, corner radii, fonts, spacing.
///
/// Not allowed in this file — if you are about to add one, stop
///   A price, cost, tax or stock figure that is computed here.
///   EditorCore, FormulaEvaluator, PricingResolution or ProductMaths called from
///   here: they are forbidden outside the application's write routes.
///   A rule of the Enabled table here, or any second check of the same rule.
///   Rectangle arithmetic over data, filtering, or aggregation over the table.
///   Persistence, number issue or counter lookup.
///
/// All of those are found from the sheet itself through its own events and are
/// handed to the methods the tests already drive, which is what keeps the three
/// routes (typed · ribbon · key) identical by construction.
/// </summary>
[EditionFeature(Feature.BulkEditAndInterchange)]
public sealed partial class BulkEditGridView : UserControl
{
    // One popover owner per cell editor surface.
    private readonly CellPopoverOwner choiceOwner;
    private readonly CellPopoverOwner lotOwner;

    private BulkEditGridViewModel? attached;
    private BulkEditChoicePopover? choiceSurface;
    private BulkEditLotPopover? lotSurface;

    public BulkEditGridView(BulkEditGridViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    /// <summary>Click handler for the ribbon's and the action bar's buttons.
    /// Returns focus to the sheet afterwards, unless the click came from inside the
    /// find box.</summary>
    private void OnAnyButtonClick(object? sender, RoutedEventArgs e)
    {
        // Any click outside the find box sends focus back to the sheet. Clicks from inside it
        // leave focus where it is, so typing in the filter is not interrupted.
        if (e.Source is not Visual source || !FindBox.IsVisualAncestorOf(source))
            FocusSheet();
    }

    /// <summary>Focus the sheet — after an open or close that put it elsewhere.</summary>
    public void FocusSheet() =>
        Dispatcher.UIThread.Post(() => Sheet.Focus(), DispatcherPriority.Input);

    /// <summary>The view-model this view hosts, or null in a designer with no model.</summary>
    public BulkEditGridViewModel? Model => DataContext as BulkEditGridViewModel;

    /// <summary>The sheet control.</summary>
    public BrarivanSheet SheetControl => Sheet;

    /// <summary>Focus the find box with the filter text selected (V2 ribbon Find).</summary>
    public void FocusFind() => FindBox.FocusInput();

    private void Detach()
    {
        if (attached is null) return;
        attached.CellRequested -= OnCellRequested;
        attached.ChoicePopover.Closed -= OnChoiceClosed;
        attached.ChoicePopover.MoveRightRequested -= OnMoveRight;
        attached.LotPopover.PropertyChanged -= OnLotPropertyChanged;
        Sheet.FormulaHelp = null;
        attached = null;
    }

    private void PrepareSurfaces()
    {
        // Surfaces are only pre-created while no popover is open on the layer. Preparing them
        // while one is open could replace the surface being shown.
        if (Model is not { } model || PopoverLayer.For(this) is not { OpenSurface: null } layer)
            return;
        choiceSurface = layer.Surface(() => new BulkEditChoicePopover());
        choiceSurface.DataContext = model.ChoicePopover;
        layer.Prepare(choiceSurface);
        lotSurface = layer.Surface(() => new BulkEditLotPopover());
        lotSurface.DataContext = model.LotPopover;
        layer.Prepare(lotSurface);
    }

    #region Ribbon

    /// <summary>Step to the next cell to the right.</summary>
    private void OnMoveRight() => Sheet.SelectCell(Sheet.ActiveRow, Sheet.ActiveColumn + 1);

    private void OnFilters(object? sender, RoutedEventArgs e) => Model?.RequestFilters();

    private void OnColumns(object? sender, RoutedEventArgs e) => Model?.ToggleColumnsPanel();

    private void OnChangeSelected(object? sender, RoutedEventArgs e) => Model?.OpenChangeSelected();

    private void OnArchiveSelected(object? sender, RoutedEventArgs e) => Model?.ArchiveSelected();

    private void OnUndo(object? sender, RoutedEventArgs e) => Model?.Undo();

    private void OnRedo(object? sender, RoutedEventArgs e) => Model?.Redo();

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    #endregion

    #region Editing surfaces

    private void OnChoiceRequested(object? sender, SheetChoiceRequestedEventArgs e)
    {
        var model = Model;
        // The model may refuse to open (Open returns false). If the layer then cannot show the
        // surface, the model is closed again without restoring focus, so it never believes a
        // popover is up that nobody sees.
        if (model is null || !model.ChoicePopover.Open(e.Row, e.Column, e.TypedText)) return;
        if (!Show(choiceOwner, () => new BulkEditChoicePopover(), model.ChoicePopover,
                  e.Row, e.Column, minimumWidth: 300))
            model.ChoicePopover.Close(restoreFocus: false);
    }

    private void OnChoiceClosed(bool restoreFocus)
    {
        if (PopoverLayer.For(this) is { } layer)
            layer.Hide(choiceOwner, restoreFocus);
    }

    private void OnEditStarting(object? sender, SheetEditStartingEventArgs e)
    {
        var model = Model;
        if (model is null || !model.IsLotCell(e.Row, e.Column)) return;
        // Lot cells are never edited inline. Cancelling the sheet's edit and opening the lot
        // popover instead keeps typed text out of the cell.
        e.Cancel = true;
        model.LotPopover.OpenAsync(e.Row);
    }

    private void OnLotPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        // A null or empty property name means "everything changed", so it is handled like a change
        // of IsOpen. Any other named property is ignored.
        if (model is null || e.PropertyName != nameof(model.LotPopover.IsOpen)
            && !string.IsNullOrEmpty(e.PropertyName)) return;
        if (!model.LotPopover.IsOpen)
        {
            // Closing goes through the layer so the owner's OnPopoverClosed runs and focus returns
            // to the sheet.
            if (PopoverLayer.For(this) is { } layer) layer.Hide(lotOwner, true);
            return;
        }
        // The popover is only anchored when the HasLots column is present. If the column is hidden
        // there is no cell to place it over.
        if (!model.TryGetColumn(BulkEditColumn.HasLots, out var column)
            || !Show(lotOwner, () => new BulkEditLotPopover(), model.LotPopover,
                     model.LotPopover.VisibleRow, column, minimumWidth: 560))
            model.LotPopover.Cancel();
    }

    /// <summary>Anchor and open a popover over a cell, whole and in view.</summary>
    private bool Show<T>(CellPopoverOwner owner, Func<T> create, object context,
                         int row, int column, double minimumWidth)
        where T : Control
    {
        if (PopoverLayer.For(this) is not { } layer) return false;
        var surface = layer.Surface(create);
        // The surfaces are remembered because the layer may hand back a different instance than
        // the one prepared. FocusChoice needs the one actually shown.
        if (surface is BulkEditChoicePopover choice) choiceSurface = choice;
        else if (surface is BulkEditLotPopover lot) lotSurface = lot;
        surface.DataContext = context;

        // Place the anchor over the cell's bounds and lay it out before the layer
        // positions the popover against it.
        var bounds = Sheet.CellBounds(row, column);
        Canvas.SetLeft(CellAnchor, bounds.X);
        Canvas.SetTop(CellAnchor, bounds.Y);
        CellAnchor.Width = bounds.Width;
        CellAnchor.Height = bounds.Height;
        // The anchor must be laid out before layer.Show, or the popover would be positioned
        // against the anchor's previous bounds.
        CellAnchor.UpdateLayout();

        // The popover is never narrower than its minimum. On a wide cell it matches the cell; for
        // example, a 120-wide cell gives 300 for choices and 560 for lots.
        surface.Width = Math.Max(minimumWidth, bounds.Width);
        return layer.Show(owner, CellAnchor, surface);
    }

    private void FocusChoice() => choiceSurface?.FocusFilter();

    #endregion

    #region Sheet events

    private void OnEditCommitted(object? sender, SheetEditCommittedEventArgs e)
    {
        // An edit the user left untouched is dropped, so merely opening and leaving a cell records
        // no change and no undo step.
        if (!e.Untouched)
            Model?.CommitText(e.Row, e.Column, e.Text, e.Range);
    }

    private void OnTickToggled(object? sender, SheetTickToggledEventArgs e) =>
        Model?.ToggleTick(e.Row, e.Column);

    private void OnClearRequested(object? sender, SheetClearRequestedEventArgs e) =>
        Model?.Clear(e.Range);

    private void OnFill(object? sender, SheetFillEventArgs e) =>
        Model?.Fill(e.Source, e.Target);

    private void OnTitleToggle(object? sender, SheetTitleToggleEventArgs e) =>
        Model?.ToggleFold(e.Row);

    private void OnRowTick(object? sender, SheetRowTickEventArgs e) =>
        Model?.SetRowTicked(e.Row, e.Ticked);

    private void OnRowRangeTick(object? sender, SheetRowRangeTickEventArgs e) =>
        Model?.SetRowsTicked(e.FirstRow, e.LastRow, e.Ticked);

    private void OnAllRowsTick(object? sender, SheetAllRowsTickEventArgs e)
    {
        if (Model is { } model)
            model.AllRowsTicked = e.Ticked;
    }

    private void OnColumnMoved(object? sender, SheetColumnMovedEventArgs e) =>
        Model?.MoveColumn(e.From, e.To);

    private void OnColumnResized(object? sender, SheetColumnResizedEventArgs e) =>
        Model?.SetColumnWidth(e.Column, e.Width);

    private void OnColumnAutoFit(object? sender, SheetColumnAutoFitEventArgs e) =>
        Model?.FitColumn(e.Column);

    private void OnSelectionChanged(object? sender, SheetSelectionEventArgs e) =>
        Model?.SetSelection(e.Range, Sheet.ActiveRow, Sheet.ActiveColumn);

    private void OnActiveCellChanged(object? sender, SheetActiveCellEventArgs e) =>
        Model?.SetSelection(Sheet.Selection, e.Row, e.Column);

    /// <summary>Escape in the find box hands focus back to the sheet.</summary>
    private void OnFindKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
            FocusSheet();
    }

    /// <summary>A dialog closing on the modal layer hands focus back to the sheet.</summary>
    private void OnLayerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ModalLayer.IsDialogOpenProperty && e.NewValue is false)
            FocusSheet();
    }

    #endregion

    /// <summary>
    /// The owner of a cell editor's popover — the choice popover or the lot popover.
    /// </summary>
    private sealed class CellPopoverOwner(BulkEditGridView view, bool isLot) : IPopoverOwner
    {
        public void OnPopoverOpened()
        {
            // Only the choice popover takes focus into its filter on opening. The lot popover
            // keeps the focus the layer gives it.
            if (!isLot) view.FocusChoice();
        }

        public void OnPopoverClosed(bool restoreFocus)
        {
            var model = view.Model;
            if (model is not null)
            {
                // The model is closed here, with no focus restore of its own, because FocusSheet
                // below does that. The view's own focus call then has no competitor.
                if (isLot) model.LotPopover.Cancel();
                else model.ChoicePopover.Close(restoreFocus: false);
            }
            view.FocusSheet();
        }
    }
}
