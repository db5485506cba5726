using Avalonia.Collections;

using Avalonia.Controls;

using Avalonia.Controls.Templates;

using Avalonia.Data;

using Avalonia.Input;

using Avalonia.Input.Platform;

using Avalonia.Interactivity;

using Avalonia.Layout;

using Avalonia.Markup.Xaml.MarkupExtensions;

using Avalonia.Markup.Xaml.Styling;

using Avalonia.Markup.Xaml.Templates;

using Avalonia.Media;

using Avalonia.Styling;

using TalroVia.Core.Editions;

using TalroVia.Presentation.Features.Interchange.BulkEdit;

using TalroVia.Presentation.Purchases;

using TalroVia.Presentation.Suppliers;

using TalroVia.Presentation.Views;

using System;

using System.Threading.Tasks;


namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The Add products in bulk page: a sheet of blank rows to fill in, the review step, a progress
/// step, and the result. It only wires the view model to the markup; every decision is the
/// view model's.
/// </summary>
[EditionFeature(Feature.BulkProductCreation)]
public sealed partial class BulkCreatePageView : UserControl
{
	/// <summary>The model this view renders and speaks for.</summary>
	private readonly BulkCreatePageViewModel model;

	/// <summary>True once the page has been attached to the visual tree.</summary>
	private bool attached;

	/// <summary>
	/// The optional supplier purchase card, built once the model says it is shown
	/// (<see cref="EnsurePurchaseViews"/>) and inserted into the review step.
	/// </summary>
	private BulkCreatePurchaseCard? purchaseCard;

	/// <summary>
	/// The retry notice at the top of the result step, built once the model reports a retry.
	/// </summary>
	private BulkCreateRetryNotice? retryNotice;

	/// <summary>
	/// The supplier editor, added once to the dialog content host and shown while its model is open.
	/// </summary>
	private SupplierEditorPanel? supplierPanel;

	/// <summary>Builds the markup; the model is given by the other constructor.</summary>
	public BulkCreatePageView() => InitializeComponent();

	/// <summary>
	/// Binds the page to its model: focus and commit requests go to the grid, the options view is
	/// added to its host, and the purchase views are built when the model asks for them.
	/// </summary>
	public BulkCreatePageView (BulkCreatePageViewModel model) : this()
	{
		System.ArgumentNullException.ThrowIfNull(model);
		this.model = model;
		DataContext = model;
		model.FocusFindRequested += (_, _) => GridHost.FocusFind();
		model.CommitEditRequested += (_, _) => GridHost.SheetControl.CommitEdit();
		model.AttachClipboard(SetClipboardTextAsync, GetClipboardTextAsync);
		AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
		AddHandler(PointerPressedEvent, OnPressedOutside, RoutingStrategies.Tunnel);
		// The null-conditional here cannot fire, since the argument check above has already thrown
		// on null; the options view is added only when the model supplies both a panel and a
		// builder for it.
		if (model?.OptionsPanel is { } opt && model.BuildOptionsView is { } buildV)
			OptionsPanelHost.Children.Add(buildV(opt));
		model!.PropertyChanged += (_, e) =>
		{
			// An empty property name means every property may have changed, so each test below
			// treats it as a match.
			if ((string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(BulkCreatePageViewModel.IsSheet)
					|| e.PropertyName == nameof(BulkCreatePageViewModel.IsAnyDialogOpen)
					|| e.PropertyName == nameof(BulkCreatePageViewModel.IsDialogHostOpen))
				&& model.IsSheet && !model.IsDialogHostOpen)
				GridHost.FocusSheet();
			// The purchase views are built lazily, on the first change that shows the card or
			// reports a retry, rather than in the constructor.
			if (string.IsNullOrEmpty(e.PropertyName)
				|| e.PropertyName == nameof(BulkCreatePageViewModel.ShowsPurchaseCard)
				|| e.PropertyName == nameof(BulkCreatePageViewModel.HasRetry))
				EnsurePurchaseViews(model);
		};
		// A supplier error brings the retry notice or the purchase card into view and focuses the supplier.
		model.PurchaseAttentionRequested += (_, _) =>
		{
			(model.ShowsRetryPanel ? retryNotice : purchaseCard as Control)?.BringIntoView();
			// The supplier is focused even when the retry notice was brought into view, because
			// the card is the only view that holds the supplier field.
			purchaseCard?.FocusSupplier();
		};
	}

	/// <summary>
	/// Builds the purchase card and the retry views once the model asks for them, each at most once.
	/// </summary>
	private void EnsurePurchaseViews(BulkCreatePageViewModel owner)
	{
		// Each view is built at most once; later visibility follows the binding to the model
		// rather than rebuilding the view.
		if (purchaseCard is null && owner.ShowsPurchaseCard && ReviewStep.Content is StackPanel step)
		{
			purchaseCard = new BulkCreatePurchaseCard { DataContext = owner.Purchase };
			purchaseCard.Bind(IsVisibleProperty,
				new Binding(nameof(BulkCreatePageViewModel.ShowsPurchaseCard)) { Source = owner });
			// Placed just before the families card, or first when that card is not in the step.
			step.Children.Insert(Math.Max(0, step.Children.IndexOf(FamiliesCard)), purchaseCard);
			// The supplier panel is wanted by both the card and the retry notice, so either path
			// may add it; the guard inside keeps it to a single instance.
			AddSupplierPanel(owner);
		}
		if (retryNotice is null && owner.HasRetry && ResultStep.Content is StackPanel result)
		{
			retryNotice = new BulkCreateRetryNotice { DataContext = owner };
			retryNotice.Bind(IsVisibleProperty,
				new Binding(nameof(BulkCreatePageViewModel.ShowsRetryPanel)) { Source = owner });
			result.Children.Insert(0, retryNotice);
			AddSupplierPanel(owner);
			var banner = new BulkCreateRetryBanner { DataContext = owner };
			banner.Bind(IsVisibleProperty,
				new Binding(nameof(BulkCreatePageViewModel.ShowsRetryBanner)) { Source = owner });
			// Column 2 of the top bar holds the banner.
			Grid.SetColumn(banner, 2);
			TopBar.Children.Add(banner);
		}
	}

	/// <summary>
	/// Adds the supplier panel once to the dialog content host, visible while its model is open.
	/// </summary>
	private void AddSupplierPanel (BulkCreatePageViewModel owner)
	{
		// Nothing is added while the purchase has no supplier panel model, so a later call can
		// still add it once one exists.
		if (supplierPanel is not null || owner.Purchase.Panel is not { } panel)
			return;
		// It starts hidden so it never flashes into view before the binding reads IsOpen.
		supplierPanel = new SupplierEditorPanel { DataContext = panel, IsVisible = false };
		// With no Source, this binding resolves against the DataContext, which is the supplier
		// panel model.
		supplierPanel.Bind(IsVisibleProperty, new Binding(nameof(SupplierEditorViewModel.IsOpen)));
		DialogContentHost.Children.Add(supplierPanel);
	}

	/// <summary>The model this view renders and speaks for.</summary>
	public BulkCreatePageViewModel Model => model;

	/// <summary>The sheet, by its name in the markup.</summary>
	public BulkCreateGridView GridView => this.GridHost;

	/// <summary>
	/// Hands a started piece of work to the shared page refresh runner, so failures are observed
	/// in one place.
	/// </summary>
	private static void Observe (Task work)
	{
		// The task is already running when passed in; the runner only observes how it ends.
		KeptPageRefresh.RunAsync(() => work);
	}

	/// <summary>The page's keys go to the model first, from the page and from a cell being edited.</summary>
	private void OnKeyDown (object? sender, KeyEventArgs e)
	{
		var sheet = GridHost.SheetControl;
		var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
		// Find is answered through FocusFindRequested; closing the editor commits what it holds.
		switch (model?.HandleKey(e.Key, e.KeyModifiers, sheet.IsEditing ? (focused as TextBox)?.Text ?? string.Empty : null, focused is TextBox))
		{
			case BulkEditKeyResult.HandledCloseEditor: sheet.CommitEdit(); e.Handled = true; break;
			case BulkEditKeyResult.Handled or BulkEditKeyResult.HandledFocusFind: e.Handled = true; break;
		}
	}

	/// <summary>A press on the dimmed sheet outside the open panel closes that panel, as Escape does.</summary>
	private void OnPressedOutside (object? sender, PointerPressedEventArgs e)
	{
		if (e.Source is Border { Name: "PART_Scrim" })
			model?.DismissDialog();
	}

	private void OnDismissDialog (object? sender, RoutedEventArgs e) => model?.DismissDialog();

	private void OnMenus (object? sender, RoutedEventArgs e) => model?.ToggleMenus();

	private void OnGoToRefusal (object? sender, RoutedEventArgs e) => model?.Grid.NextRefusal();

	/// <summary>
	/// A missing model yields a completed task, so the runner always gets something to observe.
	/// </summary>
	private void OnClear (object? sender, RoutedEventArgs e) => Observe(model?.ClearAsync() ?? Task.CompletedTask);

	private void OnReview (object? sender, RoutedEventArgs e) => Observe(model?.ReviewAsync() ?? Task.CompletedTask);
	private void OnBack (object? sender, RoutedEventArgs e) => model?.BackToSheet();
	private void OnCreate (object? sender, RoutedEventArgs e) => Observe(model?.CreateAsync() ?? Task.CompletedTask);
	private void OnStop (object? sender, RoutedEventArgs e) => model?.Stop();
	private void OnDraftOpen (object? sender, RoutedEventArgs e) => model?.OpenDraft();
	private void OnDraftDiscard (object? sender, RoutedEventArgs e) => model?.DiscardDraft();
	// The row handlers act on the row the clicked control is bound to.
	private void OnGoToLeftOut (object? sender, RoutedEventArgs e)
	{
		// A control that is not bound to a row of the expected type is ignored.
		if (model is not null && (sender as Control)?.DataContext is BulkCreateLeftOut row)
			model.GoToLeftOut(row);
	}

	private void OnGoToFamily (object? sender, RoutedEventArgs e)
	{
		if (model is not null && (sender as Control)?.DataContext is BulkCreateFamilyWait row)
			model.GoToFamily(row);
	}

	private void OnLeaveOutOfFamily (object? sender, RoutedEventArgs e)
	{
		if (model is not null && (sender as Control)?.DataContext is BulkCreateFamilyWait row)
			model.LeaveOutOfFamily(row);
	}

	private void OnShowProducts (object? sender, RoutedEventArgs e) => model?.ShowProducts();
	private void OnEditInBulk (object? sender, RoutedEventArgs e) => model?.EditInBulk();

	private void OnPrintLabels (object? sender, RoutedEventArgs e) => Observe(model?.PrintLabelsAsync() ?? Task.CompletedTask);

	private void OnAddMore (object? sender, RoutedEventArgs e) => model?.AddMore();

	private void OnLeaveDiscard (object? sender, RoutedEventArgs e) => model?.LeaveDiscard();
	private void OnLeaveKeepEditing (object? sender, RoutedEventArgs e) => model?.LeaveKeepEditing();
	private void OnLeaveKeepThem (object? sender, RoutedEventArgs e) => model?.LeaveKeepThem();

	/// <summary>
	/// Puts text on the clipboard, ignoring a clipboard that is unavailable.
	/// </summary>
	/// <param name="text">The text to copy.</param>
	private async Task SetClipboardTextAsync (string text)
	{
		// There is no clipboard while the page is detached from a top level.
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		if (clipboard is null)
			return;
		try
		{
			// ConfigureAwait(true) brings the continuation back to the UI thread.
			await clipboard.SetTextAsync(text).ConfigureAwait(true);
		}
		catch (InvalidOperationException)
		{
		}
	}

	// Reads text from the clipboard, or null when there is none or it is unavailable.
	private async Task<string?> GetClipboardTextAsync()
	{
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		if (clipboard is null)
			return null;
		try
		{
			return await clipboard.TryGetTextAsync().ConfigureAwait(true);
		}
		catch (InvalidOperationException)
		{
			// A clipboard that refuses the read is treated the same as an empty one.
			return null;
		}
	}
}
