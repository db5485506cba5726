using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Formats section: how amounts, dates and the week read, on screen
/// and on documents. It previews with the shared formatter and, when the
/// pending choices are applied, writes them through the settings
/// administration at business scope.
/// </summary>
public sealed partial class FormatSettingsViewModel : LocalisedViewModel
{
    private const string SampleIdentifier = "INV-2026-000481";
    private readonly ILocaliser _localiser;
    private readonly SettingsService _settings;
    private readonly SettingsAdministration _administration;
    private readonly Func<UserActor?> _actor;
    private readonly SettingScopeContext _context;
    private readonly BusinessTimeZone _zone;
    private readonly static decimal SampleAmount = 1250.50m, SampleLargeAmount = 1_250_000m;
    private string _presentation = string.Empty, _grouping = string.Empty, _digits = string.Empty, _negative = string.Empty;
    private long _displayDecimals;
    private string _datePattern = string.Empty;
    private bool _twelveHourClock;
    private long _firstDayOfWeek;
    private CalendarNames _calendar;
    private NumeralWords _numerals;
    private bool _amountInWords;
    private string _documentLanguage = string.Empty, _bilingualArrangement = string.Empty;
    private const string BilingualLanguage = "bilingual";
    private string _currencySymbol = string.Empty;
    private bool _symbolBefore, _symbolSpace;
    private string _decimalSeparator = string.Empty, _groupSeparator = string.Empty;
    private Dictionary<string, SettingValue> _baseline
        = new(StringComparer.Ordinal);

    private static readonly string[] BilingualArrangementValues = ["Stacked", "EnglishPrimary"];

    private static readonly string[] OwnedSettingIds =
    [
        "business.currency_presentation",
        "business.display_decimals",
        "business.digit_grouping",
        "business.digit_rendering",
        "business.negative_amount_form",
        "business.date_format",
        "business.twelve_hour_clock",
        "business.first_day_of_week",
        "documents.amount_in_words",
        "documents.language",
        "documents.bilingual_arrangement"
    ];

    /// <summary>Presentations, groupings, digit scripts and negative forms:
    /// the real values with a live sample.</summary>
    public ObservableCollection<FormatChoiceViewModel> Presentations { get; } = [];
    public ObservableCollection<FormatChoiceViewModel> Groupings { get; } = [];
    public ObservableCollection<FormatChoiceViewModel> DigitScripts { get; } = [];
    public ObservableCollection<FormatChoiceViewModel> NegativeForms { get; } = [];

    /// <summary>Date shapes with one day rendered in each.</summary>
    public ObservableCollection<FormatChoiceViewModel> DatePatterns { get; } = [];

    /// <summary>Week-day names for the week start setting.</summary>
    public ObservableCollection<FormatChoiceViewModel> WeekDays { get; } = [];

    /// <summary>The document languages this installation can render, each
    /// named in the language itself, plus the bilingual option when there
    /// is more than one of them.</summary>
    public ObservableCollection<FormatChoiceViewModel> DocumentLanguages { get; } = [];

    /// <summary>How a bilingual document arranges its two languages.</summary>
    public ObservableCollection<FormatChoiceViewModel> BilingualArrangements { get; } = [];

    /// <summary>Decimal separators, currency symbols and group separators,
    /// each with a sample amount.</summary>
    public ObservableCollection<FormatChoiceViewModel> DecimalSeparatorChoices { get; } = [];
    public ObservableCollection<FormatChoiceViewModel> CurrencySymbolChoices { get; } = [];
    public ObservableCollection<FormatChoiceViewModel> GroupSeparatorChoices { get; } = [];

    /// <summary>Previews rendered from the choices showing.</summary>
    public string AmountPreview { get; private set; } = string.Empty;
    public string NegativePreview { get; private set; } = string.Empty;
    public string DatePreview { get; private set; } = string.Empty;
    public string TimePreview { get; private set; } = string.Empty;
    public string IdentifierPreview { get; private set; } = string.Empty;
    public string AmountInWordsPreview { get; private set; } = string.Empty;

    /// <summary>Section title, intro and labels.</summary>
    public string Title { get; private set; } = string.Empty;
    public string Intro { get; private set; } = string.Empty;
    public string PresentationLabel { get; private set; } = string.Empty;
    public string DecimalsLabel { get; private set; } = string.Empty;
    public string GroupingLabel { get; private set; } = string.Empty;
    public string DigitsLabel { get; private set; } = string.Empty;
    public string NegativeLabel { get; private set; } = string.Empty;
    public string DateLabel { get; private set; } = string.Empty;
    public string ClockLabel { get; private set; } = string.Empty;
    public string WeekHeading { get; private set; } = string.Empty;
    public string WeekStartLabel { get; private set; } = string.Empty;
    public string DocumentsHeading { get; private set; } = string.Empty;
    public string AmountInWordsLabel { get; private set; } = string.Empty;
    public string AmountInWordsNote { get; private set; } = string.Empty;
    public string DocumentLanguageLabel { get; private set; } = string.Empty;
    public string DocumentLanguageOnlyNote { get; private set; } = string.Empty;
    public string BilingualLabel { get; private set; } = string.Empty;
    public string IdentifierNote { get; private set; } = string.Empty;

    /// <summary>True when there is more than one language to choose between,
    /// which is the condition the bilingual options depend on.</summary>
    public bool HasDocumentLanguageChoice => DocumentLanguages.Count > 1;

    public string Presentation
    {
        get => _presentation;
        set => Choose(ref _presentation, value, nameof(Presentation));
    }

    public string Grouping
    {
        get => _grouping;
        set => Choose(ref _grouping, value, nameof(Grouping));
    }

    public string Digits
    {
        get => _digits;
        set => Choose(ref _digits, value, nameof(Digits));
    }

    public string Negative
    {
        get => _negative;
        set => Choose(ref _negative, value, nameof(Negative));
    }

    /// <summary>Decimals shown, kept between none and four.</summary>
    public long DisplayDecimals
    {
        get => _displayDecimals;
        set
        {
            // For example, 7 becomes 4 and -1 becomes 0. A value that clamps to the current one
            // changes nothing and raises no event.
            var clamped = Math.Clamp(value, 0L, 4L);
            if (_displayDecimals == clamped)
            {
                return;
            }
            _displayDecimals = clamped;
            Notify(nameof(DisplayDecimals));
            RenderPreviews();
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public string DatePattern
    {
        get => _datePattern;
        set => Choose(ref _datePattern, value, nameof(DatePattern));
    }

    /// <summary>The first day of the week as its index, 0 to 6; anything
    /// else is ignored.</summary>
    public string WeekStart
    {
        get => _firstDayOfWeek.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Text that does not parse, a value outside 0 to 6 and the current day are all ignored
            // silently. No preview is redrawn, because none of the previews shows the week start.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day) ||
                day is < 0 or > 6 ||
                day == _firstDayOfWeek)
            {
                return;
            }
            _firstDayOfWeek = day;
            Notify(nameof(WeekStart));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool AmountInWords
    {
        get => _amountInWords;
        set
        {
            if (_amountInWords == value)
            {
                return;
            }
            _amountInWords = value;
            Notify(nameof(AmountInWords));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public string DocumentLanguage
    {
        get => _documentLanguage;
        set
        {
            // The comparison happens before null is turned into empty, so a null arriving while
            // the field is already empty still counts as a change.
            if (string.Equals(_documentLanguage, value, StringComparison.Ordinal))
            {
                return;
            }
            _documentLanguage = value ?? string.Empty;
            Notify(nameof(DocumentLanguage));
            // IsBilingual is derived from the language, so it is announced with it. That lets the
            // arrangement choice show or hide.
            Notify(nameof(IsBilingual));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsBilingual =>
        string.Equals(_documentLanguage, BilingualLanguage, StringComparison.Ordinal);

    public string BilingualArrangement
    {
        get => _bilingualArrangement;
        set
        {
            if (string.Equals(_bilingualArrangement, value, StringComparison.Ordinal))
            {
                return;
            }
            _bilingualArrangement = value ?? string.Empty;
            Notify(nameof(BilingualArrangement));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool TwelveHourClock
    {
        get => _twelveHourClock;
        set
        {
            if (_twelveHourClock == value)
            {
                return;
            }
            _twelveHourClock = value;
            Notify(nameof(TwelveHourClock));
            RenderPreviews();
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The currency symbol; choosing a valid one switches the
    /// presentation to the symbol form, where it is drawn.</summary>
    public string CurrencySymbol
    {
        get => _currencySymbol;
        set
        {
            var symbol = value ?? string.Empty;
            // A null symbol is stored as empty, and the comparison uses that empty value.
            if (string.Equals(_currencySymbol, symbol, StringComparison.Ordinal))
            {
                return;
            }
            _currencySymbol = symbol;
            Notify(nameof(CurrencySymbol));
            Notify(nameof(CurrencySymbolMessage));
            // The presentation is switched before the previews are drawn, so the previews already
            // show the symbol form.
            UseSymbolForm();
            RenderPreviews();
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    private void UseSymbolForm()
    {
        // A blank or refused symbol leaves the presentation as it is, and so does one that is
        // already in symbol form.
        if (string.IsNullOrWhiteSpace(_currencySymbol) ||
            !FormatProfileResolver.IsCurrencySymbol(_currencySymbol) ||
            string.Equals(_presentation, "Symbol", StringComparison.Ordinal))
        {
            return;
        }
        // The field is set directly rather than through Presentation. The caller redraws the
        // previews and raises Edited once for both changes.
        _presentation = "Symbol";
        Notify(nameof(Presentation));
        Notify(nameof(CurrencySymbolNote));
    }

    /// <summary>Shown when the symbol typed is not one the settings accept.</summary>
    public string? CurrencySymbolMessage =>
        !FormatProfileResolver.IsCurrencySymbol(_currencySymbol)
            ? _localiser.Text(SetupBusinessStringKeys.SymbolRefused)
            : null;

    /// <summary>Shown while the presentation does not draw the symbol.</summary>
    public string? CurrencySymbolNote =>
        !string.Equals(_presentation, "Symbol", StringComparison.Ordinal)
            ? _localiser.Text(SetupBusinessStringKeys.SymbolOnlyWithSymbolForm)
            : null;

    public bool SymbolBefore
    {
        get => _symbolBefore;
        set
        {
            if (_symbolBefore == value)
            {
                return;
            }
            _symbolBefore = value;
            Notify(nameof(SymbolBefore));
            RenderPreviews();
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool SymbolSpace
    {
        get => _symbolSpace;
        set
        {
            if (_symbolSpace == value)
            {
                return;
            }
            _symbolSpace = value;
            Notify(nameof(SymbolSpace));
            RenderPreviews();
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public string DecimalSeparator
    {
        get => _decimalSeparator;
        set => ChooseSeparator(ref _decimalSeparator, value, nameof(DecimalSeparator));
    }

    public string GroupSeparator
    {
        get => _groupSeparator;
        set => ChooseSeparator(ref _groupSeparator, value, nameof(GroupSeparator));
    }

    /// <summary>Shown when the decimal and group separators are the same.</summary>
    public string? SeparatorClashNote =>
        _decimalSeparator.Length != 1 ||
        !string.Equals(_decimalSeparator, _groupSeparator, StringComparison.Ordinal)
            ? null
            : _localiser.Text(SetupBusinessStringKeys.SeparatorsClash);

    public bool HasAmountInWordsPreview => AmountInWordsPreview.Length > 0;

    /// <summary>The settings this section owns.</summary>
    public static IReadOnlyList<string> OwnedSettings => OwnedSettingIds;

    /// <summary>The currency symbol, its placement and the separators.</summary>
    public static IReadOnlyList<string> OverrideSettingIds { get; } =
    [
        "business.currency_symbol",
        "business.currency_symbol_before",
        "business.currency_symbol_space",
        "business.decimal_separator",
        "business.group_separator"
    ];

    /// <summary>
    /// Only the section's own settings count. The symbol and separator settings in
    /// OverrideSettingIds do not, although they are applied here too.
    /// </summary>
    public static bool Owns(SettingDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Array.IndexOf(OwnedSettingIds, definition.Id) >= 0;
    }

    /// <summary>Whether <paramref name="settingId"/> has a change showing
    /// that has not been applied.</summary>
    public bool IsPending(string settingId)
    {
        // Only the first matching entry decides. A setting not in PendingValues, such as the
        // document language when there is one language, is never pending.
        foreach (var (definition, pending) in PendingValues())
        {
            if (!string.Equals(definition.Id, settingId, StringComparison.Ordinal))
            {
                continue;
            }
            // A setting with no baseline entry counts as pending, whatever its value.
            return !_baseline.TryGetValue(settingId, out var applied) || applied != pending;
        }
        return false;
    }

    /// <summary>Whether the showing change differs from the shipped default,
    /// which is what the per-setting Reset button writes back when applied.</summary>
    public bool DiffersFromShipped(string settingId)
    {
        // As in IsPending, a setting that is not taking part reports no difference.
        foreach (var (definition, pending) in PendingValues())
        {
            if (!string.Equals(definition.Id, settingId, StringComparison.Ordinal))
            {
                continue;
            }
            return pending != definition.ShippedDefault;
        }
        return false;
    }

    /// <summary>Readies the named setting to return to its shipped default
    /// without committing; Apply writes it through the administration,
    /// like any edit.</summary>
    public void ResetOne(string settingId)
    {
        // Each reset goes through the property setter, so it is clamped, previewed and raises
        // Edited like a user edit. It is only written on Apply. An unknown id does nothing.
        switch (settingId)
        {
            case "business.currency_presentation":
                Presentation = SettingsCatalog.CurrencyPresentation.Default; break;
            case "business.digit_grouping":
                Grouping = SettingsCatalog.DigitGrouping.Default; break;
            case "business.digit_rendering":
                Digits = SettingsCatalog.DigitRendering.Default; break;
            case "business.negative_amount_form":
                Negative = SettingsCatalog.NegativeAmountForm.Default; break;
            case "business.display_decimals":
                DisplayDecimals = SettingsCatalog.DisplayDecimals.Default; break;
            case "business.date_format":
                DatePattern = SettingsCatalog.DateFormat.Default; break;
            case "business.twelve_hour_clock":
                TwelveHourClock = SettingsCatalog.TwelveHourClock.Default; break;
            case "business.first_day_of_week":
                // WeekStart takes text, so the default is passed as an invariant-culture number.
                WeekStart = SettingsCatalog.FirstDayOfWeek.Default.ToString(CultureInfo.InvariantCulture);
                break;
            case "documents.amount_in_words":
                AmountInWords = SettingsCatalog.DocumentAmountInWords.Default; break;
            case "documents.language":
                DocumentLanguage = SettingsCatalog.DocumentLanguage.Default; break;
            case "documents.bilingual_arrangement":
                BilingualArrangement = SettingsCatalog.DocumentBilingualArrangement.Default; break;
            case "business.currency_symbol":
                CurrencySymbol = SettingsCatalog.CurrencySymbol.Default; break;
            case "business.currency_symbol_before":
                SymbolBefore = SettingsCatalog.CurrencySymbolBefore.Default; break;
            case "business.currency_symbol_space":
                SymbolSpace = SettingsCatalog.CurrencySymbolSpace.Default; break;
            case "business.decimal_separator":
                DecimalSeparator = SettingsCatalog.DecimalSeparator.Default; break;
            case "business.group_separator":
                GroupSeparator = SettingsCatalog.GroupSeparator.Default; break;
        }
    }

    /// <summary>Discards the choices showing now, and the previews.</summary>
    public void DiscardPending()
    {
        // Reload puts back the stored choices. The empty-name notify then refreshes every binding,
        // and Edited lets listeners recount pending changes, which are now zero.
        Reload();
        Notify(string.Empty);
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reloads the stored choices, discarding those showing.</summary>
    public void ReloadFromStore()
    {
        DiscardPending();
    }

    /// <summary>How many changes are showing that have not been applied.</summary>
    public int PendingCount =>
        PendingValues().Count(pair => IsPending(pair.Definition.Id));

    /// <summary>
    /// Writes the pending choices at business scope through the settings
    /// administration, and reports how many were applied and refused,
    /// whether every refusal was a denial, and whether the licence locked any.
    /// </summary>
    public async Task<(int Applied, int Refused, bool Denied, bool LicenceLocked)> ApplyPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // Without an actor nothing is written. Every pending change is reported as refused, and
        // Denied is true so the caller treats it as a denial rather than a failure.
        var actor = _actor();
        if (actor is null)
        {
            return (0, PendingCount, true, false);
        }
        var applied = 0;
        var refused = 0;
        var denied = 0;
        var licenceLocked = false;
        string? refusedSymbol = null;
        foreach (var (definition, pending) in PendingValues())
        {
            // Settings whose value matches the baseline are skipped, so Apply never rewrites an
            // unchanged value.
            if (!IsPending(definition.Id))
            {
                continue;
            }
            // The same test the other paths apply, so a symbol that is not
            // one is refused here too.
            if (string.Equals(definition.Id, SettingsCatalog.CurrencySymbol.Id, StringComparison.Ordinal) &&
                !FormatProfileResolver.IsCurrencySymbol(_currencySymbol))
            {
                refused++;
                refusedSymbol = _currencySymbol;
                continue;
            }
            // Business scope is written with an empty scope id. The trailing true goes with every
            // change this section makes.
            var outcome = await _administration.ChangeAsync(actor, new SettingChange(
                    definition.Id,
                    SettingScope.Business,
                    Guid.Empty,
                    pending,
                    true),
                cancellationToken);
            // A guard refusal counts as a denial unless it is the licence lock. Denied comes out
            // true only when every refusal was a denial, so one licence lock or one result refusal
            // makes it false.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                refused++;
                if (outcome.Verdict == GuardVerdict.LicenceLocked)
                {
                    licenceLocked = true;
                }
                else
                {
                    denied++;
                }
                continue;
            }
            // Unchanged is counted as neither applied nor refused.
            if (outcome.Result.Verdict == SettingChangeVerdict.Applied)
            {
                applied++;
            }
            else if (outcome.Result.Verdict != SettingChangeVerdict.NoChange)
            {
                refused++;
            }
        }
        // Reload replaces every showing choice with what is now stored. That includes the refused
        // symbol, which is why it is put back afterwards.
        Reload();
        // A refused symbol stays showing as typed, so the refusal can be
        // seen and corrected.
        if (refusedSymbol is not null)
        {
            // The symbol is restored straight into the field, bypassing the setter. That avoids
            // firing Edited and switching the presentation again, while the symbol still stays
            // pending against the baseline.
            _currencySymbol = refusedSymbol;
            RenderPreviews();
        }
        // An empty property name asks bindings to refresh every property at once.
        Notify(string.Empty);
        return (applied, refused, refused > 0 && denied == refused, licenceLocked);
    }

    /// <summary>The choices of this section as setting values; the document
    /// language only when there is a choice, and the arrangement only when
    /// bilingual.</summary>
    private List<(SettingDefinition Definition, SettingValue Value)> CurrentValues()
    {
        // These are listed in a fixed order, and Apply writes them in that order.
        List<(SettingDefinition Definition, SettingValue Value)> values =
        [
            (SettingsCatalog.CurrencyPresentation, SettingValue.FromText(_presentation)),
            (SettingsCatalog.DigitGrouping, SettingValue.FromText(_grouping)),
            (SettingsCatalog.DigitRendering, SettingValue.FromText(_digits)),
            (SettingsCatalog.NegativeAmountForm, SettingValue.FromText(_negative)),
            (SettingsCatalog.DisplayDecimals, SettingValue.FromNumber(_displayDecimals)),
            (SettingsCatalog.DateFormat, SettingValue.FromText(_datePattern)),
            (SettingsCatalog.TwelveHourClock, SettingValue.FromFlag(_twelveHourClock)),
            (SettingsCatalog.FirstDayOfWeek, SettingValue.FromNumber(_firstDayOfWeek)),
            (SettingsCatalog.DocumentAmountInWords, SettingValue.FromFlag(_amountInWords))
        ];
        // With one language, neither language setting is compared or written. The arrangement
        // takes part only while the bilingual option is chosen.
        if (HasDocumentLanguageChoice)
        {
            values.Add((SettingsCatalog.DocumentLanguage, SettingValue.FromText(_documentLanguage)));
            if (IsBilingual)
            {
                values.Add((SettingsCatalog.DocumentBilingualArrangement, SettingValue.FromText(_bilingualArrangement)));
            }
        }
        return values;
    }

    /// <summary>
    /// Puts back the stored choices (the values in force for this scope) and makes them the baseline the
    /// pending count is taken against; the previews are redrawn from them.
    /// </summary>
    private void Reload()
    {
        SettingValue Read(SettingDefinition definition) => _settings.EffectiveValue(definition, _context).Value;

        _presentation = Read(SettingsCatalog.CurrencyPresentation).AsText();
        _grouping = Read(SettingsCatalog.DigitGrouping).AsText();
        _digits = Read(SettingsCatalog.DigitRendering).AsText();
        _negative = Read(SettingsCatalog.NegativeAmountForm).AsText();
        _displayDecimals = Read(SettingsCatalog.DisplayDecimals).AsNumber();
        _datePattern = Read(SettingsCatalog.DateFormat).AsText();
        _twelveHourClock = Read(SettingsCatalog.TwelveHourClock).AsFlag();
        _firstDayOfWeek = Read(SettingsCatalog.FirstDayOfWeek).AsNumber();
        _amountInWords = Read(SettingsCatalog.DocumentAmountInWords).AsFlag();
        _documentLanguage = Read(SettingsCatalog.DocumentLanguage).AsText();
        _bilingualArrangement = Read(SettingsCatalog.DocumentBilingualArrangement).AsText();
        _currencySymbol = Read(SettingsCatalog.CurrencySymbol).AsText();
        _symbolBefore = Read(SettingsCatalog.CurrencySymbolBefore).AsFlag();
        _symbolSpace = Read(SettingsCatalog.CurrencySymbolSpace).AsFlag();
        _decimalSeparator = Read(SettingsCatalog.DecimalSeparator).AsText();
        _groupSeparator = Read(SettingsCatalog.GroupSeparator).AsText();

        // Both language settings join the baseline whether or not they take part now, so choosing
        // bilingual later compares against what is stored rather than counting as pending.
        var baseline = new Dictionary<string, SettingValue>(StringComparer.Ordinal);
        foreach (var (definition, value) in PendingValues()) baseline[definition.Id] = value;
        baseline[SettingsCatalog.DocumentLanguage.Id] = SettingValue.FromText(_documentLanguage);
        baseline[SettingsCatalog.DocumentBilingualArrangement.Id] = SettingValue.FromText(_bilingualArrangement);
        _baseline = baseline;
        RenderPreviews();
    }

    /// <summary>The section's values followed by the symbol and separator ones.</summary>
    private List<(SettingDefinition Definition, SettingValue Value)> PendingValues()
    {
        // The symbol and separator settings are always included, after the section's own settings.
        var values = CurrentValues();
        values.Add((SettingsCatalog.CurrencySymbol, SettingValue.FromText(_currencySymbol)));
        values.Add((SettingsCatalog.CurrencySymbolBefore, SettingValue.FromFlag(_symbolBefore)));
        values.Add((SettingsCatalog.CurrencySymbolSpace, SettingValue.FromFlag(_symbolSpace)));
        values.Add((SettingsCatalog.DecimalSeparator, SettingValue.FromText(_decimalSeparator)));
        values.Add((SettingsCatalog.GroupSeparator, SettingValue.FromText(_groupSeparator)));
        return values;
    }

    /// <summary>Fired whenever a choice or the decimals value changes.</summary>
    public event EventHandler? Edited;

    /// <summary>A fixed instant for the previews.</summary>
    private static DateTimeOffset SampleInstant() => new(
        2026, 8, 29, 9, 5, 0, TimeSpan.FromHours(5));

    public FormatSettingsViewModel(
        ILocaliser localiser,
        SettingsService settings,
        SettingsAdministration administration,
        Func<UserActor?> actor,
        SettingScopeContext context,
        BusinessTimeZone zone)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(zone);
        // The document languages are filled before Reload and Resolve, so
        // HasDocumentLanguageChoice is already settled when the stored values are read and when
        // CurrentValues decides whether the language settings take part.
        _localiser = localiser;
        _settings = settings;
        _administration = administration;
        _actor = actor;
        _context = context;
        _zone = zone;
        _calendar = LocalisedFormatNames.Calendar(localiser);
        _numerals = LocalisedFormatNames.Numerals(localiser);
        FillDocumentLanguages();
        Reload();
        Resolve();
    }

    /// <summary>
    /// Resolve runs again when the language changes. It reloads the calendar and numeral names so
    /// the previews and week-day names come out in the new language, and redraws only after that.
    /// </summary>
    protected override void Resolve()
    {
        Title = _localiser.Text(SettingsStringKeys.FormatsTitle);
        Intro = _localiser.Text(SettingsStringKeys.FormatsIntro);
        PresentationLabel = _localiser.Text(SettingsStringKeys.FormatsPresentation);
        DecimalsLabel = _localiser.Text(SettingsStringKeys.FormatsDecimals);
        GroupingLabel = _localiser.Text(SettingsStringKeys.FormatsGrouping);
        DigitsLabel = _localiser.Text(SettingsStringKeys.FormatsDigits);
        NegativeLabel = _localiser.Text(SettingsStringKeys.FormatsNegative);
        DateLabel = _localiser.Text(SettingsStringKeys.FormatsDate);
        ClockLabel = _localiser.Text(SettingsStringKeys.FormatsClock);
        WeekHeading = _localiser.Text(SettingsStringKeys.FormatsWeekHeading);
        WeekStartLabel = _localiser.Text(SettingsStringKeys.FormatsWeekStart);
        DocumentsHeading = _localiser.Text(SettingsStringKeys.FormatsDocumentsHeading);
        AmountInWordsLabel = _localiser.Text(SettingsStringKeys.FormatsAmountInWords);
        AmountInWordsNote = _localiser.Text(SettingsStringKeys.FormatsAmountInWordsNote);
        DocumentLanguageLabel = _localiser.Text(SettingsStringKeys.FormatsDocumentLanguage);
        BilingualLabel = _localiser.Text(SettingsStringKeys.FormatsBilingual);
        // The language is named, not given as its tag.
        DocumentLanguageOnlyNote = _localiser.Text(
            SettingsStringKeys.FormatsDocumentLanguageOnly,
            new Dictionary<string, string> { ["language"] = _localiser.Text(StringKeys.LanguageName) });
        IdentifierNote = _localiser.Text(SettingsStringKeys.FormatsIdentifierNote);
        _calendar = LocalisedFormatNames.Calendar(_localiser);
        _numerals = LocalisedFormatNames.Numerals(_localiser);
        RenderPreviews();
    }

    private void Choose(ref string field, string value, string propertyName)
    {
        // The comparison happens before null is turned into empty, so null arriving for an empty
        // field still counts as an edit.
        if (string.Equals(field, value, StringComparison.Ordinal))
        {
            return;
        }
        // Previews are redrawn before Edited fires, so listeners see the new previews.
        field = value ?? string.Empty;
        Notify(propertyName);
        RenderPreviews();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    // An empty separator is not a separator, so it is never taken.
    private void ChooseSeparator(ref string field, string value, string propertyName)
    {
        // Null or empty input keeps the previous separator, so a separator is never blank.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        Choose(ref field, value, propertyName);
    }

    /// <summary>Previews from the choice showing, so a change reads before
    /// it is committed.</summary>
    private void RenderPreviews()
    {
        var current = Current();
        // Each option is drawn as the current profile with only that one choice swapped in, so the
        // options differ only in what they choose.
        Fill(
            Presentations,
            Enum.GetValues<CurrencyPresentation>(),
            value => current with { Presentation = value },
            SettingsStringKeys.PresentationName);
        // Grouping samples use no decimals and the large amount, undecorated, so only the grouping
        // differs. For example, 1,250,000 can be compared with 12,50,000.
        Fill(
            Groupings,
            Enum.GetValues<GroupingStyle>(),
            value => current with { Grouping = value, DisplayDecimals = 0 },
            SettingsStringKeys.GroupingName,
            decorated: false,
            sample: SampleLargeAmount);
        Fill(
            DigitScripts,
            Enum.GetValues<DigitScript>(),
            value => current with { Digits = value },
            SettingsStringKeys.DigitScriptName);
        Fill(
            NegativeForms,
            Enum.GetValues<NegativeForm>(),
            value => current with { Negative = value },
            SettingsStringKeys.NegativeFormName,
            sample: -1250.50m);
        FillDatePatterns(current);
        FillWeekDays();
        FillBilingualArrangements();
        FillSeparators(current);
        FillSymbols(current);
        AmountPreview = ValueFormat.Amount(Amount(SampleAmount), current);
        NegativePreview = ValueFormat.Amount(Amount(-SampleAmount), current);
        DatePreview = ValueFormat.DateOf(SampleInstant(), _zone, current, _calendar);
        TimePreview = ValueFormat.TimeOf(SampleInstant(), _zone, current);
        IdentifierPreview = ValueFormat.Identifier(SampleIdentifier);
        // A formatter that cannot put the amount into words gives null. The preview is then empty,
        // and HasAmountInWordsPreview hides it.
        AmountInWordsPreview = new ValueFormatter(current, _zone, _calendar, _numerals)
            .AmountInWords(Amount(SampleAmount, current.Currency)) ?? string.Empty;
        Notify(nameof(AmountPreview));
        Notify(nameof(NegativePreview));
        Notify(nameof(DatePreview));
        Notify(nameof(TimePreview));
        Notify(nameof(IdentifierPreview));
        Notify(nameof(AmountInWordsPreview));
        Notify(nameof(HasAmountInWordsPreview));
        Notify(nameof(CurrencySymbolMessage));
        Notify(nameof(CurrencySymbolNote));
        Notify(nameof(SeparatorClashNote));
    }

    /// <summary>
    /// The symbols of the countries using the currency in force, the rupee
    /// notations where one of them uses one, the currency code and the
    /// symbol showing - so the list always offers the setting's own value.
    /// Only symbols the settings accept are offered.
    /// </summary>
    private void FillSymbols(FormatProfile current)
    {
        // With no currency specified the code is empty. Then no preset matches, and only the
        // showing symbol can be offered.
        var code = current.Currency.IsSpecified ? current.Currency.Code : string.Empty;
        var offered = new List<string>();
        bool rupee = false;
        foreach (var preset in CountryPresets.Shipped.All)
        {
            if (!string.Equals(preset.CurrencyCode, code, StringComparison.Ordinal))
            {
                continue;
            }
            offered.Add(preset.CurrencySymbol);
            // The extra rupee notations are offered only when a preset using the currency has
            // exactly "Rs." as its symbol.
            rupee |= string.Equals(preset.CurrencySymbol, "Rs.", StringComparison.Ordinal);
        }
        if (rupee)
        {
            // Without these the other usual notations could only be reached
            // by someone who already knows they exist.
            offered.AddRange(["Rs.", "Rs", "₨"]);
        }
        offered.Add(code);
        // The showing symbol is always added, so the list contains the setting's own value
        // whenever the settings accept it.
        offered.Add(_currencySymbol);
        CurrencySymbolChoices.Clear();
        // Duplicates are removed first, with ordinal comparison, and then refused symbols are
        // dropped. The order of first appearance is kept.
        foreach (var value in offered.Distinct(StringComparer.Ordinal))
        {
            // The same test the settings administration applies.
            if (string.IsNullOrWhiteSpace(value) ||
                !FormatProfileResolver.IsCurrencySymbol(value))
            {
                continue;
            }
            // Each symbol is drawn in symbol form with the current placement and spacing, whatever
            // the presentation is.
            var rendered = current with
            {
                Presentation = CurrencyPresentation.Symbol,
                CurrencySymbol = new CurrencyDecoration(value, _symbolBefore, _symbolSpace)
            };
            CurrencySymbolChoices.Add(new FormatChoiceViewModel(
                value,
                value,
                ValueFormat.Amount(Amount(SampleAmount, rendered.Currency), rendered)));
        }
    }

    /// <summary>
    /// The separators on offer, each named and shown in a sample amount
    /// drawn with the other separator as it stands.
    /// </summary>
    private void FillSeparators(FormatProfile current)
    {
        // At least two decimals are used so the decimal separator always appears. For example, a
        // display setting of 0 is shown as 1,250.50 rather than 1,251.
        var decimals = Math.Max(current.DisplayDecimals, 2);
        DecimalSeparatorChoices.Clear();
        foreach (var point in FormatProfile.DecimalSeparators)
        {
            // Each decimal choice is drawn with the group separator now showing, and each group
            // choice with the decimal separator now showing. That way a candidate can be seen
            // beside the other separator it would sit with.
            DecimalSeparatorChoices.Add(SeparatorChoice(
                point, _groupSeparator, point.ToString(), current, decimals));
        }
        GroupSeparatorChoices.Clear();
        foreach (var group in FormatProfile.GroupSeparators)
        {
            GroupSeparatorChoices.Add(SeparatorChoice(
                group, group.ToString(), _decimalSeparator, current, decimals));
        }
        // The separator values are announced again after the lists are rebuilt, so the combos
        // reselect the current item.
        Notify(nameof(DecimalSeparator));
        Notify(nameof(GroupSeparator));
    }

    private FormatChoiceViewModel SeparatorChoice(
        char value,
        string group,
        string point,
        FormatProfile current,
        int decimals)
    {
        // The pair goes through the same resolution as Current, so a sample shows what the
        // previews would show.
        var (effectiveGroup, effectivePoint) = FormatProfileResolver.ReadableSeparators(group, point);
        var rendered = current with
        {
            GroupSeparator = effectiveGroup,
            DecimalSeparator = effectivePoint,
            DisplayDecimals = decimals
        };
        return new FormatChoiceViewModel(
            value.ToString(),
            _localiser.Text(SeparatorName(value)),
            ValueFormat.AmountPlain(Amount(SampleAmount, rendered.Currency), rendered));
    }

    /// <summary>
    /// Every separator that FormatProfile offers needs a name here. A new one without a name throws
    /// the first time the previews are drawn.
    /// </summary>
    private static ResourceKey SeparatorName(char separator) => separator switch
    {
        '.' => SetupBusinessStringKeys.SeparatorFullStop,
        ',' => SetupBusinessStringKeys.SeparatorComma,
        '٫' => SetupBusinessStringKeys.SeparatorArabicDecimal,
        ' ' => SetupBusinessStringKeys.SeparatorSpace,
        '\u00a0' => SetupBusinessStringKeys.SeparatorNoBreakSpace,
        '\u202f' => SetupBusinessStringKeys.SeparatorNarrowNoBreakSpace,
        '\'' => SetupBusinessStringKeys.SeparatorApostrophe,
        '’' => SetupBusinessStringKeys.SeparatorRightQuote,
        '٬' => SetupBusinessStringKeys.SeparatorArabicThousands,
        _ => throw new ArgumentOutOfRangeException(nameof(separator), separator,
                "A separator FormatProfile offers has no name in the catalog.")
    };

    private readonly static string[] SuggestedDatePatterns =
    [
        // Each shape is rendered with a real day, so the difference is the shape.
        "d MMM yyyy",
        "dd/MM/yyyy",
        "dd-MM-yyyy",
        "yyyy-MM-dd",
        "dd MMM yyyy",
        "dd MMMM yyyy",
        "dddd, dd MMMM yyyy"
    ];

    private void FillDatePatterns(FormatProfile current)
    {
        DatePatterns.Clear();
        foreach (var pattern in SuggestedDatePatterns)
        {
            DatePatterns.Add(new FormatChoiceViewModel(
                pattern,
                pattern,
                ValueFormat.DateOf(
                    SampleInstant(),
                    _zone,
                    current with { DatePattern = pattern },
                    _calendar)));
        }
    }

    private void FillWeekDays()
    {
        WeekDays.Clear();
        // _calendar.Days is read at indexes 0 to 6 and must hold seven names. The index itself is
        // the stored value, matching the range WeekStart accepts.
        for (var index = 0; index <= 6; index++)
        {
            WeekDays.Add(new FormatChoiceViewModel(
                index.ToString(CultureInfo.InvariantCulture),
                _calendar.Days[index],
                string.Empty));
        }
        // The combo holds the value, so it is announced once its items exist.
        Notify(nameof(WeekStart));
    }

    /// <summary>
    /// The languages the install contains, each named in the language
    /// itself, so a reader can pick out their own. The bilingual option is
    /// added only when there is more than one language.
    /// </summary>
    private void FillDocumentLanguages()
    {
        DocumentLanguages.Clear();
        foreach (var installed in EmbeddedCatalogs.AvailableLanguages())
        {
            // Each installed catalog is loaded to name its language in that language, independent
            // of the interface language.
            var catalog = EmbeddedCatalogs.Load(installed);
            // Without a single-phrase name the tag stands in for it.
            var named = catalog.TryGet(StringKeys.LanguageName, out var name) && !name.IsPlural
                ? name.Text
                : installed.Value;
            DocumentLanguages.Add(new FormatChoiceViewModel(installed.Value, named, string.Empty));
        }
        // The bilingual entry is added after the count, and it counts itself.
        // HasDocumentLanguageChoice is therefore true exactly when at least two real languages
        // exist.
        if (DocumentLanguages.Count > 1)
        {
            DocumentLanguages.Add(new FormatChoiceViewModel(
                BilingualLanguage,
                _localiser.Text(SettingsStringKeys.FormatsDocumentLanguageBilingual),
                string.Empty));
        }
    }

    private void FillBilingualArrangements()
    {
        BilingualArrangements.Clear();
        // The stored values come from BilingualArrangementValues, and the labels are localised
        // separately, so the two must stay in the same order.
        BilingualArrangements.Add(new FormatChoiceViewModel(
            BilingualArrangementValues[0],
            _localiser.Text(SettingsStringKeys.FormatsBilingualStacked),
            string.Empty));
        BilingualArrangements.Add(new FormatChoiceViewModel(
            BilingualArrangementValues[1],
            _localiser.Text(SettingsStringKeys.FormatsBilingualEnglishPrimary),
            string.Empty));
        // The value is announced once the items exist, so the combo can select it.
        Notify(nameof(BilingualArrangement));
    }

    private void Fill<TEnum>(
        ObservableCollection<FormatChoiceViewModel> target,
        TEnum[] values,
        Func<TEnum, FormatProfile> profileFor,
        ResourceKey nameKey,
        bool decorated = true,
        decimal? sample = null)
        where TEnum : struct, Enum
    {
        target.Clear();
        foreach (var value in values)
        {
            var profile = profileFor(value);
            // A sample given by the caller replaces SampleAmount. The currency is always taken
            // from the option's own profile.
            var amount = Amount(sample ?? SampleAmount, profile.Currency);
            // The option is named by its own sample, since the enum's name is no words for the shop.
            target.Add(new FormatChoiceViewModel(
                value.ToString(),
                _localiser.Text(nameKey, new Dictionary<string, string>
                {
                    ["option"] = decorated ? ValueFormat.Amount(amount, profile) : ValueFormat.AmountPlain(amount, profile)
                }),
                string.Empty));
        }
    }

    /// <summary>
    /// Each call resolves the currency again through Current, from the settings.
    /// </summary>
    private Money Amount(decimal value) => Amount(value, Current().Currency);

    private static Money Amount(decimal value, Currency currency) =>
        Money.FromDecimal(value, currency);

    /// <summary>
    /// The profile the previews render with: the shipped default overlaid
    /// with the choices showing.
    /// </summary>
    private FormatProfile Current()
    {
        // Anything the choices do not set comes from the shipped default. Unparsable enum text
        // falls back to the shipped member.
        var shipped = FormatProfile.Default;
        // The separators go through ReadableSeparators before use, the same way each separator
        // sample does.
        var (group, point) = FormatProfileResolver.ReadableSeparators(_groupSeparator, _decimalSeparator);
        return shipped with
        {
            Currency = ResolveCurrency(),
            Presentation = Parse(_presentation, shipped.Presentation),
            Grouping = Parse(_grouping, shipped.Grouping),
            GroupSeparator = group,
            DecimalSeparator = point,
            // The previews keep Latin digits whatever is chosen.
            Digits = DigitScript.Latin,
            Negative = Parse(_negative, shipped.Negative),
            DisplayDecimals = (int)_displayDecimals,
            DatePattern = _datePattern,
            TwelveHourClock = _twelveHourClock,
            CurrencySymbol = FormatProfileResolver.Decoration(
                _currencySymbol, _symbolBefore, _symbolSpace)
        };
    }

    /// <summary>
    /// The currency is always read from the stored settings in the scope context. This section
    /// never edits it.
    /// </summary>
    private Currency ResolveCurrency() => FormatProfileResolver.ResolveCurrency(_settings, _context);

    // Parse with IgnoreCase false: the enum names are fixed, and a mixed-case
    // stored value must not silently resolve to the wrong format.
    private static TEnum Parse<TEnum>(string stored, TEnum shipped)
        where TEnum : struct, Enum =>
        Enum.TryParse(stored, ignoreCase: false, out TEnum value) ? value : shipped;
}
