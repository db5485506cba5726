using Avalonia.Controls;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One acceptable country, named by the workflow and identified by its stored code.
/// </summary>
/// <remarks>
/// The code is what is ever stored, and it is language-independent. The name is display only and is
/// composed from the presets file, which is where a new market's words belong.
/// </remarks>
public sealed record CountryChoiceViewModel(string Code, string Name);

/// <summary>
/// The Country field as a complete two-step setting.
/// </summary>
/// <remarks>
/// Choosing shows what would change and what would not. Confirming is what changes receipt
/// numbering, invoice-date style and currency together, through <see cref="ChangeBusinessCountryOperation"/>.
/// The two halves of an invoice cannot disagree through this, because separate editors for them
/// is exactly the invoice with banking in one country and numbering from another.
///
/// Reversible through one extra step, which is why this is not named as an exception: going back the way it
/// came is the same guarded change with the remembered currency, and the undo is the one place that pays that
/// extra step rather than the field's everyday options.
/// </remarks>
public sealed class CountrySettingViewModel : TalroVia.Presentation.ViewModels.LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly ChangeBusinessCountryOperation operation;
    private readonly BusinessCountryPlanner planner;
    private readonly CountryPresets presets;
    private readonly SettingsService settings;
    private readonly Func<UserActor?> actor;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly INotifier? notifier;

    /// <summary>
    /// The country code as stored, re-read after every confirm; CanChange and the selection both
    /// compare against it.
    /// </summary>
    private string held = string.Empty;
    private CountryChoiceViewModel? selected;
    /// <summary>
    /// Only ChangeAsync sets this to a plan, and every selection change, cancel or confirm clears
    /// it, so a plan never outlives the choice it was made for.
    /// </summary>
    private BusinessCountryPlan? pending;

    public CountrySettingViewModel(
        ILocaliser localiser,
        ChangeBusinessCountryOperation operation,
        BusinessCountryPlanner planner,
        CountryPresets presets,
        SettingsService settings,
        Func<UserActor?> actor,
        IWriteOwnershipQuery? writeOwnership = null,
        INotifier? notifier = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(planner);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(actor);

        this.localiser = localiser;
        this.operation = operation;
        this.planner = planner;
        this.presets = presets;
        this.settings = settings;
        this.actor = actor;
        this.writeOwnership = writeOwnership;
        this.notifier = notifier;

        // Read before Choices, because Choices needs it to insert a stored country that is no
        // longer listed.
        held = Held();
        Countries = Choices();
        // Null when the stored code is neither listed nor found in the presets; CanChange stays
        // false until something is picked.
        selected = Countries.FirstOrDefault(choice => choice.Code == held);
        Resolve();
    }

    /// <summary>Whether the setting matches the current filter.</summary>
    public bool IsVisible { get; private set; } = true;

    public IReadOnlyList<CountryChoiceViewModel> Countries { get; private set; }

    public CountryChoiceViewModel? Selected
    {
        get => selected;
        set
        {
            // A null from the list control is ignored, so the field never goes back to having no
            // choice.
            if (value is null) return;
            selected = value;
            Notify(nameof(Selected));
            Notify(nameof(CanChange));
            // A new pick drops any plan shown for the old one, so the review never describes a
            // country other than the one selected.
            SetPending(null);
        }
    }

    /// <summary>
    /// Ordinal, because codes are stored identifiers and not display text.
    /// </summary>
    public bool CanChange => selected is not null && !string.Equals(selected.Code, held, StringComparison.Ordinal);

    public string Label { get; private set; } = string.Empty;

    public string Explanation { get; private set; } = string.Empty;

    public string ChangeLabel { get; private set; } = string.Empty;

    public string ConfirmLabel { get; private set; } = string.Empty;

    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>What would change if this were confirmed, or empty before a plan exists.</summary>
    public string FormatsText { get; private set; } = string.Empty;

    /// <summary>What would become of the currency, which can change or be kept.</summary>
    public string CurrencyText { get; private set; } = string.Empty;

    /// <summary>Set apart so the caller can collapse the line without testing its wording.</summary>
    public bool HasCurrencyText => CurrencyText.Length > 0;

    /// <summary>A plan is waiting on its confirmation, rather than merely on the list of countries.</summary>
    public bool AwaitingConfirmation => pending is not null;

    public string Status { get; private set; } = string.Empty;

    public bool HasStatus => Status.Length > 0;

    /// <summary>The plan behind the confirmation shown, for the host that opens the consequence dialog.</summary>
    public BusinessCountryPlan? PendingPlan => pending;

    public bool ApplyFilter(string query)
    {
        // An empty query always shows the setting; otherwise it is matched against the localised
        // label and explanation, ignoring case.
        IsVisible = query.Length == 0
            || Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || Explanation.Contains(query, StringComparison.CurrentCultureIgnoreCase);
        Notify(nameof(IsVisible));
        return IsVisible;
    }

    /// <summary>Shows what would change, but changes nothing until <see cref="ConfirmAsync"/>.</summary>
    public async Task<bool> ChangeAsync()
    {
        // Copied first, so a selection change during the await cannot swap the code the plan is
        // made for.
        var pick = selected;
        if (pick is null)
        {
            return false;
        }

        var code = pick.Code;

        // Reading the plan reads the currency settings, which database work may not do on the UI thread.
        var plan = await Task.Run(() => planner.Plan(code));
        if (plan is null)
        {
            // Reachable in a second window once the list disagrees with the catalogue, and it must say
            // that. Silence here would recreate exactly the failure the mismatch test names.
            SetPending(null);
            SetStatus(localiser.Text(SettingsStringKeys.CountryNotListed));
            return false;
        }

        // Clears an earlier "not listed" message before the review is shown.
        SetStatus(string.Empty);
        SetPending(plan);
        return true;
    }

    /// <summary>Applies the reviewed change, and asks again of the decision that was made.</summary>
    /// <returns>The verdict, or <see langword="null"/> when nothing was applied at all.</returns>
    public async Task<BusinessCountryVerdict?> ConfirmAsync(CancellationToken cancellationToken = default)
    {
        // Taken and then cleared before any await, so a second press finds nothing pending and
        // returns null instead of applying twice.
        var plan = pending;
        if (plan is null)
        {
            return null;
        }

        SetPending(null);

        var user = actor();
        // No signed-in user is shown as a permission refusal, and nothing is applied.
        if (user is null)
        {
            SetStatus(localiser.Text(SettingsStringKeys.RefusedPermission));
            return null;
        }

        var guarded = await operation.InvokeAsync(
            user,
            new BusinessCountryChange(plan.Preset.Code, plan.ResultingCurrency, ConsequenceAccepted: true),
            cancellationToken);

        switch (guarded.Verdict)
        {
            case GuardVerdict.NotCoordinator:
                // A receipt number and an invoice date cannot be split across two machines, and currency
                // is part of the same answer — so all three come together under whoever holds the key.
                SetStatus(CoordinatorSentence.For(writeOwnership?.Read() ?? CoordinatorStanding.Solo, localiser));
                return null;
            case GuardVerdict.LicenceLocked:
                // Locked outranks the permission sentence, exactly as for security authority. Coordinating
                // completes a change that another machine can be holding half of, so it must not be offered
                // while the sign-in that could begin it is closed.
                SetStatus(localiser.Text(AccessStringKeys.LockedBackOffice));
                return null;
            // Every verdict other than the three named is shown as a permission refusal.
            case not GuardVerdict.Executed:
                SetStatus(localiser.Text(SettingsStringKeys.RefusedPermission));
                return null;
        }

        var verdict = guarded.Result.Verdict;
        // Verdicts not matched here fall to the "incomplete" text instead of showing nothing.
        var text = verdict switch
        {
            BusinessCountryVerdict.Applied when plan.CurrencyChanges =>
                localiser.Text(SettingsStringKeys.CountryAppliedWithCurrency, Values(plan)),
            BusinessCountryVerdict.Applied => localiser.Text(SettingsStringKeys.CountryApplied, Values(plan)),
            BusinessCountryVerdict.NotListed => localiser.Text(SettingsStringKeys.CountryNotListed),
            BusinessCountryVerdict.PlanChanged => localiser.Text(SettingsStringKeys.CountryPlanChanged),
            BusinessCountryVerdict.CurrencyCannotBeRescaled => localiser.Text(SettingsStringKeys.CountryCannotRescale),
            _ => localiser.Text(SettingsStringKeys.CountryIncomplete),
        };

        // Without a notifier, or when not applied, the text stays in Status, so the outcome is
        // still shown somewhere.
        if (verdict == BusinessCountryVerdict.Applied && notifier is not null)
        {
            // A time-boxed publication, so it leaves its way of being seen — the same rule the sale's own
            // recoveries follow — rather than sitting here as words that nobody asked to keep.
            notifier.Info(text);
            SetStatus(string.Empty);
        }
        else
        {
            SetStatus(text);
        }

        // What the store now says, so the next choice starts from it rather than from a countries list
        // that may now name this country twice once a house preset exists and was not what was changed.
        held = Held();

        // Searched only in the list built by the constructor; a code not in it leaves the
        // selection as it is.
        var stillListed = Countries.FirstOrDefault(choice => choice.Code == held);
        if (stillListed is not null)
        {
            selected = stillListed;
            Notify(nameof(Selected));
            Notify(nameof(CanChange));
        }

        return verdict;
    }

    public void Cancel()
    {
        SetPending(null);

        // Goes back to the stored country when it is listed, otherwise keeps the current pick so
        // Selected does not become null.
        selected = Countries.FirstOrDefault(choice => choice.Code == held) ?? selected;
        Notify(nameof(Selected));
        Notify(nameof(CanChange));
    }

    protected override void Resolve()
    {
        Label = localiser.Text(SettingsStringKeys.Label(SettingsCatalog.BusinessCountry));
        Explanation = localiser.Text(SettingsStringKeys.Explanation(SettingsCatalog.BusinessCountry));
        ChangeLabel = localiser.Text(SettingsStringKeys.CountryChange);
        ConfirmLabel = localiser.Text(SettingsStringKeys.CountryConfirm);
        CancelLabel = localiser.Text(SettingsStringKeys.CountryCancel);
        // Regenerates the review text in the new language while a plan is pending.
        Compose();
    }

    /// <summary>
    /// Shared by the review and the outcome messages, so both name the same country and currencies.
    /// </summary>
    private static Dictionary<string, string> Values(BusinessCountryPlan plan) =>
        new(StringComparer.Ordinal)
        {
            ["country"] = plan.Preset.Name,
            ["from"] = plan.CurrentCurrency.Code,
            ["to"] = plan.Preset.CurrencyCode,
        };

    /// <summary>The stored country, which is what the list and the Undo direction are both read from.</summary>
    private string Held() =>
        settings.StoredAt(new SettingKey(
            SettingsCatalog.BusinessCountry.Id, SettingScope.Business, Guid.Empty))?.AsText()
        ?? SettingsCatalog.BusinessCountry.Default;

    private List<CountryChoiceViewModel> Choices()
    {
        var choices = presets.Listed
            .Select(preset => new CountryChoiceViewModel(preset.Code, preset.Name))
            .ToList();

        // A country whose catalogue entry was removed is held and not listed, so without this the field would
        // display the default while the rescale still ran against the real one. Inserting it keeps the
        // comparison above honest: a changeover away from such a country is offered, and offered against the
        // entry that actually defines it, which is what the rescale reads.
        if (choices.All(choice => choice.Code != held))
        {
            var stored = presets.Find(held);
            if (stored is not null)
            {
                // Placed first, so it is the entry selected at start.
                choices.Insert(0, new CountryChoiceViewModel(stored.Code, stored.Name));
            }
        }

        return choices;
    }

    private void Compose()
    {
        var plan = pending;
        if (plan is null)
        {
            // With no plan, both lines are empty, and HasCurrencyText lets the caller collapse the
            // currency line.
            FormatsText = CurrencyText = string.Empty;
            return;
        }

        FormatsText = localiser.Text(SettingsStringKeys.CountryFormats, Values(plan));
        // Empty when the plan neither changes nor keeps the currency.
        CurrencyText = plan.CurrencyChanges
            ? localiser.Text(SettingsStringKeys.CountryCurrencyChanges, Values(plan))
            : plan.CurrencyKept
                ? localiser.Text(SettingsStringKeys.CountryCurrencyKept, Values(plan))
                : string.Empty;
    }

    private void SetPending(BusinessCountryPlan? plan)
    {
        pending = plan;
        // Compose runs before the notifications, so bindings read text that matches the new plan.
        Compose();
        Notify(nameof(FormatsText));
        Notify(nameof(CurrencyText));
        Notify(nameof(HasCurrencyText));
        Notify(nameof(AwaitingConfirmation));
    }

    private void SetStatus(string status)
    {
        Status = status;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }
}
