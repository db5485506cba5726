using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate
{
    /// <summary>The bulk-create sheet: pick families, expand each into its variants, and tick the rows to create
    /// (feature 15). Rows use the sheet's title-column grouping and fold open and closed. Editing is a spreadsheet:
    /// typed text is committed to the model, and cells can be cleared, filled and ticked one, a range or all at once.
    /// The suggestion list under an edited cell takes the arrow keys, Enter and Escape before the grid gets them.
    /// </summary>
    [EditionFeature(Feature.CatalogInterchange)]
    public sealed partial class BulkCreateGridView : UserControl
    {
        /// <summary>
        /// Owner of the choice pop-over on the shared layer; it tells the layer when that list
        /// opens and closes, so focus moves to its filter box or back to the rows.
        /// </summary>
        private readonly CellPopoverOwner choiceOwner;
        /// <summary>
        /// Owner of the suggestion pop-over, kept apart from the choice owner so that hiding one
        /// list on the layer never closes the other.
        /// </summary>
        private readonly SuggestionPopoverOwner suggestionOwner;
        /// <summary>
        /// The model whose events are hooked up, kept so Detach can unhook that same instance even
        /// after DataContext has changed.
        /// </summary>
        private BulkCreateGridViewModel attached;
        private BulkEditChoicePopover choiceSurface;
        private BulkCreateSuggestionPopover suggestionSurface;

        /// <summary>
        /// Chains to the parameterless constructor first, so the generated controls exist before
        /// the model is set as DataContext.
        /// </summary>
        public BulkCreateGridView(BulkCreateGridViewModel viewModel) : this()
        {
            System.ArgumentNullException.ThrowIfNull(viewModel);
            DataContext = viewModel;
        }

        public BulkCreateGridView()
        {
            InitializeComponent();
            choiceOwner = new CellPopoverOwner(this);
            suggestionOwner = new SuggestionPopoverOwner(this);

            Sheet.EditCommitted += OnEditCommitted;
            Sheet.ChoiceRequested += OnChoiceRequested;
            Sheet.CellActionRequested += OnCellAction;
            Sheet.TitleToggleRequested += OnTitleToggle;
            Sheet.TickToggled += OnTickToggled;
            Sheet.ClearRequested += OnClearRequested;
            Sheet.FillRequested += OnFill;
            Sheet.RowTickChanged += OnRowTick;
            Sheet.RowRangeTickChanged += OnRowRangeTick;
            Sheet.AllRowsTickChanged += OnAllRowsTick;
            Sheet.ColumnMoved += OnColumnMoved;
            Sheet.ColumnResized += OnColumnResized;
            Sheet.ColumnAutoFitRequested += OnColumnAutoFit;
            Sheet.SelectionChanged += OnSelectionChanged;
            Sheet.ActiveCellChanged += OnActiveCellChanged;
            Sheet.PropertyChanged += OnSheetPropertyChanged;

            // The suggestion list takes its keys before the sheet does.
            AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
            FindBox.KeyDown += OnFindKeyDown;
            AddHandler(Button.ClickEvent, OnAnyButtonClick, RoutingStrategies.Tunnel);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // The previous model's handlers come off before the new one's go on.
            Detach();
            attached = Model;
            if (attached == null) return;
            attached.CellRequested += OnCellRequested;
            attached.ChoicePopover.Closed += OnChoiceClosed;
            attached.ChoicePopover.MoveRightRequested += OnMoveRight;
            attached.Suggestions.OpenChanged += OnSuggestionsOpenChanged;
            Sheet.FormulaHelp = attached.FormulaHelp;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            PopoverLayer.SchedulePrepare(PrepareSurfaces);
            FocusSheet();
        }

        /// <summary>Focuses the rows, unless the sheet is hidden, disabled or editing a cell.</summary>
        private void FocusRows()
        {
            if (Sheet.IsEffectivelyVisible && Sheet.IsEffectivelyEnabled && !Sheet.IsEditing) Sheet.Focus();
        }

        /// <summary>The model asked for a cell: select it and put the keys on the sheet.</summary>
        private void OnCellRequested(object sender, BulkEditCellRequestedEventArgs e)
        {
            Sheet.SelectCell(e.Row, e.Column);
            Sheet.Focus();
        }

        /// <summary>
        /// Any click returns the keys to the sheet so grid shortcuts keep working, unless the click
        /// landed inside the find box.
        /// </summary>
        private void OnAnyButtonClick(object sender, RoutedEventArgs e)
        {
            // A click inside the find box keeps the keys there; a click anywhere else hands them back to the rows.
            if (e.Source is not Visual visual || !FindBox.IsVisualAncestorOf(visual)) FocusSheet();
        }

        /// <summary>Put the keyboard on the table.</summary>
        public void FocusSheet()
        {
            // Posted at Input priority instead of focusing now, so the click or key still in
            // progress finishes before focus moves; focusing at once could be taken back by that
            // same event.
            Dispatcher.UIThread.Post(FocusRows, DispatcherPriority.Input);
        }

        public BulkCreateGridViewModel Model => DataContext as BulkCreateGridViewModel;

        /// <summary>The bulk sheet inside this pane, so a host can put the keyboard on the table when a dialog
        /// opens.</summary>
        public BrarivanSheet SheetControl => Sheet;

        public void FocusFind()
        {
            FindBox.FocusInput();
        }

        private void Detach()
        {
            // Safe to call twice and with nothing attached; every handler is removed from the
            // model it was added to, so an old model can never reach this view.
            if (attached == null) return;
            attached.CellRequested -= OnCellRequested;
            attached.ChoicePopover.Closed -= OnChoiceClosed;
            attached.ChoicePopover.MoveRightRequested -= OnMoveRight;
            attached.Suggestions.OpenChanged -= OnSuggestionsOpenChanged;
            // Any open suggestion list is closed before the model is dropped, so no list is left
            // showing for a model this view no longer follows.
            attached.CancelSuggestions();
            if (PopoverLayer.For(this) is { } layer) layer.Hide(suggestionOwner, false);
            Sheet.FormulaHelp = null;
            attached = null;
        }

        /// <summary>Prepare the choice and suggestion surfaces ahead of time, while no popover is open.</summary>
        private void PrepareSurfaces()
        {
            // Runs only while no pop-over is open on the layer, because preparing a surface could
            // disturb the list the user has open.
            if (Model is not { } model || PopoverLayer.For(this) is not { OpenSurface: null } layer) return;

            choiceSurface = layer.Surface(() => new BulkEditChoicePopover());
            choiceSurface.DataContext = model.ChoicePopover;
            layer.Prepare(choiceSurface);

            suggestionSurface = layer.Surface(() => new BulkCreateSuggestionPopover());
            suggestionSurface.DataContext = model.Suggestions;
            layer.Prepare(suggestionSurface);
        }

        private void OnMoveRight()
        {
            // The column may be one past the last; this code does no bounds check, so SelectCell
            // receives that value as is.
            Sheet.SelectCell(Sheet.ActiveRow, Sheet.ActiveColumn + 1);
        }
        private void OnColumns(object sender, RoutedEventArgs e) => Model?.ToggleColumnsPanel();
        private void OnChangeSelected(object sender, RoutedEventArgs e) => Model?.OpenChangeSelected();
        private void OnOptions(object sender, RoutedEventArgs e) => Model?.RequestOptions();
        private void OnUndo(object sender, RoutedEventArgs e) => Model?.Undo();
        private void OnRedo(object sender, RoutedEventArgs e) => Model?.Redo();
        private void OnRemoveTicked(object sender, RoutedEventArgs e) => Model?.RemoveTickedRows();

        /// <summary>The near match is the same product.</summary>
        private void OnNearSame(object sender, RoutedEventArgs e)
        {
            Model?.ChooseSameProduct();
            FocusSheet();
        }

        /// <summary>The near match is a different product.</summary>
        private void OnNearDifferent(object sender, RoutedEventArgs e)
        {
            Model?.ChooseDifferentProduct();
            FocusSheet();
        }

        /// <summary>A cell asked for its choice surface. Open the panel for that cell and show it under the cell;
        /// if it cannot be shown, the panel closes.</summary>
        private void OnChoiceRequested(object sender, SheetChoiceRequestedEventArgs e)
        {
            // Open returns false when this cell offers no choices; nothing is shown then, and
            // nothing has to be closed.
            if (Model is not { } model || !model.ChoicePopover.Open(e.Row, e.Column, e.TypedText)) return;
            // The panel is closed when it has no surface, so the model never thinks a list is open
            // that the user cannot see.
            if (!Show(model.ChoicePopover, e.Row, e.Column)) model.ChoicePopover.Close(false);
        }

        private void OnChoiceClosed(bool restoreFocus)
        {
            if (PopoverLayer.For(this) is { } layer) layer.Hide(choiceOwner, restoreFocus);
        }

        /// <summary>Show the choice list on this cell's own surface, anchored to the cell.</summary>
        private bool Show(BulkEditChoiceModel context, int row, int column)
        {
            if (PopoverLayer.For(this) is not { } layer) return false;
            var view = layer.Surface(() => new BulkEditChoicePopover());
            choiceSurface = view;
            view.DataContext = context;

            // CellAnchor is an empty border on a canvas laid over the sheet. It is moved onto the
            // cell and laid out at once, so the layer places the pop-over by the new bounds and
            // not the old ones.
            var bounds = Sheet.CellBounds(row, column);
            Canvas.SetLeft(CellAnchor, bounds.X);
            Canvas.SetTop(CellAnchor, bounds.Y);
            CellAnchor.Width = bounds.Width;
            CellAnchor.Height = bounds.Height;
            CellAnchor.UpdateLayout();

            // At least 300 wide, so a narrow cell still gets a readable list; a 120-wide cell
            // gives 300, a 400-wide cell gives 400.
            view.Width = Math.Max(300, bounds.Width);
            return layer.Show(choiceOwner, CellAnchor, view, PopoverAlignment.Start, true, false, false);
        }

        /// <summary>Put the keys on the filter box of the open choice list.</summary>
        private void FocusChoice()
        {
            choiceSurface?.FocusFilter();
        }

        /// <summary>When the sheet leaves edit mode, the suggestion list goes too.</summary>
        private void OnSheetPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only the change from editing to not editing closes the suggestions; starting an edit
            // leaves them alone.
            if (e.Property == BrarivanSheet.IsEditingProperty && e.NewValue is bool editing && !editing)
                Model?.CancelSuggestions();
        }

        /// <summary>Arrow keys, tunnelled down before the sheet sees them. While suggestions are open they are a tiny
        /// picker: up and down through them, Enter chooses the highlighted one, Escape dismisses them. Enter is claimed
        /// only when there is a highlighted suggestion to act on.</summary>
        private void OnKeyDownTunnel(object sender, KeyEventArgs e)
        {
            // Any modifier lets the key pass through, so Shift+Down and similar keys still extend
            // the selection in the sheet.
            if (Model is not { SuggestionsOpen: true } model || !Sheet.IsEditing || e.KeyModifiers != KeyModifiers.None) return;
            var list = model.Suggestions;
            switch (e.Key)
            {
                case Key.Down:
                    // Handled only when Move reports a change, so the key is left for the sheet
                    // when the list can move no further in that direction.
                    e.Handled = list.Move(1);
                    break;
                case Key.Up:
                    e.Handled = list.Move(-1);
                    break;
                case Key.Enter:
                    // With nothing highlighted, Enter goes on to the sheet and commits the cell as
                    // typed.
                    if (!list.HasHighlight) break;
                    AcceptSuggestion(list.Highlighted);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Escape closes only the list and is marked handled, so the first Escape
                    // leaves the cell edit open; a second Escape reaches the sheet.
                    list.Dismiss();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>Accept a suggestion, ending the sheet's edit of the cell.</summary>
        private void AcceptSuggestion(int index)
        {
            // The sheet's CancelEdit is passed in so the model can end the edit after writing the
            // chosen value; a normal commit would overwrite that value with the typed text.
            Model?.AcceptSuggestion(index, Sheet.CancelEdit);
        }

        /// <summary>Show the suggestions on this cell's surface, anchored under the cell, or hide them when the model
        /// closes them.</summary>
        private void OnSuggestionsOpenChanged(object sender, EventArgs e)
        {
            if (Model is not { } model) return;
            if (model.Suggestions.IsOpen)
            {
                // A list that cannot be shown is dismissed, so its open state stays true to what
                // the user sees.
                if (!ShowSuggestions(model.Suggestions)) model.Suggestions.Dismiss();
            }
            else if (PopoverLayer.For(this) is { } layer)
            {
                layer.Hide(suggestionOwner, false);
            }
        }

        /// <summary>Show the list beneath its row, at least as wide as the cell. Returns false when the pop-over will
        /// not open, so a list with no surface behind it closes itself instead of floating blank.</summary>
        private bool ShowSuggestions(BulkCreateSuggestionModel list)
        {
            if (PopoverLayer.For(this) is not { } layer) return false;
            var view = layer.Surface(() => new BulkCreateSuggestionPopover());
            suggestionSurface = view;
            view.DataContext = list;
            view.Chosen = AcceptSuggestion;

            // Column -1 asks for the bounds of the whole row, so the list is anchored under the
            // row and does not move with the column.
            var bounds = Sheet.CellBounds(list.Row, -1);
            Canvas.SetLeft(CellAnchor, bounds.X);
            Canvas.SetTop(CellAnchor, bounds.Y);
            CellAnchor.Width = bounds.Width;
            CellAnchor.Height = bounds.Height;
            CellAnchor.UpdateLayout();

            // At least 320 wide, so a 200-wide row area still shows a 320-wide list.
            view.Width = Math.Max(320, bounds.Width);
            return layer.Show(suggestionOwner, CellAnchor, view, PopoverAlignment.Start, true, false, true);
        }

        private void OnEditCommitted(object sender, SheetEditCommittedEventArgs e)
        {
            // Cells left untouched are not committed, so merely entering and leaving a cell adds
            // no undo step.
            if (!e.Untouched) Model?.CommitText(e.Row, e.Column, e.Text, e.Range);
        }

        private void OnCellAction(object sender, SheetCellActionEventArgs e) => Model?.RequestOptions(e.Row);
        private void OnTitleToggle(object sender, SheetTitleToggleEventArgs e) => Model?.ToggleFold(e.Row);
        private void OnTickToggled(object sender, SheetTickToggledEventArgs e) => Model?.ToggleTick(e.Row, e.Column);
        private void OnClearRequested(object sender, SheetClearRequestedEventArgs e) => Model?.Clear(e.Range);
        private void OnFill(object sender, SheetFillEventArgs e) => Model?.Fill(e.Source, e.Target);
        private void OnRowTick(object sender, SheetRowTickEventArgs e) => Model?.SetRowTicked(e.Row, e.Ticked);

        private void OnRowRangeTick(object sender, SheetRowRangeTickEventArgs e) =>
            Model?.SetRowsTicked(e.FirstRow, e.LastRow, e.Ticked);

        private void OnAllRowsTick(object sender, SheetAllRowsTickEventArgs e)
        {
            if (Model is { } model) model.AllRowsTicked = e.Ticked;
        }

        private void OnColumnMoved(object sender, SheetColumnMovedEventArgs e) => Model?.MoveColumn(e.From, e.To);
        private void OnColumnResized(object sender, SheetColumnResizedEventArgs e) => Model?.SetColumnWidth(e.Column, e.Width);
        private void OnColumnAutoFit(object sender, SheetColumnAutoFitEventArgs e) => Model?.FitColumn(e.Column);

        private void OnSelectionChanged(object sender, SheetSelectionEventArgs e) =>
            Model?.SetSelection(e.Range, Sheet.ActiveRow, Sheet.ActiveColumn);

        private void OnActiveCellChanged(object sender, SheetActiveCellEventArgs e) =>
            Model?.SetSelection(Sheet.Selection, e.Row, e.Column);

        /// <summary>Escape in the find box hands the keys back to the rows.</summary>
        private void OnFindKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None) FocusSheet();
        }

        private sealed class SuggestionPopoverOwner : IPopoverOwner
        {
            private BulkCreateGridView view;

            public SuggestionPopoverOwner(BulkCreateGridView view)
            {
                this.view = view;
            }

            public void OnPopoverOpened()
            {
            }

            public void OnPopoverClosed(bool restoreFocus)
            {
                // Closing from the layer side, by an outside click or because another surface
                // opened, must also clear the model's open state, or the arrow keys would still be
                // taken.
                view.Model?.Suggestions.Dismiss();
            }
        }

        private sealed class CellPopoverOwner : IPopoverOwner
        {
            private BulkCreateGridView view;

            public CellPopoverOwner(BulkCreateGridView view)
            {
                this.view = view;
            }

            public void OnPopoverOpened()
            {
                view.FocusChoice();
            }

            public void OnPopoverClosed(bool restoreFocus)
            {
                // Close(false) asks for no focus return, because focus is put back on the rows on
                // the next line.
                view.Model?.ChoicePopover.Close(false);
                view.FocusSheet();
            }
        }
    }
}
