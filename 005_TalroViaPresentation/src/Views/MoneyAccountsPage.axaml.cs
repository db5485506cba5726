namespace TalroVia.Presentation.Views;

using Avalonia.Controls;
using TalroVia.Presentation.ViewModels;

public partial class MoneyAccountsPage : UserControl
{
    /// <summary>
    /// Loads the control tree and bindings declared in MoneyAccountsPage.axaml.
    /// </summary>
    public MoneyAccountsPage()
    {
        InitializeComponent();
    }
}
