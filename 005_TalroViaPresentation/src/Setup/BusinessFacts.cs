/*
 * Holds an editable copy of the business's tax numbers, drug licence, pharmacist details, time
 * zone, day start and tax status, compares it with what is stored, and writes the changed facts
 * back through the settings administration. The constructor and Reload read every fact from
 * SettingsService into a baseline dictionary. IsPending compares the boxes and choices with that
 * baseline, and ApplyAsync sends only the pending facts, then reloads. Changing the time zone, day
 * start or tax status raises AskRequested with the previous value; the host answers with Accept,
 * which marks the id as accepted for the next apply, or with Revert, which puts the previous value
 * back.
 */
using System.Globalization;

using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Input;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>The business's registration, licence and day facts, with the questions asked before
/// they are applied.</summary>
public sealed partial class BusinessFacts
{
    /// <summary>
    /// The stored value is compared with TaxToken's "registered" or "not_registered";
    /// ChargesSalesTax is true only for "registered".
    /// </summary>
    public const string TaxStatusId = "tax.registration_status";

    /// <summary>Whether sales tax is asked about, decided by country.</summary>
    public static bool AsksForSalesTax(string country) =>
        string.Equals(country, "PK", StringComparison.Ordinal);
    /// <summary>
    /// Ids whose change through Choose raises AskRequested; in ApplyAsync their Accept state
    /// becomes consequenceAccepted.
    /// </summary>
    private static readonly string[] AskingIds =
    ["business.timezone", "business.day_boundary_minutes", "tax.registration_status"];
    /// <summary>
    /// The ids PendingCount counts; IsPending answers false for any other id.
    /// </summary>
    private static readonly string[] OwnedIds =
    [
        "business.tax_registration_number", "business.sales_tax_number",
        "business.drug_licence_number", "business.pharmacist_name",
        "business.pharmacist_registration_number", "business.timezone",
        "business.day_boundary_minutes", "tax.registration_status"
    ];

    private readonly ILocaliser localiser;
    private readonly SettingsService settings;
    private readonly SettingsAdministration administration;
    /// <summary>
    /// Called on each use, so permission checks and each apply look up the signed-in actor anew.
    /// </summary>
    private readonly Func<UserActor?> actor;
    private readonly SettingScopeContext context;

    /// <summary>
    /// When no delegate is given the default returns true, so TargetOf stores every fact at
    /// business scope.
    /// </summary>
    private readonly Func<bool> everyBranchSetHere;
    /// <summary>
    /// Stored values by setting id, as last read by Reload; IsPending compares against them, and a
    /// ConfirmationRequired answer sends one as Previous.
    /// </summary>
    private readonly Dictionary<string, string> baseline = new(StringComparer.Ordinal);
    /// <summary>
    /// An acceptance is removed whenever that id's value changes again, on Revert, and on every
    /// Reload, so it only covers the value it was given for.
    /// </summary>
    private readonly HashSet<string> accepted = new(StringComparer.Ordinal);

    /// <summary>
    /// The choice values live here rather than in the fields; timeZone and dayStart use the same
    /// text form as the baseline, with day start as invariant minutes.
    /// </summary>
    private bool chargesSalesTax;
    private bool mayChangeTax;
    private string timeZone = string.Empty;
    private string dayStart = string.Empty;

    /// <summary>
    /// The facts as stored for the business's country: its tax number with the country's own rule
    /// and label, the sales-tax number where the country asks for it, the drug licence worded by
    /// the country's authority, and the business day's time zone and start.
    /// </summary>
    /// <param name="everyBranchSetHere">True when these facts hold for every branch, so they are
    /// stored for the business; false stores a branch-level fact for this branch alone.</param>
    public BusinessFacts(
        ILocaliser localiser,
        SettingsService settings,
        SettingsAdministration administration,
        Func<UserActor?> actor,
        SettingScopeContext context,
        CountryPresets presets,
        Func<bool>? everyBranchSetHere = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(presets);
        this.localiser = localiser;
        this.settings = settings;
        this.administration = administration;
        this.actor = actor;
        this.context = context;
        this.everyBranchSetHere = everyBranchSetHere ?? (() => true);

        // The country is read once, so the rule, labels, zones and money text follow the country
        // as it was at construction.
        var country = settings.Effective(SettingsCatalog.BusinessCountry, context).Value;
        var preset = presets.Find(country);
        TaxLabel = preset?.TaxRegistration?.Label;
        // A preset with its own tax registration gets that rule; otherwise, and when no preset
        // exists, the generic tax-number rule applies.
        TaxNumber = new InputField(preset?.TaxRegistration is { } tax ? new TaxRegistrationRule(tax) : InputRules.For(InputKind.TaxNumber), localiser);
        ShowsSalesTax = AsksForSalesTax(country);
        SalesTaxNumber = new InputField(InputRules.For(InputKind.Strn), localiser);
        LicenceWording = DrugLicencePreset.For(country);
        DrugLicenceNumber = new InputField(InputRules.For(InputKind.Code), localiser);
        PharmacistName = new InputField(InputRules.For(InputKind.PersonName), localiser);
        PharmacistRegistrationNumber = new InputField(InputRules.For(InputKind.Code), localiser);
        // With no preset the zone list is empty.
        ZoneChoices = preset?.TimeZones ?? [];
        // The is var pattern always matches; it only names the preview so the caption, currency
        // name, code in brackets, then a price sample, can be built inline.
        MoneyText = preset is null
            ? string.Empty
            : CountryPreview.For(preset, DateOnly.FromDateTime(DateTime.Today)) is var money
                ? $"{money.CurrencyName} ({money.CurrencyCode}) · {money.PriceSample}"
                : string.Empty;
        // Both fields read and write the backing strings through delegates, so a selection made in
        // the view passes through Choose and its ask.
        TimeZone = new ChoiceField(() => timeZone, value => Choose("business.timezone", ref timeZone, value));
        // The twelve-hour flag comes from the preset and is false when there is none.
        DayStart = new DayStartField(() => dayStart, value => Choose("business.day_boundary_minutes", ref dayStart, value),
            () => preset?.TwelveHourClock ?? false);
        // Only the typed boxes raise Edited here; the choices raise it from Choose and the tax
        // switch from its setter.
        foreach (var field in new[] { TaxNumber, SalesTaxNumber, DrugLicenceNumber, PharmacistName, PharmacistRegistrationNumber })
        {
            field.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName == nameof(InputField.Text)) Edited?.Invoke(this, EventArgs.Empty);
            };
        }

        // Only RefreshPermission rereads this after construction.
        mayChangeTax = MayChangeTaxNow();
        Reload(resetTypedFacts: true);
    }

    public InputField TaxNumber { get; }
    public string? TaxLabel { get; }
    public InputField SalesTaxNumber { get; }
    public bool ShowsSalesTax { get; }
    public DrugLicencePreset LicenceWording { get; }
    public InputField DrugLicenceNumber { get; }
    public InputField PharmacistName { get; }
    public InputField PharmacistRegistrationNumber { get; }
    public ChoiceField TimeZone { get; }
    public DayStartField DayStart { get; }
    /// <summary>False for an actor that does not hold <see cref="Permissions.SettingsTax"/>.</summary>
    public bool MayChangeTax => mayChangeTax;
    public bool ChargesSalesTax
    {
        get => chargesSalesTax;
        set
        {
            // With an unchanged value or without the tax permission the set does nothing, so
            // neither Edited nor an ask fires.
            if (chargesSalesTax == value || !mayChangeTax) return;
            var previous = chargesSalesTax;
            chargesSalesTax = value;
            // A new status needs a fresh acceptance before ApplyAsync sends it as accepted.
            accepted.Remove(TaxStatusId);
            Edited?.Invoke(this, EventArgs.Empty);
            // The old token travels in the ask so Revert can restore it.
            AskRequested?.Invoke(this, new BusinessFactAsk(TaxStatusId, TaxToken(previous)));
        }
    }
    public string MoneyText { get; }
    /// <summary>
    /// Null until the first apply; ApplyAsync empties it before sending anything.
    /// </summary>
    public string? RefusalNote { get; private set; }

    public event EventHandler<BusinessFactAsk>? AskRequested;
    public event EventHandler? Edited;

    private IReadOnlyList<string> ZoneChoices { get; }

    /// <summary>
    /// A hidden sales-tax box never counts, and the tax status counts only for an actor who may
    /// change it. Boxes are compared in Normal form, so trailing spaces alone do not make a box
    /// pending.
    /// </summary>
    public bool IsPending(string id) => id switch
    {
        "business.tax_registration_number" => !string.Equals(Normal(TaxNumber), Was(id), StringComparison.Ordinal),
        "business.sales_tax_number" => ShowsSalesTax && !string.Equals(Normal(SalesTaxNumber), Was(id), StringComparison.Ordinal),
        "business.drug_licence_number" => !string.Equals(Normal(DrugLicenceNumber), Was(id), StringComparison.Ordinal),
        "business.pharmacist_name" => !string.Equals(Normal(PharmacistName), Was(id), StringComparison.Ordinal),
        "business.pharmacist_registration_number" => !string.Equals(Normal(PharmacistRegistrationNumber), Was(id), StringComparison.Ordinal),
        "business.timezone" => !string.Equals(timeZone, Was(id), StringComparison.Ordinal),
        "business.day_boundary_minutes" => !string.Equals(dayStart, Was(id), StringComparison.Ordinal),
        TaxStatusId => mayChangeTax && !string.Equals(TaxToken(chargesSalesTax), Was(id), StringComparison.Ordinal),
        _ => false
    };

    /// <summary>Filled differently from the shipped default.</summary>
    public bool DiffersFromShipped(string id) => id switch
    {
        "business.timezone" => !string.Equals(timeZone, SettingsCatalog.BusinessTimeZoneId.Default, StringComparison.Ordinal),
        "business.day_boundary_minutes" => !string.Equals(dayStart, SettingsCatalog.BusinessDayBoundaryMinutes.Default.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal),
        TaxStatusId => !string.Equals(TaxToken(chargesSalesTax), SettingsCatalog.TaxRegistrationStatus.Default, StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// For example, a changed time zone and pharmacist name give 2.
    /// </summary>
    public int PendingCount => OwnedIds.Count(IsPending);

    /// <summary>
    /// Each reset goes through the same setter a user edit uses, so it raises Edited and, for
    /// asking ids, an ask.
    /// </summary>
    public void ResetOne(string id)
    {
        switch (id)
        {
            case "business.timezone":
                // When the preset's zones lack the shipped zone id, FirstOrDefault finds no
                // option.
                TimeZone.Selected = TimeZone.Options.FirstOrDefault(option => option.Value == SettingsCatalog.BusinessTimeZoneId.Default);
                break;
            case "business.day_boundary_minutes":
                // Converts the default minutes to a time of day; for example, 360 would be 06:00.
                DayStart.Value = TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(SettingsCatalog.BusinessDayBoundaryMinutes.Default));
                break;
            // Goes through the ChargesSalesTax setter, so without the tax permission nothing
            // changes.
            case TaxStatusId:
                // The shipped status.
                ChargesSalesTax = string.Equals(
                    SettingsCatalog.TaxRegistrationStatus.Default, "registered", StringComparison.Ordinal);
                break;
        }
    }

    /// <summary>
    /// Clearing the messages matters because Reload's Put leaves any box that has a message
    /// untouched.
    /// </summary>
    public void Discard(bool leaving = false)
    {
        // Typed facts keep what was entered; only the baseline and choices are reread. A leave
        // whose edits are discarded takes the stored text back too, so the page can be left.
        if (leaving) foreach (var field in new[] { TaxNumber, SalesTaxNumber, DrugLicenceNumber, PharmacistName, PharmacistRegistrationNumber }) field.ClearMessage();
        Reload(resetTypedFacts: leaving);
        // Raised even when nothing changed, so the host recounts after every discard.
        Edited?.Invoke(this, EventArgs.Empty);
    }

    public void RefreshPermission() => mayChangeTax = MayChangeTaxNow();
    public void Relocalise() => FillChoices();
    /// <summary>
    /// Read by ApplyAsync only for the time zone, day start and tax status.
    /// </summary>
    public void Accept(string id) => accepted.Add(id);

    /// <summary>An answer the manager took back.</summary>
    public void Revert(BusinessFactAsk ask)
    {
        ArgumentNullException.ThrowIfNull(ask);
        // The backing values are set directly, so the tax permission check, Choose and a fresh ask
        // are all bypassed.
        switch (ask.SettingId)
        {
            case "business.timezone": timeZone = ask.Previous; TimeZone.Reselect(); break;
            case "business.day_boundary_minutes": dayStart = ask.Previous; DayStart.Reselect(); break;
            case TaxStatusId: chargesSalesTax = string.Equals(ask.Previous, "registered", StringComparison.Ordinal); break;
        }
        accepted.Remove(ask.SettingId);
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <param name="cancellationToken">Stops waiting on the settings service.</param>
    public async Task<(int Applied, int Refused, bool LoginExpired, bool LicenceLocked)> ApplyAsync(CancellationToken cancellationToken = default)
    {
        // Cleared so a refusal from an earlier apply is not shown again.
        RefusalNote = string.Empty;
        var who = actor();
        // With no actor nothing is sent: every pending fact counts as refused and LoginExpired is
        // set.
        if (who is null) return (0, PendingCount, true, false);

        // These counters are captured and updated by the local Set function.
        var applied = 0; var refused = 0; var denied = 0; var licenceLocked = false;

        // A field whose text refuses is left unchanged, its message put on it: putting something in
        // replaces what was there, and losing a number one could not reread is worse than keeping the old.
        if (IsPending("business.tax_registration_number"))
        {
            // A blocking check counts as refused without a call, and not as denied. Passing tax
            // numbers are sent trimmed with consequenceAccepted true, whereas the other texts are
            // sent in Normal form.
            if (TaxNumber.Check().Blocks) refused++;
            else await Set(SettingsCatalog.BusinessTaxRegistrationNumber, SettingValue.FromText(TaxNumber.Text.Trim()), consequenceAccepted: true).ConfigureAwait(true);
        }
        if (IsPending("business.sales_tax_number"))
        {
            if (SalesTaxNumber.Check().Blocks) refused++;
            else await Set(SettingsCatalog.BusinessSalesTaxNumber, SettingValue.FromText(SalesTaxNumber.Text.Trim()), consequenceAccepted: true).ConfigureAwait(true);
        }
        // These three are sent with consequenceAccepted false, so a ConfirmationRequired verdict
        // reaches Set's ask branch.
        if (IsPending("business.drug_licence_number"))
            await Set(SettingsCatalog.BusinessDrugLicenceNumber, SettingValue.FromText(Normal(DrugLicenceNumber)), consequenceAccepted: false).ConfigureAwait(true);
        if (IsPending("business.pharmacist_name"))
            await Set(SettingsCatalog.BusinessPharmacistName, SettingValue.FromText(Normal(PharmacistName)), consequenceAccepted: false).ConfigureAwait(true);
        if (IsPending("business.pharmacist_registration_number"))
            await Set(SettingsCatalog.BusinessPharmacistRegistrationNumber, SettingValue.FromText(Normal(PharmacistRegistrationNumber)), consequenceAccepted: false).ConfigureAwait(true);
        if (IsPending("business.timezone"))
            await Set(SettingsCatalog.BusinessTimeZoneId, SettingValue.FromText(timeZone), accepted.Contains("business.timezone")).ConfigureAwait(true);
        // A day start that does not parse as an integer is not sent and counts as neither applied
        // nor refused.
        if (IsPending("business.day_boundary_minutes") && long.TryParse(dayStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
            await Set(SettingsCatalog.BusinessDayBoundaryMinutes, SettingValue.FromNumber(minutes), accepted.Contains("business.day_boundary_minutes")).ConfigureAwait(true);
        if (IsPending(TaxStatusId))
            await Set(SettingsCatalog.TaxRegistrationStatus, SettingValue.FromText(TaxToken(chargesSalesTax)), accepted.Contains(TaxStatusId)).ConfigureAwait(true);

        // When a tax box holds a message the boxes are reset: Put skips the boxes with messages,
        // so refused text stays for correcting while the others take the stored text.
        var keepOpen = TaxNumber.HasMessage || SalesTaxNumber.HasMessage;
        var note = RefusalNote;
        Reload(resetTypedFacts: keepOpen);
        RefusalNote = note;
        // LoginExpired needs every refusal to be a denial. For example, two denials give true, but
        // one blocked tax number plus one denial gives refused 2, denied 1, so false. A failed
        // call is counted in neither.
        return (applied, refused, LoginExpired: refused > 0 && denied == refused, LicenceLocked: licenceLocked);

        async Task Set(SettingDefinition definition, SettingValue value, bool consequenceAccepted)
        {
            try
            {
                // TargetOf decides whether the fact is stored for the business or for the branch.
                var (scope, scopeUid) = TargetOf(definition);
                // ConfigureAwait(true) resumes on the captured context, where the counters, fields
                // and events are updated.
                var guarded = await administration.ChangeAsync(who,
                    new SettingChange(definition.Id, scope, scopeUid, value, consequenceAccepted), cancellationToken).ConfigureAwait(true);
                if (guarded.Verdict != GuardVerdict.Executed)
                {
                    refused++;
                    // A refusal for the signed-in actor counts towards a login that no longer holds;
                    // a licence lock is reported through its flag.
                    if (guarded.Verdict == GuardVerdict.PermissionDenied) denied++;
                    if (guarded.Verdict == GuardVerdict.LicenceLocked) licenceLocked = true;
                    RefusalNote = localiser.Text(SettingsStringKeys.RefusedOther);
                }
                else if (guarded.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
                {
                    // The acceptance recorded here is cleared again by the Reload that follows.
                    applied++;
                    accepted.Add(definition.Id);
                }
                else
                {
                    refused++;
                    // A confirmation request becomes an ask carrying the baseline value, not a
                    // refusal note.
                    if (guarded.Result.Verdict == SettingChangeVerdict.ConfirmationRequired) AskRequested?.Invoke(this, new BusinessFactAsk(definition.Id, Was(definition.Id)));
                    else RefusalNote = RefusalSentence(guarded.Result.Verdict);
                }
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // The store could not be reached: the answer is unknown, and it is said to be
                // unknown rather than counted as a refusal.
                RefusalNote = localiser.Text(SettingsStringKeys.RefusedOther);
            }
        }
    }

    /// <summary>
    /// Reads the stored facts as the new baseline and puts the choices back to it. With
    /// <paramref name="resetTypedFacts"/> the typed boxes take the stored text too, except a box
    /// still showing a refusal, which keeps what was typed so it can be corrected.
    /// </summary>
    private void Reload(bool resetTypedFacts)
    {
        // Every owned id is reread, so a fact written through another scope shows here as its
        // effective value.
        baseline.Clear();
        baseline["business.tax_registration_number"] = settings.Effective(SettingsCatalog.BusinessTaxRegistrationNumber, context).Value;
        baseline["business.sales_tax_number"] = settings.Effective(SettingsCatalog.BusinessSalesTaxNumber, context).Value;
        baseline["business.drug_licence_number"] = settings.Effective(SettingsCatalog.BusinessDrugLicenceNumber, context).Value;
        baseline["business.pharmacist_name"] = settings.Effective(SettingsCatalog.BusinessPharmacistName, context).Value;
        baseline["business.pharmacist_registration_number"] = settings.Effective(SettingsCatalog.BusinessPharmacistRegistrationNumber, context).Value;
        baseline["business.timezone"] = settings.Effective(SettingsCatalog.BusinessTimeZoneId, context).Value;
        // Stored as invariant text so it compares directly with dayStart.
        baseline["business.day_boundary_minutes"] = settings.Effective(SettingsCatalog.BusinessDayBoundaryMinutes, context).Value.ToString(CultureInfo.InvariantCulture);
        baseline[TaxStatusId] = settings.Effective(SettingsCatalog.TaxRegistrationStatus, context).Value;

        timeZone = Was("business.timezone");
        dayStart = Was("business.day_boundary_minutes");
        // Any stored value other than "registered" reads as not charging.
        chargesSalesTax = string.Equals(Was(TaxStatusId), "registered", StringComparison.Ordinal);
        // Acceptances given before the reload belong to values that may no longer be current.
        accepted.Clear();
        if (resetTypedFacts)
        {
            Put(TaxNumber, "business.tax_registration_number");
            Put(SalesTaxNumber, "business.sales_tax_number");
            Put(DrugLicenceNumber, "business.drug_licence_number");
            Put(PharmacistName, "business.pharmacist_name");
            Put(PharmacistRegistrationNumber, "business.pharmacist_registration_number");
        }

        // The options are rebuilt before Reselect, so the fields select from the current list.
        FillChoices();
        TimeZone.Reselect();
        DayStart.Reselect();

        void Put(InputField field, string id)
        {
            // A box showing a refusal keeps what was typed.
            if (field.HasMessage) return;
            field.Text = Was(id);
        }
    }

    /// <summary>
    /// Where a fact is stored: for the whole business, or for this branch when the facts are not
    /// shared by every branch and the setting may be held per branch.
    /// </summary>
    private (SettingScope Scope, Guid ScopeUid) TargetOf(SettingDefinition definition) =>
        !everyBranchSetHere() && definition.NarrowestScope >= SettingScope.Branch
            ? (SettingScope.Branch, context.BranchUid)
            : (SettingScope.Business, Guid.Empty);

    /// <summary>The refusal in words a cashier or a pharmacist can act on.</summary>
    private string RefusalSentence(SettingChangeVerdict verdict) => localiser.Text(verdict switch
    {
        SettingChangeVerdict.BackupRequired => SettingsStringKeys.BackupRequired,
        SettingChangeVerdict.LockedByHistory => SettingsStringKeys.LockedByHistory,
        SettingChangeVerdict.ConfirmationRequired => SettingsStringKeys.ConfirmationRequired,
        SettingChangeVerdict.ValueRejected => SettingsStringKeys.ValueRejected,
        SettingChangeVerdict.WrongKind => SettingsStringKeys.WrongKind,
        _ => SettingsStringKeys.RefusedOther
    });

    /// <summary>
    /// ref lets one helper update whichever backing string the field uses.
    /// </summary>
    private void Choose(string id, ref string field, string value)
    {
        // Re-selecting the same value raises nothing.
        if (string.Equals(field, value, StringComparison.Ordinal)) return;
        var previous = field;
        field = value;
        accepted.Remove(id);
        Edited?.Invoke(this, EventArgs.Empty);
        if (Array.IndexOf(AskingIds, id) >= 0) AskRequested?.Invoke(this, new BusinessFactAsk(id, previous));
    }

    private static string TaxToken(bool charges) => charges ? "registered" : "not_registered";

    /// <summary>
    /// No actor means no permission.
    /// </summary>
    private bool MayChangeTaxNow() => actor()?.Permissions.Has(Permissions.SettingsTax) ?? false;

    private void FillChoices()
    {
        var zones = new List<(string Value, string Label, string Meaning)>();
        // Each zone id serves as both value and label, with an empty meaning.
        zones.AddRange(ZoneChoices.Select(zone => (zone, zone, string.Empty)));
        TimeZone.Sync(zones);
        DayStart.Refresh();
    }

    /// <summary>
    /// The rule's normal form, trimmed; IsPending compares it and ApplyAsync stores it.
    /// </summary>
    private static string Normal(InputField field) => field.Rule.Normalise(field.Text).Trim();
    /// <summary>
    /// An id missing from the baseline reads as an empty string.
    /// </summary>
    private string Was(string id) => baseline.TryGetValue(id, out var value) ? value : string.Empty;
}

/// <summary>An answer wanted from the owner, carrying what it answers so taking it back restores
/// that as well as its own row.</summary>
public sealed record BusinessFactAsk(string SettingId, string Previous);
