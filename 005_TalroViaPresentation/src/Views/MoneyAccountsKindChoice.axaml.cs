using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The picker for what kind of account to add.
/// </summary>
[EditionFeature(Feature.MultipleMoneyAccounts)]
public sealed partial class MoneyAccountsKindChoice : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Only loads the markup; this control has no logic of its own here.
    /// </summary>
    public MoneyAccountsKindChoice() { InitializeComponent(); }
}
