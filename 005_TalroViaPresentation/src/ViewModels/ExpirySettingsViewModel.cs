using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The toolbar editor behind the two expiry-override settings.
/// <paramref name="actor"/> travels in from the page.
/// </summary>
[EditionFeature(Feature.Expiry)]
public sealed partial class ExpirySettingsViewModel : LocalisedViewModel
{
    /// <summary>
    /// The most rows the editor offers. A stored list that is already longer
    /// keeps its length.
    /// </summary>
    const int ReasonLimit = 30;

    /// <summary>Joins the reasons in the stored value.</summary>
    const char Separator = '|';

    /// <summary>The reasons list as shipped.</summary>
    const string ShippedReasons =
        "Customer was told and accepted it|Sold at a markdown|Shop or staff use|Supplier will credit it|Other";

    readonly ISettingsService settings;
    readonly SettingsAdministration administration;
    readonly SettingScopeContext context;
    readonly Func<UserActor?> actor;

    bool isOpen;
    bool saving;
    bool required;
    bool savedRequired;
    string savedReasons = string.Empty;
    string notice = string.Empty;

    /// <summary>Raised once Save has written every changed row.</summary>
    public event EventHandler? Saved;

    /// <summary>Asks the page to confirm before discarding unsaved edits.</summary>
    public event EventHandler? LeaveRequested;

    public ExpirySettingsViewModel(
        ILocaliser localiser,
        ISettingsService settings,
        SettingsAdministration administration,
        SettingScopeContext context,
        Func<UserActor?> actor)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);

        Localiser = localiser;
        this.settings = settings;
        this.administration = administration;
        this.context = context;
        this.actor = actor;

        // The row limit is never below the length of the stored list, so opening a longer saved
        // list does not cut it down. For example, 34 stored reasons give a limit of 34, while 5
        // give 30.
        Reasons = new TokenListEditorViewModel(
            localiser,
            new InputField(InputRules.For(InputKind.ExpiryOverrideReason), localiser),
            limit: Math.Max(ReasonLimit, StoredReasons().Count),
            addAnywhere: true,
            // The stored list is split on the separator, so a reason holding
            // it would not come back as it was saved.
            itemCheck: text => text.Contains(Separator, StringComparison.Ordinal)
                ? Localiser.Text(ExpirySettingsStringKeys.ReasonsBadCharacter)
                : null,
            emptyText: ExpirySettingsStringKeys.ReasonsNone,
            addLabel: ExpirySettingsStringKeys.ReasonsAdd);

        // Any change in the list editor redraws the page, so IsDirty, CanSave and
        // CanUseShippedList are read again.
        Reasons.Changed += (_, _) => Edited();

        // This fills every label before the page first binds. Before this call each label is an
        // empty string.
        Resolve();
    }

    /// <summary>Resolves every string this view model shows.</summary>
    public ILocaliser Localiser { get; }

    public string Title { get; private set; } = string.Empty;
    public string Lead { get; private set; } = string.Empty;
    public string RequiredLabel { get; private set; } = string.Empty;
    public string RequiredHint { get; private set; } = string.Empty;
    public string ReasonsLabel { get; private set; } = string.Empty;
    public string ReasonsHint { get; private set; } = string.Empty;
    public string ReasonEntryName { get; private set; } = string.Empty;
    public string UseShippedLabel { get; private set; } = string.Empty;
    public string HistoryNote { get; private set; } = string.Empty;
    public string SaveLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string CloseLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;

    public TokenListEditorViewModel Reasons { get; }

    public bool IsOpen => isOpen;

    /// <summary>False while Save would change nothing the settings carry.</summary>
    public bool IsDirty
        => required != savedRequired
            || !string.Equals(Serialise(), savedReasons, StringComparison.Ordinal);

    public bool CanSave => IsDirty && !saving;

    /// <summary>
    /// Whether Use shipped adds anything. It wears off once the list IS the
    /// shipped one.
    /// </summary>
    public bool CanUseShippedList
        => !string.Equals(Serialise(), Normalise(ShippedReasons), StringComparison.Ordinal);

    /// <summary>The toggle: whether an override must give a reason.</summary>
    public bool ReasonRequired
    {
        get => required;
        set
        {
            // Setting the same value again raises no notification and does not redraw.
            if (required == value)
            {
                return;
            }

            required = value;
            Notify(nameof(ReasonRequired));
            Edited();
        }
    }

    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;

    /// <summary>
    /// Replaces the list with the shipped one, in order.
    /// </summary>
    /// <summary>
    /// Opens the window on the settings as stored: whether a reason is required and the reasons list, which
    /// become the baseline the window's edits are measured against.
    /// </summary>
    public void Open()
    {
        savedRequired = settings.Effective(SettingsCatalog.ExpiryOverrideReasonRequired, context).Value;
        var stored = StoredReasons();
        savedReasons = string.Join(Separator, stored);
        required = savedRequired;
        Reasons.SetValues(stored);
        notice = string.Empty;
        isOpen = true;
        Redraw();
    }

    /// <summary>The reasons list in force, parsed from its stored value.</summary>
    IReadOnlyList<string> StoredReasons() =>
        ExpiryOverrideReasons.Parse(settings.Effective(SettingsCatalog.ExpiryOverrideReasons, context).Value);

    public void UseShippedList()
    {
        // The shipped text goes through the same parser as a stored value, so the list matches
        // what Normalise produces and CanUseShippedList turns false.
        Reasons.SetValues(ExpiryOverrideReasons.Parse(ShippedReasons));
        Edited();
    }

    /// <summary>
    /// Asks the page to leave. Edits are asked about rather than thrown away,
    /// and nothing is written to ask.
    /// </summary>
    public void RequestClose()
    {
        // When there are edits, the page decides through LeaveRequested, and the view model stays
        // open until Discard or Save closes it.
        if (IsDirty)
        {
            LeaveRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        Close();
    }

    /// <summary>Leaves and forgets every edit. The stored list is untouched.</summary>
    public void Discard() => Close();

    /// <summary>
    /// Writes the changed rows and shuts. Only the rows that changed are
    /// written, so a refusal names what did not take and the other row is
    /// not rewritten.
    /// </summary>
    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        // A save that is blocked reports success only when there is nothing to write. If a save is
        // already running, it returns false.
        if (!CanSave)
        {
            return !IsDirty;
        }

        var who = actor();
        // Without an actor, no row is written and saving is never set, so the user can press Save
        // again.
        if (who is null)
        {
            notice = Localiser.Text(ExpirySettingsStringKeys.RefusedPermission);
            Redraw();
            return false;
        }

        // Setting saving makes CanSave false for the rest of the save, so a second press cannot
        // start a parallel save.
        saving = true;
        Redraw();

        var refusals = new List<(GuardVerdict, SettingChangeVerdict?)>();
        try
        {
            if (required != savedRequired)
            {
                // The value is captured before the await, so savedRequired records what was
                // actually written, even if the toggle is changed while the save is waiting.
                var wanted = required;
                var outcome = await WriteAsync(
                    who, SettingsCatalog.ExpiryOverrideReasonRequired.Id,
                    SettingValue.FromFlag(wanted), cancellationToken);
                if (outcome is not null)
                {
                    refusals.Add(outcome.Value);
                }
                else
                {
                    // Each saved baseline moves only when its own write succeeds. A refused row
                    // stays dirty and is written again on the next Save.
                    savedRequired = wanted;
                }
            }

            // The list is serialised once, so the same text is both written and kept as the
            // baseline.
            var list = Serialise();
            if (!string.Equals(list, savedReasons, StringComparison.Ordinal))
            {
                var outcome = await WriteAsync(
                    who, SettingsCatalog.ExpiryOverrideReasons.Id,
                    SettingValue.FromText(list), cancellationToken);
                if (outcome is not null)
                {
                    refusals.Add(outcome.Value);
                }
                else
                {
                    savedReasons = list;
                }
            }
        }
        finally
        {
            saving = false;
            Redraw();
        }

        if (refusals.Count == 0)
        {
            // Close runs before Saved, so listeners see IsOpen already false.
            Close();
            Saved?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // The highest-ranked refusal, not the last one to arrive.
        notice = Localiser.Text(Explain(refusals.OrderBy(Rank).First()));
        Redraw();
        return false;
    }

    /// <summary>
    /// One write. Null when it took; otherwise the guard's verdict, with the
    /// settings verdict where the guard let the change through.
    /// </summary>
    async Task<(GuardVerdict Guard, SettingChangeVerdict? Verdict)?> WriteAsync(
        UserActor who, string id, SettingValue value, CancellationToken cancellationToken)
    {
        var outcome = await administration.ChangeAsync(
                who,
                new SettingChange(id, SettingScope.Business, Guid.Empty, value),
                cancellationToken);

        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict is SettingChangeVerdict.Applied)
        {
            return null;
        }

        // The settings verdict exists only when the guard performed the change. Otherwise it is
        // null and the guard verdict decides the message.
        return (outcome.Verdict, outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Verdict : null);
    }

    protected override void Resolve()
    {
        Title = Localiser.Text(ExpirySettingsStringKeys.Title);
        Lead = Localiser.Text(ExpirySettingsStringKeys.Lead);
        RequiredLabel = Localiser.Text(ExpirySettingsStringKeys.RequiredLabel);
        RequiredHint = Localiser.Text(ExpirySettingsStringKeys.RequiredHint);
        ReasonsLabel = Localiser.Text(ExpirySettingsStringKeys.ReasonsLabel);
        ReasonsHint = Localiser.Text(ExpirySettingsStringKeys.ReasonsHint);
        ReasonEntryName = Localiser.Text(ExpirySettingsStringKeys.ReasonsEntryName);
        UseShippedLabel = Localiser.Text(ExpirySettingsStringKeys.ReasonsShipped);
        HistoryNote = Localiser.Text(ExpirySettingsStringKeys.HistoryNote);
        SaveLabel = Localiser.Text(ExpirySettingsStringKeys.Save);
        CancelLabel = Localiser.Text(ExpirySettingsStringKeys.Cancel);
        CloseLabel = Localiser.Text(ExpirySettingsStringKeys.Close);
        EscapeKey = Localiser.Text(BatchesStringKeys.KeyEscape);

        // The list editor resolves its own strings again, so a change of language reaches its rows
        // as well.
        Reasons.Refresh();
    }

    /// <summary>
    /// The patterns follow the same order as Rank, so the refusal ranked highest is also the one
    /// this method explains.
    /// </summary>
    static ResourceKey Explain((GuardVerdict Guard, SettingChangeVerdict? Verdict) refusal) => refusal switch
    {
        (GuardVerdict.LicenceLocked, _) => AccessStringKeys.LockedBackOffice,
        (GuardVerdict.PermissionDenied, _) => ExpirySettingsStringKeys.RefusedPermission,
        (_, SettingChangeVerdict.NotCoordinator) => ExpirySettingsStringKeys.RefusedNotCoordinator,
        _ => ExpirySettingsStringKeys.RefusedOther,
    };

    static int Rank((GuardVerdict Guard, SettingChangeVerdict? Verdict) refusal) => refusal switch
    {
        (GuardVerdict.LicenceLocked, _) => 0,
        (GuardVerdict.PermissionDenied, _) => 1,
        (_, SettingChangeVerdict.NotCoordinator) => 2,
        _ => 3,
    };

    /// <summary>
    /// Nothing escapes the separator inside a reason. That is why itemCheck refuses any reason that
    /// contains it.
    /// </summary>
    string Serialise() => string.Join(Separator, Reasons.Values);

    /// <summary>
    /// The stored value is put through a parse and join, so it compares in the same form as
    /// Serialise. A comparison of the raw text could differ on formatting that the parse drops.
    /// </summary>
    static string Normalise(string stored) => string.Join(Separator, ExpiryOverrideReasons.Parse(stored));

    void Edited() => Redraw();

    void Close()
    {
        isOpen = false;
        notice = string.Empty;
        Redraw();
    }

    void Redraw()
    {
        // An empty property name tells the binding that every property has changed, which covers
        // all the derived flags at once.
        Notify(string.Empty);
    }
}
