using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Integrations;

/// <summary>
/// The Integrations page in display mode: the card-tax authorities (FBR; PRA when the tenant's country
/// offers it). No values to edit, so the page is the setup "display-only" shape and the coming-soon
/// notice appears on every card.
/// </summary>
[EditionFeature(Feature.Integrations)]
public sealed class IntegrationsPageViewModel : SettingsPageViewModel
{
    private static readonly SettingSpec FbrSpec = new(
        "integrations.fbr", SetupIntegrationsStringKeys.FbrLabel,
        Explanation: SetupIntegrationsStringKeys.FbrLine,
        Synonyms: SetupIntegrationsStringKeys.FbrSynonyms,
        Permission: Permissions.IntegrationManage, Feature: Feature.Integrations);

    private static readonly SettingSpec PraSpec = new(
        "integrations.pra", SetupIntegrationsStringKeys.PraLabel,
        Explanation: SetupIntegrationsStringKeys.PraLine,
        Synonyms: SetupIntegrationsStringKeys.PraSynonyms,
        Permission: Permissions.IntegrationManage, Feature: Feature.Integrations);

    private readonly Func<bool> readOffersPra;

    public IntegrationsPageViewModel(ILocaliser localiser, Func<bool> readOffersPra,
        SetupNavigator? navigator = null)
        : base(localiser, NavigationDestination.SetupIntegrations,
               SetupNavStringKeys.MenuIntegrations, navigator)
    {
        ArgumentNullException.ThrowIfNull(readOffersPra);
        this.readOffersPra = readOffersPra;
        // The strings start empty and are set in Resolve, so the non-nullable properties hold a
        // value before Initialise runs.
        FbrAccessibleName = PraAccessibleName = ComingSoonText = CardTaxTitle = string.Empty;
        // FBR is registered in the constructor because it is always shown, while PRA waits for the
        // country check.
        FbrRow = RegisterSetting(FbrSpec);
        // Re-check the country-gated PRA card on every entry.
        RefreshWhenShown(() => LoadAsync());
        Initialise();
    }

    /// <summary>Reads whether PRA is offered and adds the PRA card the first time it is.</summary>
    public System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationToken cancellationToken = default) =>
        LoadPageAsync(readOffersPra, offers =>
        {
            // The PRA row is registered only once, and it is kept if a later check stops offering
            // it; ShowsPra hides it instead.
            if (offers && PraRow is null)
            {
                PraRow = RegisterSetting(PraSpec);
                // PraRow has a private setter with no change notification of its own, so the
                // binding is told here.
                Notify(nameof(PraRow));
            }
            // ShowsPra follows each result, so the card can appear and disappear again without the
            // row being registered a second time.
            ShowsPra = offers;
            Notify(nameof(ShowsPra));
        }, cancellationToken);

    /// <summary>The card-tax card set: FBR always, PRA only when offered.</summary>
    public static IReadOnlyList<SettingSpec> SpecsFor(bool offersPra) =>
        offersPra ? [FbrSpec, PraSpec] : [FbrSpec];

    public SettingRowViewModel FbrRow { get; }
    public SettingRowViewModel? PraRow { get; private set; }
    /// <summary>PRA shows only when the delegate reports it offered.</summary>
    public bool ShowsPra { get; private set; }

    public string CardTaxTitle { get; private set; }
    public string ComingSoonText { get; private set; }
    public string FbrAccessibleName { get; private set; }
    public string PraAccessibleName { get; private set; }

    /// <summary>Display-only: no values to edit.</summary>
    public override bool HasSave => false;

    /// <summary>The framing line explains what this page is.</summary>
    protected override string DisplayOnlySubtitle => Localiser.Text(SetupIntegrationsStringKeys.Intro);

    /// <summary>
    /// With nothing to save, saving always reports zero settings applied.
    /// </summary>
    protected override System.Threading.Tasks.Task<SettingsSaveResult> SaveCoreAsync(
        System.Threading.CancellationToken cancellationToken) =>
        System.Threading.Tasks.Task.FromResult(SettingsSaveResult.AllApplied(0));

    /// <summary>
    /// Nothing can be edited, so there is nothing to discard.
    /// </summary>
    protected override void DiscardCore() { }

    /// <summary>
    /// Every displayed string is re-read here, so a language change updates the title, the notice
    /// and the accessible names.
    /// </summary>
    protected override void Resolve()
    {
        base.Resolve();
        CardTaxTitle = Localiser.Text(SetupIntegrationsStringKeys.CardTax);
        ComingSoonText = Localiser.Text(SetupIntegrationsStringKeys.ComingSoon);
        FbrAccessibleName = Localiser.Text(SetupIntegrationsStringKeys.FbrAccessible);
        PraAccessibleName = Localiser.Text(SetupIntegrationsStringKeys.PraAccessible);
    }
}
