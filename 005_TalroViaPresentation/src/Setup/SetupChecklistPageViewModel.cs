/*
 * Shows the setup checklist as a settings page that has nothing to save. It registers LoadAsync to
 * run when the page is shown, and it reads and applies through the injected checklist view model.
 * A save reports that nothing was applied.
 */
namespace TalroVia.Presentation.Setup;

using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Localisation;

public sealed class SetupChecklistPageViewModel : SettingsPageViewModel
{
    public SetupChecklistPageViewModel(ILocaliser localiser,
        SetupNavigator navigator,
        SetupChecklistViewModel checklist)
        : base(localiser, NavigationDestination.SetupChecklist, SetupChecklistStringKeys.Title, navigator)
    {
        ArgumentNullException.ThrowIfNull(checklist);
        Checklist = checklist;

        RefreshWhenShown(() => LoadAsync());
        Initialise();
    }

    public SetupChecklistViewModel Checklist { get; }

    public override bool HasSave => false;

    public Task LoadAsync(CancellationToken cancellationToken = default)
        => LoadPageAsync(Checklist.Read, Checklist.Apply, cancellationToken);

    /// <summary>
    /// There are no settings to write, so a save succeeds at once with zero applied. Discard
    /// likewise has nothing to undo.
    /// </summary>
    protected override Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
        => Task.FromResult(SettingsSaveResult.AllApplied(0));

    protected override void DiscardCore()
    {
    }

    /// <summary>
    /// One search entry covers the whole page, under the key "checklist.page".
    /// </summary>
    public static readonly IReadOnlyList<SettingSpec> Specs =
    [
        new("checklist.page", SetupChecklistStringKeys.Title,
            Explanation: SetupChecklistStringKeys.SearchHint,
            Synonyms: SetupChecklistStringKeys.SearchSynonyms),
    ];
}
