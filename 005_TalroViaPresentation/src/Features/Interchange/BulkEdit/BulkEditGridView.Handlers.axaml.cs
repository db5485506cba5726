/*
 * Connects the sheet control to the Bulk Edit view model and keeps the keyboard on the sheet.
 * Sheet events are forwarded to the view model, which is reached through `DataContext`. Changing
 * `DataContext` detaches the previous view model's event handlers and attaches the new one's. Two
 * popovers, choice and lot, are shown through the shared `PopoverLayer`: `Show` moves `CellAnchor`
 * over the target cell and places the popover against it. Each popover has its own
 * `CellPopoverOwner`, which gets open and close callbacks from the layer and passes them back to
 * the view model and to sheet focus.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>The Bulk Edit grid view over the loaded rows.</summary>
[EditionFeature(Feature.Import)]
public sealed partial class BulkEditGridView : UserControl
{
    /// <summary>
    /// Chains to the parameterless constructor so the components and sheet handlers exist first.
    /// Setting `DataContext` afterwards runs `OnDataContextChanged`, which attaches to the view
    /// model.
    /// </summary>
    public BulkEditGridView(BulkEditGridViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    public BulkEditGridView()
    {
        InitializeComponent();
        // The layer tells the two popovers apart by owner reference. The flag only decides focus
        // handling and which popover model is reset on close.
        choiceOwner = new CellPopoverOwner(this, false);
        lotOwner = new CellPopoverOwner(this, true);

        Sheet.EditCommitted += (_, e) =>
        {
            // Edits the sheet marks as untouched are dropped, so entering and leaving a cell
            // without typing commits nothing.
            if (!e.Untouched) Model?.CommitText(e.Row, e.Column, e.Text, e.Range);
        };
        Sheet.ChoiceRequested += OnChoiceRequested;
        // Each forwarder uses `Model?.`, so sheet events are ignored while there is no Bulk Edit
        // view model.
        Sheet.TickToggled += (_, e) => Model?.ToggleTick(e.Row, e.Column);
        Sheet.ClearRequested += (_, e) => Model?.Clear(e.Range);
        Sheet.FillRequested += (_, e) => Model?.Fill(e.Source, e.Target);
        Sheet.TitleToggleRequested += (_, e) => Model?.ToggleFold(e.Row);
        Sheet.RowTickChanged += (_, e) => Model?.SetRowTicked(e.Row, e.Ticked);
        Sheet.RowRangeTickChanged += (_, e) => Model?.SetRowsTicked(e.FirstRow, e.LastRow, e.Ticked);
        Sheet.AllRowsTickChanged += (_, e) => { if (Model is not null) Model.AllRowsTicked = e.Ticked; };
        Sheet.ColumnMoved += (_, e) => Model?.MoveColumn(e.From, e.To);
        Sheet.ColumnResized += (_, e) => Model?.SetColumnWidth(e.Column, e.Width);
        Sheet.ColumnAutoFitRequested += (_, e) => Model?.FitColumn(e.Column);
        // A selection change carries only the range, so the active cell is read from the sheet. An
        // active-cell change does the reverse, so the model always gets the full pair.
        Sheet.SelectionChanged += (_, e) => Model?.SetSelection(e.Range, Sheet.ActiveRow, Sheet.ActiveColumn);
        Sheet.ActiveCellChanged += (_, e) => Model?.SetSelection(Sheet.Selection, e.Row, e.Column);
        Sheet.EditStarting += OnEditStarting;

        // Enter in the find box, handled or not, hands the keyboard back to the sheet.
        FindBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only a plain Enter counts. The tunnel route with handled events included lets this
            // run even when the find box consumes the key.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                FocusSheet();
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Any button press elsewhere in this surface hands the keyboard back to the sheet, so
        // typing keeps flowing into cells right after the owner clicked Columns or Filters. The
        // find box keeps the keyboard. Handled presses are skipped.
        AddHandler(Button.ClickEvent, OnAnyButtonClick, RoutingStrategies.Tunnel);

        // When the modal dialog closes, the keyboard goes back to the sheet.
        Layer.PropertyChanged += (_, e) =>
        {
            if (e.Property == ModalLayer.IsDialogOpenProperty && e.NewValue is false)
            {
                FocusSheet();
            }
        };
    }

    private void OnAnyButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clicks from buttons inside the find box leave focus where it is.
        if (e.Source is Visual source && FindBox.IsVisualAncestorOf(source)) return;
        FocusSheet();
    }

    /// <summary>Moves the keyboard to the sheet unless the sheet is hidden, disabled, editing,
    /// covered by a dialog, or already holds the focus.</summary>
    public bool TakeTab()
    {
        // Returns false without moving focus, so the caller can treat the Tab as not consumed.
        if (!Sheet.IsEffectivelyVisible || !Sheet.IsEffectivelyEnabled || Sheet.IsEditing || Layer.IsDialogOpen)
        {
            return false;
        }

        // If focus is already on the sheet or inside it, nothing moves and the result is false.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        if (focused is not null && (ReferenceEquals(focused, Sheet) || Sheet.IsVisualAncestorOf(focused)))
        {
            return false;
        }

        // The result is whatever `Focus` reports.
        return Sheet.Focus();
    }

    /// <summary>Returns the keyboard to the sheet on the next UI tick.</summary>
    public void FocusSheet() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                // The checks run again when the posted action executes, because the sheet may have
                // been hidden or started editing since the post. Input priority runs it after
                // pending layout-level work.
                if (Sheet.IsEffectivelyVisible && Sheet.IsEffectivelyEnabled && !Sheet.IsEditing)
                {
                    Sheet.Focus();
                }
            },
            Avalonia.Threading.DispatcherPriority.Input);

    /// <summary>
    /// Null when `DataContext` is null or of another type, which turns every handler into a no-op.
    /// </summary>
    public BulkEditGridViewModel? Model => DataContext as BulkEditGridViewModel;

    /// <summary>The embedded sheet control.</summary>
    public BrarivanSheet SheetControl => Sheet;

    public void FocusFind() => FindBox.FocusInput();

    private readonly CellPopoverOwner choiceOwner;
    private readonly CellPopoverOwner lotOwner;
    private BulkEditGridViewModel? attached;
    private BulkEditChoicePopover? choiceSurface;
    private BulkEditLotPopover? lotSurface;

    /// <summary>
    /// Detach runs first so a replaced view model no longer raises into this view. `attached`
    /// remembers the instance so later unsubscription targets that same object.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Detach();
        attached = Model;
        if (attached is null)
        {
            return;
        }

        attached.CellRequested += OnCellRequested;
        attached.ChoicePopover.Closed += OnChoiceClosed;
        attached.ChoicePopover.MoveRightRequested += OnMoveRight;
        attached.LotPopover.PropertyChanged += OnLotPropertyChanged;
        Sheet.FormulaHelp = attached.FormulaHelp;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Surfaces are prepared on the layer's schedule, not immediately. Focus is posted for the
        // next input tick.
        PopoverLayer.SchedulePrepare(PrepareSurfaces);
        FocusSheet();
    }

    /// <summary>Prepares both popover surfaces ahead of their first use. Skipped while a
    /// surface is open.</summary>
    private void PrepareSurfaces()
    {
        if (Model is not { } model)
        {
            return;
        }

        // Preparation is skipped when there is no layer or while any surface is open, so a visible
        // popover is never disturbed.
        var layer = PopoverLayer.For(this);
        if (layer is null || layer.OpenSurface is not null)
        {
            return;
        }

        // The instances are kept so `FocusChoice` can reach the choice surface.
        choiceSurface = layer.Surface(() => new BulkEditChoicePopover());
        choiceSurface.DataContext = model.ChoicePopover;
        layer.Prepare(choiceSurface);

        lotSurface = layer.Surface(() => new BulkEditLotPopover());
        lotSurface.DataContext = model.LotPopover;
        layer.Prepare(lotSurface);
    }

    private void Detach()
    {
        if (attached is null)
        {
            return;
        }

        attached.CellRequested -= OnCellRequested;
        attached.ChoicePopover.Closed -= OnChoiceClosed;
        attached.ChoicePopover.MoveRightRequested -= OnMoveRight;
        attached.LotPopover.PropertyChanged -= OnLotPropertyChanged;
        // Clears the formula help taken from the old view model, so the sheet holds no reference
        // to it.
        Sheet.FormulaHelp = null;
        attached = null;
    }

    private void OnCellRequested(object? sender, BulkEditCellRequestedEventArgs e)
    {
        // The view model asks to jump to a cell; the sheet selects it and takes the keyboard at
        // once.
        Sheet.SelectCell(e.Row, e.Column);
        Sheet.Focus();
    }

    /// <summary>Moves the selection one cell to the right.</summary>
    private void OnMoveRight() => Sheet.SelectCell(Sheet.ActiveRow, Sheet.ActiveColumn + 1);

    // ----- commands above the grid ----------------------------------------

    private void OnFilters(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Model?.RequestFilters();

    private void OnColumns(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Model?.ToggleColumnsPanel();

    private void OnChangeSelected(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Model?.OpenChangeSelected();

    private void OnArchiveSelected(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Model?.ArchiveSelected();

    /// <summary>
    /// Undo and redo are forwarded as-is and do nothing without a view model.
    /// </summary>
    private void OnUndo(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model?.Undo();

    private void OnRedo(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model?.Redo();

    /// <summary>Backdrop click: closes the open dialog.</summary>
    private void OnDismissDialog(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Model?.DismissDialog();

    /// <summary>
    /// The model decides first, given the row, column and typed text; if it refuses, nothing is
    /// shown.
    /// </summary>
    private void OnChoiceRequested(object? sender, SheetChoiceRequestedEventArgs e)
    {
        if (Model is not { } viewModel || !viewModel.ChoicePopover.Open(e.Row, e.Column, e.TypedText))
        {
            return;
        }

        if (Show(
                choiceOwner,
                () => new BulkEditChoicePopover(),
                viewModel.ChoicePopover,
                e.Row,
                e.Column,
                300))
        {
            return;
        }

        // The layer could not show the surface, so the model is closed again and does not stay
        // open with nothing visible.
        viewModel.ChoicePopover.Close(false);
    }

    private void OnChoiceClosed(bool restoreFocus)
    {
        // The model closed its popover, so the layer hides it and restores focus as the model
        // asked.
        PopoverLayer.For(this)?.Hide(choiceOwner, restoreFocus);
    }

    private void OnEditStarting(object? sender, SheetEditStartingEventArgs e)
    {
        if (Model is not { } viewModel || !viewModel.IsLotCell(e.Row, e.Column))
        {
            return;
        }

        // Cancelling stops inline editing of lot cells; the lot popover opens instead. Its task is
        // discarded, not awaited.
        e.Cancel = true;
        _ = viewModel.LotPopover.OpenAsync(e.Row);
    }

    private void OnLotPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only `IsOpen` changes matter. A null or empty name means every property changed, so it
        // is handled too.
        if (Model is not { } viewModel
            || (e.PropertyName != nameof(BulkEditLotModel.IsOpen)
                && !string.IsNullOrEmpty(e.PropertyName)))
        {
            return;
        }

        if (!viewModel.LotPopover.IsOpen)
        {
            // A closed lot model hides the surface and restores focus.
            PopoverLayer.For(this)?.Hide(lotOwner, true);
            return;
        }

        // Without an On hand column (where lots are counted) there is no cell to anchor to, and nothing is shown.
        if (viewModel.TryGetColumn(BulkEditColumn.OnHand, out var column))
        {
            // The popover anchors to the On hand cell in the model's visible row, at least 560
            // wide. If it cannot be shown, the model is cancelled to match.
            if (!Show(lotOwner, () => new BulkEditLotPopover(), viewModel.LotPopover, viewModel.LotPopover.VisibleRow, column, 560))
            {
                viewModel.LotPopover.Cancel();
            }
        }
    }

    private bool Show<T>(CellPopoverOwner owner, Func<T> create, object context, int row, int column, double minimumWidth)
        where T : Control
    {
        // Without a layer nothing can be shown, and callers then roll back their model state.
        var layer = PopoverLayer.For(this);
        if (layer is null)
        {
            return false;
        }

        var surface = layer.Surface(create);
        // The instance returned by the layer is recorded, so later calls reach the surface
        // actually in use.
        if (surface is BulkEditChoicePopover choice)
        {
            choiceSurface = choice;
        }
        else if (surface is BulkEditLotPopover lot)
        {
            lotSurface = lot;
        }

        surface.DataContext = context;
        // `CellAnchor` is sized and placed over the cell. `UpdateLayout` settles its bounds before
        // the layer measures against it.
        var bounds = Sheet.CellBounds(row, column);
        Canvas.SetLeft(CellAnchor, bounds.X);
        Canvas.SetTop(CellAnchor, bounds.Y);
        CellAnchor.Width = bounds.Width;
        CellAnchor.Height = bounds.Height;
        CellAnchor.UpdateLayout();
        surface.Width = Math.Max(minimumWidth, bounds.Width);
        // Only the choice popover takes the keyboard; neither blocks presses outside it.
        return layer.Show(owner, CellAnchor, surface, PopoverAlignment.Start,
            takesFocus: ReferenceEquals(owner, choiceOwner), modal: false, interactive: false);
    }

    /// <summary>
    /// Does nothing until a choice surface has been created.
    /// </summary>
    private void FocusChoice() => choiceSurface?.FocusFilter();

    /// <summary>
    /// Receives the layer's open and close callbacks for one of the two cell popovers.
    /// </summary>
    private sealed class CellPopoverOwner : IPopoverOwner
    {
        private BulkEditGridView view;
        private bool isLot;

        public CellPopoverOwner(BulkEditGridView view, bool isLot)
        {
            this.view = view;
            this.isLot = isLot;
        }

        public void OnPopoverOpened()
        {
            // Only the choice popover moves the keyboard into its filter; the lot popover leaves
            // focus alone.
            if (!isLot)
            {
                view.FocusChoice();
            }
        }

        public void OnPopoverClosed(bool restoreFocus)
        {
            // Closing from the layer side syncs the model: lot is cancelled, and choice is closed
            // without restoring focus.
            if (view.Model is { } model)
            {
                if (isLot)
                {
                    model.LotPopover.Cancel();
                }
                else
                {
                    model.ChoicePopover.Close(restoreFocus: false);
                }
            }

            // The sheet is refocused whatever `restoreFocus` says, via the posted `FocusSheet`.
            view.FocusSheet();
        }
    }
}
