using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// A day's payout to staff and drivers. Shows the figures the entry rests on before it is saved.
/// </summary>
[EditionFeature(Feature.Payouts)]
public sealed partial class PayDialogView : UserControl
{
    public PayDialogView() => InitializeComponent();

    /// <summary>
    /// DataContext can be unset or another type; this yields null then, and every handler below
    /// turns into a no-op instead of throwing.
    /// </summary>
    private PayDialogViewModel? ViewModel => DataContext as PayDialogViewModel;

    /// <summary>Today's shortcut is offered only on working days that are not placeholders and not already today.</summary>
    public static bool ShouldOfferToday(bool isWorkingDay, bool isPlaceholder, bool isNotToday)
        => isWorkingDay && !isPlaceholder && isNotToday;

    /// <summary>
    /// Click handlers forward to the view model only; the buttons' IsEnabled bindings decide when
    /// each one can fire.
    /// </summary>
    private void OnToday(object? sender, RoutedEventArgs e) => ViewModel?.UseToday();
    private void OnWeekEnd(object? sender, RoutedEventArgs e) => ViewModel?.UseWeekEnd();
    private void OnMonthEnd(object? sender, RoutedEventArgs e) => ViewModel?.UseMonthEnd();
    private void OnAddLine(object? sender, RoutedEventArgs e) => ViewModel?.AddLine();

    /// <summary>Saves and closes.</summary>
    private void OnMake(object? sender, RoutedEventArgs e) => ViewModel?.RequestSave();

    /// <summary>Saves the day as held and closes.</summary>
    private void OnSaveExit(object? sender, RoutedEventArgs e) => ViewModel?.SaveAndExit();

    /// <summary>The instead offer's button.</summary>
    private void OnInstead(object? sender, RoutedEventArgs e) => ViewModel?.ResolveInstead();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (ViewModel is null) return;

        // Ctrl+F9 moves to the week's end, Ctrl+F10 to the month's end.
        if (e.KeyModifiers == KeyModifiers.Control)
        {
            switch (e.Key)
            {
                // Marking the key handled stops it from also acting elsewhere; any other key
                // passes through unmarked.
                case Key.F9: ViewModel.UseWeekEnd(); e.Handled = true; break;
                case Key.F10: ViewModel.UseMonthEnd(); e.Handled = true; break;
            }
        }

        base.OnKeyDown(e);
    }
}
