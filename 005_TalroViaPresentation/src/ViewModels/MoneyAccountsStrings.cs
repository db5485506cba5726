namespace TalroVia.Presentation.ViewModels;

using System.Collections.Generic;

using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

/// <summary>
/// The money accounts page's words: by the page's own key names (the accounts' and the card settlements' label
/// tables), and by name for the add-account controls. Read through the localiser on every get, so a language
/// change shows at the next read.
/// </summary>
[EditionFeature(Feature.MultipleMoneyAccounts)]
public sealed class MoneyAccountsStrings(ILocaliser localiser)
{
    /// <summary>The word for one of the page's key names; an unknown name reads as empty.</summary>
    public string this[string key] =>
        MoneyAccountsPageStringKeys.Labels.TryGetValue(key, out ResourceKey accounts) ? localiser.Text(accounts)
        : MoneyCardSettlementStringKeys.Labels.TryGetValue(key, out ResourceKey card) ? localiser.Text(card)
        : string.Empty;

    public string AddAccount => localiser.Text(MoneyAccountsPageStringKeys.AddButton);
    public string SettlesIntoLabel => localiser.Text(MoneyAccountsPageStringKeys.FieldSettles);
    public string SettlesIntoHint => localiser.Text(MoneyAccountsPageStringKeys.SettlesHint);
    public string SettlesIntoNone => localiser.Text(MoneyAccountsPageStringKeys.SettlesNone);
    public string Kind => localiser.Text(MoneyAccountsPageStringKeys.FieldKind);
    public string AddTitle => localiser.Text(MoneyAccountsPageStringKeys.PanelAddTitle);
    public string NameLabel => localiser.Text(MoneyAccountsPageStringKeys.FieldName);
    public string NameHint => localiser.Text(MoneyAccountsPageStringKeys.NameHint);
    public string SaveAdd => localiser.Text(MoneyAccountsPageStringKeys.SaveAdd);
    public string Cancel => localiser.Text(MoneyAccountsPageStringKeys.Cancel);
}
