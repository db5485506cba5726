using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views
{
    /// <summary>
    /// The "ADD ACCOUNT" header button on the Money Accounts page — a
    /// <c>primary</c> <see cref="Button"/>.
    /// <para>
    /// Clicking it asks the page's ViewModel to begin adding a new account.
    /// </para>
    /// </summary>
    [EditionFeature(Feature.MoneyAccounts)]
    public sealed partial class MoneyAccountsAddButton : UserControl
    {
        public MoneyAccountsAddButton()
        {
            // Loads the XAML, which wires Click to OnBeginAdd.
            InitializeComponent();
        }

        private void OnBeginAdd(object? sender, RoutedEventArgs e)
        {
            // Clicks do nothing while DataContext is unset or of another type, so a click before
            // binding is dropped, not thrown.
            if (DataContext is MoneyAccountsPageViewModel vm)
            {
                vm.BeginAdd();
            }
        }
    }
}
