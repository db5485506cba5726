using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Records a customer payment against the receivable. The amount is entered in the
/// <see cref="AffixBox"/>, the payment method is picked from the How list. Enter submits (wired from
/// the layout root so a form-field keystroke reaches it), a click submits.
/// </summary>
[EditionFeature(Feature.SupplierLedger)]
public sealed partial class OwedReceivePanel : UserControl
{
	/// <inheritdoc cref="OwedReceivePanel" />
	public OwedReceivePanel()
	{
		InitializeComponent();
		// Registered on the panel root so Enter from the amount, How list or note bubbles up to
		// it.
		AddHandler(KeyDownEvent, OnPanelKeyDown, RoutingStrategies.Bubble);
	}

	// Enter submits unless focus is on a Button — a focused Button's own <c>KeyDown</c> → click path
	// handles it (<see cref="OnReceive"/>), so routing through Click
	// alone avoids a second Save.
	private void OnPanelKeyDown(object? sender, KeyEventArgs e)
	{
		// Anything inside a Button, the Button included, is skipped. Its Enter already raises
		// Click and OnReceive, so handling it here would run a second Receive.
		if (e.Source is Visual visual && visual.FindAncestorOfType<Button>(includeSelf: true) is not null)
		{
			return;
		}

		if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
		{
			OwedReceiveViewModel? vm = DataContext as OwedReceiveViewModel;
			if (vm is { IsOpen: true })
			{
				// Marked handled only when a receive actually starts.
				e.Handled = true;
				Observe(vm.ReceiveAsync());
			}
		}
	}

	private void OnReceive(object? sender, RoutedEventArgs e)
	{
		OwedReceiveViewModel? vm = DataContext as OwedReceiveViewModel;
		if (vm is not null)
		{
			Observe(vm.ReceiveAsync());
		}
	}

	private void OnCancel(object? sender, RoutedEventArgs e)
		=> (DataContext as OwedReceiveViewModel)?.RequestClose();

	private static void Observe(Task running) => ViewTasks.Observe(running);
}
