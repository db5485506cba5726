using System.Collections.ObjectModel;
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The document-rounding panel's own logic — the step and how it shifts, each saved on its
/// own — kept out of the window's code behind, which only wires the controls.
/// </summary>
/// <remarks>
/// <para>The step is the smallest amount the till may ask in one sale; the direction is
/// which way cash rounding moves odd cents. Choosing "none" for the step hides the
/// direction — there is no step for it to move to. Each saves independently, through the
/// same guarded administration its own governed setting declares.</para>
/// </remarks>
public sealed partial class RoundingSettingsViewModel
{
    /// <summary>
    /// The step menu's key for rounding off; it is never a key in the step dictionary, so it cannot
    /// clash with a real step token.
    /// </summary>
    private const string NoneToken = "none";

    private readonly ILocaliser localiser;
    private readonly SettingsService settings;
    private readonly SettingsAdministration administration;
    private readonly Func<UserActor?> actor;
    private readonly SettingScopeContext scope;
    private readonly Func<IValueFormatter> formatterNow;
    private IValueFormatter formatter;
    /// <summary>
    /// Keys are step tokens compared ordinally; rebuilt whenever the formatter changes, so it only
    /// holds steps that fit the active currency.
    /// </summary>
    private Dictionary<string, RoundOffStep> steps = new(StringComparer.Ordinal);

    private bool savedEnabled;
    private string stepCurrent = NoneToken;
    /// <summary>
    /// The saved step as the menu shows it: the saved token, or none when rounding is off or the
    /// saved step no longer fits the currency.
    /// </summary>
    private string stepSavedToken = NoneToken;
    private string savedStep = NoneToken;
    private string directionCurrent = string.Empty;
    private string directionSaved = string.Empty;

    public RoundingSettingsViewModel(
        ILocaliser localiser,
        SettingsService settings,
        SettingsAdministration administration,
        Func<UserActor?> actor,
        SettingScopeContext scope,
        Func<IValueFormatter> formatterNow)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(formatterNow);

        this.localiser = localiser;
        this.settings = settings;
        this.administration = administration;
        this.actor = actor;
        this.scope = scope;
        this.formatterNow = formatterNow;
        // The formatter is read once here and again only through RefreshFormatter, so a currency
        // change reaches the menu only after that call.
        formatter = formatterNow();
        Reload();
    }

    /// <summary>The window's chrome reacts to a choice being abandoned.</summary>
    public event EventHandler? Edited;

    /// <summary>The step menu's selected key — <c>none</c> or a step token.</summary>
    public string Step
    {
        get => stepCurrent;
        set
        {
            if (string.Equals(stepCurrent, value, StringComparison.Ordinal))
            {
                return;
            }
            stepCurrent = value;
            // The chrome re-reads this panel's pending count, so the step's hint and the
            // direction row's shown state follow the choice as it is made.
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The direction menu's selected key — <c>nearest</c>, <c>down</c>, or <c>up</c>.</summary>
    public string Direction
    {
        get => directionCurrent;
        set
        {
            if (string.Equals(directionCurrent, value, StringComparison.Ordinal))
            {
                return;
            }
            directionCurrent = value;
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Direction applies only while a step rounds — with "none" there is nothing to move.</summary>
    public bool ShowsDirection => stepCurrent != NoneToken;

    public IReadOnlyList<(string Key, string Label, string Hint)> StepOptions
    {
        get
        {
            var options = new List<(string, string, string)>
            {
                (NoneToken, localiser.Text(SetupBusinessStringKeys.RoundNone), string.Empty),
            };
            options.AddRange(steps.Select(pair =>
                (pair.Key, StepName(RoundOffSteps.Size(pair.Value)), string.Empty)));
            return new ReadOnlyCollection<(string, string, string)>(options);
        }
    }

    public IReadOnlyList<(string Key, string Label, string Hint)> DirectionOptions =>
        new ReadOnlyCollection<(string, string, string)>(
        [
            ("nearest", localiser.Text(SetupBusinessStringKeys.DirectionNearest), string.Empty),
            ("down", localiser.Text(SetupBusinessStringKeys.DirectionDown), string.Empty),
            ("up", localiser.Text(SetupBusinessStringKeys.DirectionUp), string.Empty),
        ]);

    /// <summary>
    /// How many of this panel's two settings this session has changed — each saves on its
    /// own, so the chrome folds this into its own count.
    /// </summary>
    public int PendingCount => (IsStepPending ? 1 : 0) + (IsDirectionPending ? 1 : 0);

    /// <summary>
    /// Compared against the menu-shaped saved token rather than the raw saved step, so a saved step
    /// that dropped out of the menu reads as none on both sides.
    /// </summary>
    private bool IsStepPending => stepCurrent != stepSavedToken;

    private bool IsDirectionPending =>
        !string.Equals(directionCurrent, directionSaved, StringComparison.Ordinal);

    /// <summary>Whether one of the panel's two settings is stale — the per-row dot.</summary>
    public bool IsPending(string settingId) =>
        string.Equals(settingId, SettingsCatalog.DocumentRoundOffDirection.Id, StringComparison.Ordinal)
            ? IsDirectionPending
            : IsStepPending;

    /// <summary>Whether one of the panel's two settings has drifted from the shipped default — the reset arrow.</summary>
    public bool DiffersFromShipped(string settingId) =>
        string.Equals(settingId, SettingsCatalog.DocumentRoundOffDirection.Id, StringComparison.Ordinal)
            ? !string.Equals(
                directionCurrent,
                SettingsCatalog.DocumentRoundOffDirection.ShippedDefault.AsText(),
                StringComparison.Ordinal)
            : stepCurrent != NoneToken;

    /// <summary>Reverts one of the panel's two settings to shipped — the row's reset arrow.</summary>
    public void ResetOne(string settingId)
    {
        if (string.Equals(settingId, SettingsCatalog.DocumentRoundOffDirection.Id, StringComparison.Ordinal))
        {
            Direction = SettingsCatalog.DocumentRoundOffDirection.ShippedDefault.AsText();
            return;
        }
        Step = NoneToken;
    }

    /// <summary>
    /// Both fields are set directly, bypassing the setters, so Edited is not raised; the caller
    /// re-reads the pending count itself.
    /// </summary>
    public void Discard()
    {
        // Put back what is saved.
        stepCurrent = stepSavedToken;
        directionCurrent = directionSaved;
    }

    /// <summary>Rebuilds the step menu's set against the active currency's minor-unit exponent.</summary>
    public void RefreshFormatter()
    {
        formatter = formatterNow();
        RebuildSteps();
        SettleStepChoice();
        // A choice the rebuilt menu no longer offers falls back to the saved one, as Discard would.
        if (stepCurrent != NoneToken && !steps.ContainsKey(stepCurrent)) stepCurrent = stepSavedToken;
    }

    /// <summary>The distinct change lines this session's pending edits will persist.</summary>
    public IReadOnlyList<ResourceKey> ConfirmationLines()
    {
        var lines = new List<ResourceKey>();
        // Changes without an odometer line add nothing; duplicate lines are listed once, in
        // first-seen order.
        foreach (var change in Changes().Where(change => change.Line is not null))
        {
            if (!lines.Contains(change.Line!.Value))
            {
                lines.Add(change.Line.Value);
            }
        }
        return lines;
    }

    public async Task<(int Applied, int Refused, bool NotPermitted, bool LicenceLocked)> ApplyAsync(
        CancellationToken cancellationToken = default)
    {
        var changes = Changes();
        var who = actor();
        // With no actor nothing is sent, and NotPermitted is true only when there was something to
        // refuse, so an empty session shows no refusal.
        if (who is null)
        {
            // No actor at all (a test shell with no Owner session): every change counts as
            // refused, so the failure shows exactly as the route's own refusal would.
            return (0, changes.Count, changes.Count > 0, false);
        }

        var applied = 0;
        var refused = 0;
        var permissionRefusals = 0;
        var licenceLocked = false;
        foreach (var change in changes)
        {
            var outcome = await administration.ChangeAsync(
                who,
                new SettingChange(change.Definition.Id, SettingScope.Business, Guid.Empty, change.Value, ConsequenceAccepted: true),
                cancellationToken);

            // Guard refusals are counted before any result is read; Result is read only once the
            // guard allowed the change.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                refused++;
                if (outcome.Verdict == GuardVerdict.PermissionDenied)
                {
                    permissionRefusals++;
                }
                else if (outcome.Verdict == GuardVerdict.LicenceLocked)
                {
                    licenceLocked = true;
                }
                // A refusal leaves the change uncommitted, so it stays pending and the next save
                // tries it again.
                continue;
            }

            switch (outcome.Result!.Verdict)
            {
                case SettingChangeVerdict.Applied:
                // NoChange also commits, since the stored value already matches and the row should
                // stop showing as pending.
                case SettingChangeVerdict.NoChange:
                    applied++;
                    change.Commit();
                    break;
                default:
                    refused++;
                    break;
            }
        }
        // NotPermitted only when every refusal was a permission denial, so a mix of licence or
        // result refusals does not read as a permission problem. Example: 2 refused, 2 denied
        // gives true; 2 refused, 1 denied gives false.
        return (applied, refused, refused > 0 && permissionRefusals == refused, licenceLocked);
    }

    /// <summary>Reads the saved round-off (on or off, its step, its direction) and puts the choices back to it.</summary>
    public void Reload()
    {
        RebuildSteps();
        savedEnabled = settings.Effective(SettingsCatalog.RoundOffEnabled, scope).Value;
        savedStep = settings.Effective(SettingsCatalog.DocumentRoundOffStep, scope).Value;
        SettleStepChoice();
        stepCurrent = stepSavedToken;
        directionSaved = settings.Effective(SettingsCatalog.DocumentRoundOffDirection, scope).Value;
        directionCurrent = directionSaved;
    }

    /// <summary>
    /// What a save writes: "none" turns round-off off; any other step writes the step and turns
    /// round-off on when it was off; the direction is written only while a step is chosen.
    /// </summary>
    private List<PendingChange> Changes()
    {
        var changes = new List<PendingChange>();
        if (IsStepPending)
        {
            var chosen = stepCurrent;
            if (chosen == NoneToken)
            {
                changes.Add(new PendingChange(SettingsCatalog.RoundOffEnabled, SettingValue.FromFlag(false), null,
                    () => { savedEnabled = false; SettleStepChoice(); }));
            }
            else
            {
                changes.Add(new PendingChange(SettingsCatalog.DocumentRoundOffStep, SettingValue.FromText(chosen),
                    SetupBusinessStringKeys.RoundApplyOn, () => { savedStep = chosen; SettleStepChoice(); }));
                if (!savedEnabled)
                {
                    changes.Add(new PendingChange(SettingsCatalog.RoundOffEnabled, SettingValue.FromFlag(true),
                        SetupBusinessStringKeys.RoundApplyOn, () => { savedEnabled = true; SettleStepChoice(); }));
                }
            }
        }

        if (IsDirectionPending && ShowsDirection)
        {
            var direction = directionCurrent;
            ResourceKey? line = direction switch
            {
                ChangeRoundingSettings.DirectionDownToken => SetupBusinessStringKeys.RoundApplyDown,
                ChangeRoundingSettings.DirectionUpToken => SetupBusinessStringKeys.RoundApplyUp,
                _ => null,
            };
            changes.Add(new PendingChange(SettingsCatalog.DocumentRoundOffDirection, SettingValue.FromText(direction),
                line, () => directionSaved = direction));
        }

        return changes;
    }

    private void RebuildSteps()
    {
        // "None" and the five-step are left out of the menu. A step whose size does not fit
        // the active currency's minor units is omitted, so the till's rounding is exact.
        steps = Enum.GetValues<RoundOffStep>()
            .Where(step => step is not (RoundOffStep.None or RoundOffStep.FivePence))
            .Where(step => RoundOffSteps.FitsCurrency(step, formatter.Profile.Currency))
            .OrderBy(RoundOffSteps.Size)
            .ToDictionary(ChangeRoundingSettings.TokenFor, step => step, StringComparer.Ordinal);
    }

    /// <summary>The menu key this sale setting reads today: its own token, or <c>none</c> when off.</summary>
    private void SettleStepChoice() =>
        stepSavedToken = savedEnabled && steps.ContainsKey(savedStep) ? savedStep : NoneToken;

    /// <summary>
    /// A step's display name: the formatter's own rendering of its size with the active
    /// currency's marker, so a Libyan till reads in dinar and the two views cannot drift.
    /// </summary>
    private string StepName(decimal size)
    {
        // Three decimal places leave room for currencies with three minor digits.
        string number = formatter.Number(size, 3);
        MoneyAffix affix = MoneyAffix.From(formatter);
        if (affix.ShowBefore)
        {
            return affix.Text + " " + number;
        }

        // With no marker on either side the number stands alone.
        return affix.ShowAfter ? number + " " + affix.Text : number;
    }

    /// <summary>One pending change: the governed definition, the value to write, the odometer line, and the shell field to settle after a save.</summary>
    private sealed record PendingChange(
        SettingDefinition Definition,
        SettingValue Value,
        ResourceKey? Line,
        Action Commit);
}
