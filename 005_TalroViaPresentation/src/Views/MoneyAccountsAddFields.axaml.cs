using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The field on an account being added that picks the account it settles
/// into, or shows a hint when there is none to pick. Part of the Multiple
/// Money Accounts feature.
/// </summary>
[EditionFeature(Feature.MultipleMoneyAccounts)]
public sealed partial class MoneyAccountsAddFields : UserControl
{
    public MoneyAccountsAddFields()
    {
        // Loads the markup, whose compiled bindings expect a MoneyAccountsPageViewModel; the
        // picker and the hint each show by their own flag.
        InitializeComponent();
    }
}
