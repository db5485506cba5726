using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// The receive-goods page. It moves between its shapes without leaving the
/// window: the list of receipts, the editor for a new delivery, and the view
/// of a receipt that has been filed.
///
/// In the editor a product is scanned or picked, a quantity and a cost are
/// typed, and a Return adds the line.
/// </summary>
public sealed partial class GoodsReceivedPageView : UserControl
{
	private readonly List<(int Position, BrarivanTableColumn Column)> listCost = [];
	private readonly List<(int Position, BrarivanTableColumn Column)> listBill = [];
	private readonly List<(int Position, BrarivanTableColumn Column)> documentCost = [];
	private readonly List<(int Position, BrarivanTableColumn Column)> documentExpiry = [];

	public GoodsReceivedPageView()
	{
		InitializeComponent();
		// This must run right after the columns are built and before any sync removes one.
		// Positions are taken from the full column set.
		Remember(ListTable, "cost", listCost);
		Remember(ListTable, "bill", listBill);
		Remember(DocumentTable, "cost", documentCost);
		Remember(DocumentTable, "expiry", documentExpiry);
		// The page shortcuts are caught on the way down, before the grid that holds the lines can
		// act on the same keys.
		AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
		// Escape is handled on the way back up, and a handler added this way is skipped once a
		// child has marked the key handled. So an open dropdown or box can use Escape first, and
		// only an unused Escape reaches the model.
		AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
	}

	public GoodsReceivedPageView(GoodsReceivedPageViewModel model) : this() => DataContext = model;

	/// <summary>
	/// This is null when the DataContext is missing or of another type, so every handler checks it
	/// before acting.
	/// </summary>
	private GoodsReceivedPageViewModel? Model => DataContext as GoodsReceivedPageViewModel;

	private GoodsReceivedPageViewModel? watched;
	private ReceiveGoodsEditorViewModel? watchedEditor;
	private bool costWasOpen;
	private bool supplierWasOpen;

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		// The handler is taken off the old model before the new one is watched. Otherwise the old
		// model would keep calling into this view.
		if (watched is not null) watched.PropertyChanged -= OnModelChanged;
		watched = Model;
		if (watched is not null) watched.PropertyChanged += OnModelChanged;
		SyncColumns();
		WatchEditor();
	}

	/// <summary>
	/// Note the columns that carry a marker class and where they stood, so they
	/// can be taken out of the table and put back in their place.
	/// </summary>
	private static void Remember(BrarivanTable table, string marker, List<(int Position, BrarivanTableColumn Column)> into)
	{
		for (var i = 0; i < table.Columns.Count; i++)
			if (table.Columns[i].Classes.Contains(marker)) into.Add((i, table.Columns[i]));
	}

	private static void Show(BrarivanTable table, List<(int Position, BrarivanTableColumn Column)> columns, bool shown)
	{
		foreach (var (position, column) in columns)
		{
			var isShown = table.Columns.Contains(column);
			// Positions are counted in the full table, so the table can be shorter when another
			// marked column is still hidden. Example: with six columns, bill at 5 and cost at 4,
			// showing bill while cost is hidden leaves four columns, so bill goes in at 4, the
			// end.
			if (shown && !isShown) table.Columns.Insert(Math.Min(position, table.Columns.Count), column);
			else if (!shown && isShown) table.Columns.Remove(column);
		}
	}

	private static void Observe(Task running) => ViewTasks.Observe(running);

	private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
	{
		SyncColumns();
		WatchEditor();

		// The box is disabled while the dialog is up, and a disabled control
		// cannot take focus, so the pick has to come after it has enabled again.
		var model = Model;
		// PropertyChanged fires for every property, so the open state is compared with the last
		// one seen. Focus is moved only when the dialog goes from closed to open.
		if (model is not null && model.IsCostOpen != costWasOpen)
		{
			costWasOpen = model.IsCostOpen;
			if (costWasOpen)
				Dispatcher.UIThread.Post(() => CostChoices.Focus(), DispatcherPriority.Loaded);
		}

		if (model is not null && model.IsSupplierOpen != supplierWasOpen)
		{
			supplierWasOpen = model.IsSupplierOpen;

			// When the supplier panel closes over the editor, focus goes back to
			// the picker while no supplier is chosen, and to the scan box once one is.
			if (!supplierWasOpen && model.IsEditor)
				Dispatcher.UIThread.Post(() =>
				{
					if (model.Editor?.SelectedSupplier is null) SupplierPicker.Focus();
					else LineGrid.FocusScan();
				}, DispatcherPriority.Loaded);
		}
	}

	private void WatchEditor()
	{
		var editor = Model?.Editor;
		// Returns when the editor has not changed, so the handlers are not attached a second time
		// on every property change.
		if (ReferenceEquals(editor, watchedEditor)) return;
		if (watchedEditor is not null)
		{
			watchedEditor.ScanFocusRequested -= OnScanFocusRequested;
			watchedEditor.LineFocusRequested -= OnLineFocusRequested;
			watchedEditor.LineBoxFocusRequested -= OnLineBoxFocusRequested;
		}
		watchedEditor = editor;
		if (watchedEditor is not null)
		{
			watchedEditor.ScanFocusRequested += OnScanFocusRequested;
			watchedEditor.LineFocusRequested += OnLineFocusRequested;
			watchedEditor.LineBoxFocusRequested += OnLineBoxFocusRequested;
		}
	}

	private void OnScanFocusRequested(object? sender, EventArgs e) =>
		Dispatcher.UIThread.Post(() => LineGrid.FocusScan(), DispatcherPriority.Loaded);

	/// <summary>
	/// The first line the editor asked to focus while an entry was being added.
	/// When none was asked for, the product box takes the focus back.
	/// </summary>
	private ReceiptLineViewModel? firstOfRun;

	private void OnLineFocusRequested(object? sender, ReceiptLineViewModel line)
	{
		// Only the first request of a run is kept. AddEntryAsync clears this before the add and
		// reads it afterwards to decide where the focus goes.
		firstOfRun ??= line;
		// One try plus up to four retries, each posted at Loaded priority, give a new row time to
		// be realized. After the last miss the request is dropped without notice.
		FocusQuantitySoon(line, attemptsLeft: 4);
	}

	/// <summary>
	/// A particular box on a line, asked for by the editor.
	/// </summary>
	private void OnLineBoxFocusRequested(object? sender, LineBoxFocusEventArgs e) =>
		FocusBoxSoon(e.Line, e.Box, attemptsLeft: 4);

	private void FocusBoxSoon(ReceiptLineViewModel line, LineBox box, int attemptsLeft) =>
		Dispatcher.UIThread.Post(() =>
		{
			if (LineGrid.FocusBox(line, box)) return;
			if (attemptsLeft > 0) FocusBoxSoon(line, box, attemptsLeft - 1);
		}, DispatcherPriority.Loaded);

	private void FocusQuantitySoon(ReceiptLineViewModel line, int attemptsLeft) =>
		Dispatcher.UIThread.Post(() =>
		{
			if (LineGrid.FocusQuantity(line)) return;
			if (attemptsLeft > 0) FocusQuantitySoon(line, attemptsLeft - 1);
		}, DispatcherPriority.Loaded);

	private void OnRemoveEmptyLines(object? sender, RoutedEventArgs e)
	{
		Model?.Editor?.RemoveEmptyLines();

		// The button goes away with the empty lines, so the focus goes back to
		// the product box.
		Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
	}

	private void SyncColumns()
	{
		var model = Model;
		if (model is null) return;
		Show(ListTable, listCost, model.ShowsCost);
		Show(ListTable, listBill, model.BillsExist);
		Show(DocumentTable, documentCost, model.ShowsCost);
		Show(DocumentTable, documentExpiry, model.DocumentHasExpiry);
	}

	/// <summary>
	/// The page's shortcuts are caught on the way down, before the grid that
	/// holds the lines sees the keys.
	/// </summary>
	private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
	{
		var model = Model;
		if (model is null) return;

		if (model.IsCostOpen)
		{
			// The option boxes take focus while the dialog is up, so without this
			// the same key would be dumped into a line behind the panel.
			if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
			{
				e.Handled = true;
				Observe(model.Editor!.AnswerCostAsync());
			}
			// Every other key is dropped here too, so no page shortcut runs while the cost
			// question is up.
			return;
		}

		// Nothing below means anything behind an open panel.
		if (model.IsAnyDialogOpen) return;

		// The checks run in turn, and the first one that matches handles the key and stops.
		if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.IsEditor && model.Editor is { } saving)
		{
			e.Handled = true;
			Observe(saving.SaveAsync(thenEnterBill: false));
			return;
		}

		if (model.PageKeys.Matches(SalesCommand.ReceiveScan, e) && model.IsEditor)
		{
			e.Handled = true;
			LineGrid.FocusScan();
			return;
		}

		if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model is { IsList: true, CanReceive: true })
		{
			e.Handled = true;
			BeginNew(model);
			return;
		}

		if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.IsList)
		{
			e.Handled = true;
			ListBar.FocusSearch();
		}
	}

	/// <summary>
	/// The key is marked handled only when the model used the Escape. Otherwise it goes on bubbling
	/// to the window.
	/// </summary>
	private void OnKeyDownBubbled(object? sender, KeyEventArgs e) =>
		e.Handled = e is { Key: Key.Escape, KeyModifiers: KeyModifiers.None }
		            && Model is { } model
		            && model.Escape();

	private void BeginNew(GoodsReceivedPageViewModel model) => Observe(BeginNewAsync(model));

	private async Task BeginNewAsync(GoodsReceivedPageViewModel model)
	{
		var editor = await model.BeginNewAsync();
		// Posted at Loaded priority so the editor's controls are laid out before one of them is
		// given focus.
		Dispatcher.UIThread.Post(() =>
		{
			if (editor.SelectedSupplier is null) SupplierPicker.Focus();
			else LineGrid.FocusScan();
		}, DispatcherPriority.Loaded);
	}

	private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

	/// <summary>
	/// Add a supplier from the dropdown's own read-out, and carry the name across to
	/// the editor that is behind it.
	/// </summary>
	private void OnNewSupplier(object? sender, EventArgs e) =>
		Model?.Editor?.RequestAddSupplier((sender as PickerBox)?.ActionQuery);

	private void OnSearchCommitted(object? sender, RoutedEventArgs e)
	{
		if (Model is { } model) Observe(model.CommitSearchAsync());
	}

	private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();

	private void OnClearFilters(object? sender, RoutedEventArgs e)
	{
		if (Model is { } model) Observe(model.ClearFiltersAsync());
	}

	private void OnReceive(object? sender, RoutedEventArgs e)
	{
		if (Model is { CanReceive: true } model) BeginNew(model);
	}

	private void OnReceiveFromOrder(object? sender, RoutedEventArgs e) => Model?.ReceiveFromOrder();

	private void OnTileInvoked(object? sender, SummaryTileInvokedEventArgs e)
	{
		if (Model is { } model) Observe(model.InvokeTileAsync(e.Key));
	}

	private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
	{
		if (Model is { } model && e.Item is GoodsReceivedRowViewModel row)
			Observe(model.OpenDocumentAsync(row.Uid));
	}

	private void OnLeaveEditor(object? sender, RoutedEventArgs e)
	{
		if (Model is { } model) Observe(model.LeaveEditorAsync());
	}

	private void OnFillOrder(object? sender, RoutedEventArgs e)
	{
		if (Model?.Editor is { } editor) Observe(editor.FillFromOrderAsync());
	}

	private void OnProductPicked(object? sender, ProductPickedEventArgs e)
	{
		if (Model?.Editor is not { } editor) return;

		editor.ChooseEntry(e.Pick, e.Text);

		// Where the line takes its own quantity and cost, the cursor goes on to
		// the quantity; otherwise the pick is added as it stands.
		if (editor.StepsThroughLine)
			Dispatcher.UIThread.Post(() => FocusEntryBox(EntryQuantity), DispatcherPriority.Loaded);
		else
			Observe(AddEntryAsync(editor));
	}

	private void OnProductNotFound(object? sender, ProductNotFoundEventArgs e)
	{
		// The picker is emptied before the editor is told what was not found.
		EntryProduct.ClearSelection();
		Model?.Editor?.EntryNotFound(e.Text);
	}

	private static void FocusEntryBox(Control? affixBox)
	{
		// The affix box wraps a TextBox, and the first one in its visual tree is the one used.
		// Nothing happens if none has been built yet.
		var box = affixBox?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
		if (box is null) return;
		// Tab as the navigation method makes the box behave as if reached from the keyboard.
		// Selecting all lets typing replace the old value.
		box.Focus(NavigationMethod.Tab);
		box.SelectAll();
	}

	private void OnEntryKey(object? sender, KeyEventArgs e)
	{
		// Only a plain Return is acted on. A Return with a modifier passes on to the box.
		if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || Model?.Editor is not { } editor) return;
		e.Handled = true;

		// A Return from quantity goes on to the cost when a cost is still to be
		// typed, rather than adding the line half done.
		if (sender == EntryQuantity && editor.EntryShowsCost)
		{
			FocusEntryBox(EntryCost);
			return;
		}

		Observe(AddEntryAsync(editor));
	}

	/// <summary>
	/// The button stays in the tab order behind the keyboard flow, so it answers
	/// for itself rather than relying on everyone coming in through Return.
	/// </summary>
	private void OnAddEntry(object? sender, RoutedEventArgs e)
	{
		if (Model?.Editor is { } editor) Observe(AddEntryAsync(editor));
	}

	private async Task AddEntryAsync(ReceiveGoodsEditorViewModel editor)
	{
		// This has to be cleared before the await, so that focus requests raised during the add
		// are the only ones counted.
		firstOfRun = null;
		if (await editor.AddEntryAsync())
		{
			EntryProduct.ClearSelection();
			// If the editor asked for a line during the add, that line's quantity keeps the focus.
			// Only when nothing was asked for does the product box take it back.
			if (firstOfRun is null) Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
		}
	}

	private void OnGridScanFocusRequested(object? sender, RoutedEventArgs e)
	{
		// The event is handled here so it does not travel further up.
		e.Handled = true;
		Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
	}

	private void OnDevicesRequested(object? sender, ProductLineEventArgs e)
	{
		if (Model?.Editor is not { } editor || e.Row is not ReceiptLineViewModel line) return;

		editor.BeginDevices(line, null);
	}

	private void OnLineRemoved(object? sender, ProductLineEventArgs e)
	{
		if (Model?.Editor is { } editor && e.Row is ReceiptLineViewModel line) editor.RemoveLine(line);
	}

	private void OnScanChoice(object? sender, RoutedEventArgs e)
	{
		if (Model?.Editor is not { } editor) return;
		if ((sender as Control)?.DataContext is not PickerOption option) return;
		// Only options whose key is a Guid lead to a choice. Any other option is ignored.
		if (option.Key is not Guid id) return;
		Observe(editor.ChooseScanAsync(id));
	}

	private void OnAddSerials(object? sender, RoutedEventArgs e) => Model?.Editor?.OpenSerials();

	private void OnSave(object? sender, RoutedEventArgs e)
	{
		if (Model?.Editor is { } editor) Observe(editor.SaveAsync(thenEnterBill: false));
	}

	private void OnSaveBill(object? sender, RoutedEventArgs e)
	{
		if (Model?.Editor is { } editor) Observe(editor.SaveAsync(thenEnterBill: true));
	}

	/// <summary>Back out of the question, so nothing has been filed yet.</summary>
	private void OnCostBack(object? sender, RoutedEventArgs e) => Model?.Escape();

	/// <summary>Answer the cost question with the chosen option.</summary>
	private void OnCostKeep(object? sender, RoutedEventArgs e)
	{
		if (Model?.Editor is { } editor) Observe(editor.AnswerCostAsync());
	}

	private void OnBackToList(object? sender, RoutedEventArgs e)
	{
		if (Model is { } model) Observe(model.BackToListAsync());
	}

	private void OnEnterBill(object? sender, RoutedEventArgs e) => Model?.EnterBill();

	private void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();

	private void OnOpenOrder(object? sender, RoutedEventArgs e) => Model?.OpenOrder();

	private void OnOpenBill(object? sender, RoutedEventArgs e) => Model?.OpenBill();

	/// <summary>
	/// The bill link inside a list row. Its tap is marked handled, so that
	/// following the link does not open the row as well.
	/// </summary>
	private void OnOpenRowBill(object? sender, RoutedEventArgs e)
	{
		if (Model is { } model && (sender as Control)?.DataContext is GoodsReceivedRowViewModel row)
			model.OpenBill(row);
	}

	private void OnOpenRowBillTapped(object? sender, TappedEventArgs e) => e.Handled = true;

	private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.BeginVoid();
}
