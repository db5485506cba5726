using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Records a supplier payment against the owed balance. The amount is entered in the
/// <see cref="AffixBox"/>, the From payment account in the <see cref="AccountPicker"/>. Enter submits
/// (wired from the layout root so a form-field keystroke reaches it), a click submits.
/// </summary>
[EditionFeature(Feature.SupplierLedger)]
public sealed partial class OwedPayPanel : UserControl
{
	/// <inheritdoc cref="OwedPayPanel" />
	public OwedPayPanel()
	{
		InitializeComponent();
		// Attached on the panel itself so Enter pressed in any child field bubbles up here.
		AddHandler(KeyDownEvent, OnPanelKeyDown, RoutingStrategies.Bubble);
	}

	// Enter submits unless focus is on a Button — a focused Button's own <c>KeyDown</c> → click path
	// handles it (<see cref="OnPay"/>), so routing through Click
	// alone avoids a second Save.
	private void OnPanelKeyDown(object? sender, KeyEventArgs e)
	{
		// Key presses from inside a Button, itself included, are left to its Click, which already
		// saves. Handling them here too would save twice.
		if (e.Source is Visual visual && visual.FindAncestorOfType<Button>(includeSelf: true) is not null)
		{
			return;
		}

		if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
		{
			OwedPayViewModel? vm = DataContext as OwedPayViewModel;
			// A closed panel or a different DataContext leaves Enter unhandled.
			if (vm is { IsOpen: true })
			{
				e.Handled = true;
				Observe(vm.PayAsync());
			}
		}
	}

	private void OnPay(object? sender, RoutedEventArgs e)
	{
		OwedPayViewModel? vm = DataContext as OwedPayViewModel;
		if (vm is not null)
		{
			Observe(vm.PayAsync());
		}
	}

	private void OnCancel(object? sender, RoutedEventArgs e)
		=> (DataContext as OwedPayViewModel)?.RequestClose();

	private static void Observe(Task running) => ViewTasks.Observe(running);
}
