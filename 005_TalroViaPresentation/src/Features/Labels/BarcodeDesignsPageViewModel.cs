namespace TalroVia.Presentation.Features.Labels;

using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The host page for label designs: the page title above the designs tab, and the leave question
/// for unsaved design edits the tab holds, reported through <see cref="IDraftSource" />.
/// </summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed class BarcodeDesignsPageViewModel : LocalisedViewModel, IPageLifecycle, IDraftSource
{
    private readonly ILocaliser localiser;
    private readonly DraftLeaveGuard? draftLeave;
    private IDisposable? leaveRegistration;
    private DesignsPageViewModel? designs;

    public BarcodeDesignsPageViewModel(ILocaliser localiser, DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;
        this.draftLeave = draftLeave;
        LeaveQuestion = new DraftLeaveQuestion(localiser, Discard);
        // The dialog properties are derived from the question, so any change to it raises them again.
        LeaveQuestion.PropertyChanged += (_, _) =>
        {
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(DialogName));
        };
        Resolve();
    }

    /// <summary>The designs tab joins after construction.</summary>
    public void AttachDesigns(DesignsPageViewModel? tab) => designs = tab;

    public string Title { get; private set; } = string.Empty;

    /// <summary>Asks before unsaved design edits are left behind.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    public NavigationDestination Destination => NavigationDestination.ProductsBarcodeDesigns;

    /// <summary>A design open in the editor with unsaved changes is loose.</summary>
    public bool IsDirty => designs?.HasUnsavedChanges ?? false;

    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>True while the leaving question is open.</summary>
    public bool IsAnyDialogOpen => LeaveQuestion.IsOpen;

    public string DialogName => LeaveQuestion.Dialog?.Title ?? string.Empty;

    public void OnShown(bool firstTime) => leaveRegistration ??= draftLeave?.Register(this);

    public void OnHidden()
    {
        // A hidden page is not asked about leaving; the next showing registers again.
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>Lets the unsaved edits go: the tab returns to its list without saving.</summary>
    private void Discard() => designs?.EndSteps();

    protected override void Resolve() => Title = localiser.Text(StringKeys.NavigationProductsBarcodeDesigns);
}
