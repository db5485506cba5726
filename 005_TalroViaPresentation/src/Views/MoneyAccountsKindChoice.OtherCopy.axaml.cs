namespace TalroVia.Presentation.Views;

using Avalonia.Controls;

/// <summary>
/// The bank-vs-cash picker, rendered as a segmented list.
///
/// The binding has no <c>DataContext</c> override, so it resolves against the
/// host view's own DataContext.
/// </summary>
[Core.Editions.EditionFeature(Core.Editions.Feature.FinanceAccounts)]
public sealed partial class MoneyAccountsKindChoice : UserControl
{
    /// <summary>
    /// Loads the XAML, whose bindings resolve against the inherited DataContext (written for an
    /// ItemsPageViewModel).
    /// </summary>
    public MoneyAccountsKindChoice() => InitializeComponent();
}
