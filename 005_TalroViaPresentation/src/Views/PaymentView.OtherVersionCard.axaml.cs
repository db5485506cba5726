/*
 * Handles keys and reference edits for the payment popup: F9 is swallowed at the root, and
 * clearing the reference for a known mobile-money method hides the authentication indicator on the
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views
{
    /// <summary>
    /// Popup modal de écran de paiement.
    /// Etats: en attente / reglement effectue / hors ligne en attente / rejete → annuler.
    /// </summary>
    public sealed partial class PaymentView : UserControl
    {
        private void OnRootKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.F9)
            {
                // Marking F9 handled stops it from reaching handlers further up the route.
                e.Handled = true;
            }
        }

        private void OnReferenceChanged(object? sender, TextChangedEventArgs e)
        {
            if (DataContext is null) return;
            // The handler needs a PaymentViewModel with a selected method; otherwise it does
            // nothing.
            if (DataContext is not PaymentViewModel vm) return;
            if (vm.CurrentPaymentMethod is null) return;

            string reference = vm.PaymentReference;
            string target;
            string authName = vm.CurrentPaymentMethod.Name;

            // First match wins and Contains is case-sensitive, so "Orange Money" gives
            // "OrangeMoney" while "wave" matches nothing and returns.
            if ( authName.Contains("Wave") )
            {
                target = "Wave";
            }
            else if ( authName.Contains("Orange"))
            {
                target = "OrangeMoney";
            }
            else if (authName.Contains("Moov"))
            {
                target = "moov";
            }
            else return;

            // Only Wave, Orange and Moov methods get here; a null or empty reference hides the
            // indicator.
            if (string.IsNullOrEmpty(reference)) {
                vm.SetAuthenticationIndicatorVisibility(false);
                return;
            }
        }
    }
}
