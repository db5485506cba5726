using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>The Settings → Hardware → Display &amp; Pole page — the customer-frame screen
/// and its preview, plus the retailer-pole fields.</summary>
///
/// <remarks>
/// <para>The XAML binds to this class's properties and commands BY NAME — so the names ARE the seam
/// between the two halves. The compiler will not warn about a renamed public member, and the break
/// surfaces as a blank Avalonia binding at runtime.</para>
///
/// <para>The page carries its OWN Save, Discard and <c>EditCount</c>. Save drives the single-row
/// <c>ChangeSettingAsync</c> path for each changed row.</para>
/// </remarks>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CustomerDisplayTabViewModel : LocalisedViewModel, ISettingsPageSection
{
    /// <summary>The plain strings the page shows, held by the design's own names — every key but the
    /// composed ones.</summary>
    public IReadOnlyDictionary<string, string> Words => _words;

    /// <summary>Words built into a sentence rather than shown as themselves. They still live in the
    /// catalogue and still count as used, but a reflection pass can only see a key used on its own, so
    /// they are named here and excluded from that pass.</summary>
    private static readonly HashSet<string> ComposedWords =
    [
        nameof(SetupDisplayStringKeys.MonitorsFound),
        nameof(SetupDisplayStringKeys.MonitorName),
        nameof(SetupDisplayStringKeys.MonitorNumber),
        nameof(SetupDisplayStringKeys.PreviewSummary),
        nameof(SetupDisplayStringKeys.ScalePercent),
    ];

    private readonly ILocaliser _localiser;
    private readonly SettingsService _settings;
    private readonly SettingsAdministration _administration;
    private readonly SettingScopeContext _context;
    private readonly Func<UserActor> _actor;
    private readonly Func<BusinessType> _businessType;
    private readonly Func<IReadOnlyList<CustomerDisplayMonitor>> _monitors;
    private readonly Action<string, Func<CustomerDisplayOptions>, string, ReadOnlyMemory<byte>> _showTest;
    private readonly ReadOnlyMemory<byte> _shopLogo;
    private readonly SetupPartCommand _logoChosenCommand;
    private readonly SetupPartCommand _logoRemoveCommand;
    private readonly Func<string> _businessName;
    private readonly Func<DateTimeOffset> _now;
    private readonly Currency _currency;
    private readonly FixedCustomerDisplayFrameSource _source;

    public CustomerDisplayTabViewModel(
        ILocaliser localiser,
        SettingsService settings,
        SettingsAdministration administration,
        SettingScopeContext context,
        Func<UserActor> actor,
        Func<BusinessType> businessType,
        Func<IReadOnlyList<CustomerDisplayMonitor>> monitors,
        Action<string, Func<CustomerDisplayOptions>, string, ReadOnlyMemory<byte>> showTest,
        Func<string> businessName,
        Func<IValueFormatter> formatter,
        Currency currency,
        CustomerDisplayLanguageResolver language,
        RegisterSettingRow register,
        Func<bool> canChange,
        Func<DateTimeOffset> now,
        ReadOnlyMemory<byte> logo,
        IDisplaySettingsOpener? displaySettings = null,
        Action<string>? notify = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(businessType);
        ArgumentNullException.ThrowIfNull(monitors);
        ArgumentNullException.ThrowIfNull(showTest);
        ArgumentNullException.ThrowIfNull(businessName);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(canChange);
        ArgumentNullException.ThrowIfNull(now);

        _localiser = localiser;
        _settings = settings;
        _administration = administration;
        _context = context;
        _actor = actor;
        _businessType = businessType;
        _monitors = monitors;
        _showTest = showTest;
        _businessName = businessName;
        _now = now;
        _currency = currency;
        CanChange = canChange();

        // Built ONCE from the catalogue and kept so CurrentValue can be written, committed and
        // discarded without knowing whether the row is a Yes/No, a scale or a layout token.
        _enabled = Of(SettingsCatalog.CustomerDisplayEnabled);
        _monitor = Of(SettingsCatalog.CustomerDisplayMonitorId);
        _salesMonitor = Of(SettingsCatalog.SalesDisplayMonitorId);
        _layout = Of(SettingsCatalog.CustomerDisplayLayout);
        _preset = Of(SettingsCatalog.CustomerDisplayDetailPreset);
        _discounts = Of(SettingsCatalog.CustomerDisplayShowDiscounts);
        _tax = Of(SettingsCatalog.CustomerDisplayShowTax);
        _unit = Of(SettingsCatalog.CustomerDisplayShowUnitPrice);
        _savings = Of(SettingsCatalog.CustomerDisplayShowSavings);
        _count = Of(SettingsCatalog.CustomerDisplayShowItemCount);
        _customer = Of(SettingsCatalog.CustomerDisplayShowCustomer);
        _theme = Of(SettingsCatalog.CustomerDisplayTheme);
        _scale = Of(SettingsCatalog.CustomerDisplayScale);
        _idle = Of(SettingsCatalog.CustomerDisplayIdleMessage);
        _language = Of(SettingsCatalog.CustomerDisplayLanguage);
        _showLogo = Of(SettingsCatalog.CustomerDisplayShowLogo);
        _logoSize = Of(SettingsCatalog.CustomerDisplayLogoSize);
        _logoImage = Of(SettingsCatalog.CustomerDisplayLogoImage);
        _showShopName = Of(SettingsCatalog.CustomerDisplayShowShopName);
        _shopName = Of(SettingsCatalog.CustomerDisplayShopName);
        _nameSize = Of(SettingsCatalog.CustomerDisplayShopNameSize);
        _nameUrdu = Of(SettingsCatalog.CustomerDisplayShopNameUrdu);
        _nameUrduSize = Of(SettingsCatalog.CustomerDisplayShopNameUrduSize);
        _urduOnly = Of(SettingsCatalog.CustomerDisplayShopNameUrduOnly);
        _idleSize = Of(SettingsCatalog.CustomerDisplayIdleSize);
        _idleUrdu = Of(SettingsCatalog.CustomerDisplayIdleMessageUrdu);
        _idleUrduSize = Of(SettingsCatalog.CustomerDisplayIdleUrduSize);
        _pole = Of(SettingsCatalog.CustomerDisplayCharacterEnabled);
        _poleHost = Of(SettingsCatalog.CustomerDisplayCharacterHost);
        _polePort = Of(SettingsCatalog.CustomerDisplayCharacterPort);
        _slots =
        [
            _enabled, _monitor, _salesMonitor, _layout, _preset, _discounts, _tax, _unit, _savings,
            _count, _customer, _theme, _scale, _idle, _language, _showLogo, _logoSize, _logoImage,
            _showShopName, _shopName, _nameSize, _nameUrdu, _nameUrduSize, _urduOnly, _idleSize,
            _idleUrdu, _idleUrduSize, _pole, _poleHost, _polePort,
        ];

        // Read after the slots are built, since it formats _polePort.Saved. The current culture is
        // used so the box shows the port the same way PolePortText parses it.
        _portText = _polePort.Saved.ToString(CultureInfo.CurrentCulture);

        EnabledRow = Row(register, SettingsCatalog.CustomerDisplayEnabled, _enabled, () => SetEnabled(_enabled.Definition.Default));
        // Resetting the screen rows stores an empty pick, which lets SelectedMonitorId fall back
        // to its default screen.
        MonitorRow = Row(register, SettingsCatalog.CustomerDisplayMonitorId, _monitor, () => ChooseMonitor(string.Empty));
        SalesMonitorRow = Row(register, SettingsCatalog.SalesDisplayMonitorId, _salesMonitor, () => ChooseSalesMonitor(string.Empty));
        LayoutRow = Row(register, SettingsCatalog.CustomerDisplayLayout, _layout, () => ChooseLayout(string.Empty));
        // Resetting the detail row picks the Standard preset, which also rewrites the six columns
        // under it.
        DetailRow = Row(register, SettingsCatalog.CustomerDisplayDetailPreset, _preset, () => ChoosePreset("standard"));
        DiscountsRow = Row(register, SettingsCatalog.CustomerDisplayShowDiscounts, _discounts, () => SetDiscounts(_discounts.Definition.Default));
        TaxRow = Row(register, SettingsCatalog.CustomerDisplayShowTax, _tax, () => SetTax(_tax.Definition.Default));
        UnitRow = Row(register, SettingsCatalog.CustomerDisplayShowUnitPrice, _unit, () => ShowUnitPrice = _unit.Definition.Default);
        SavingsRow = Row(register, SettingsCatalog.CustomerDisplayShowSavings, _savings, () => ShowSavings = _savings.Definition.Default);
        CountRow = Row(register, SettingsCatalog.CustomerDisplayShowItemCount, _count, () => ShowItemCount = _count.Definition.Default);
        CustomerRow = Row(register, SettingsCatalog.CustomerDisplayShowCustomer, _customer, () => ShowCustomer = _customer.Definition.Default);
        ThemeRow = Row(register, SettingsCatalog.CustomerDisplayTheme, _theme, () => SetTheme(_theme.Definition.Default));
        ScaleRow = Row(register, SettingsCatalog.CustomerDisplayScale, _scale, () => ChooseScale(_scale.Definition.Default));
        IdleRow = Row(register, SettingsCatalog.CustomerDisplayIdleMessage, _idle, () => IdleText = _idle.Definition.Default);
        LanguageRow = Row(register, SettingsCatalog.CustomerDisplayLanguage, _language, () => ChooseLanguage(_language.Definition.Default));
        LogoRow = Row(register, SettingsCatalog.CustomerDisplayShowLogo, _showLogo, () => ShowLogo = _showLogo.Definition.Default);
        LogoSizeRow = Row(register, SettingsCatalog.CustomerDisplayLogoSize, _logoSize, () => ChooseTextSize(_logoSize, _logoSize.Definition.Default));
        LogoImageRow = Row(register, SettingsCatalog.CustomerDisplayLogoImage, _logoImage, RemoveLogoImage);
        ShowShopNameRow = Row(register, SettingsCatalog.CustomerDisplayShowShopName, _showShopName, () => ShowShopName = _showShopName.Definition.Default);
        ShopNameRow = Row(register, SettingsCatalog.CustomerDisplayShopName, _shopName, () => ShopName = _shopName.Definition.Default);
        ShopNameSizeRow = Row(register, SettingsCatalog.CustomerDisplayShopNameSize, _nameSize, () => ChooseTextSize(_nameSize, _nameSize.Definition.Default));
        NameUrduRow = Row(register, SettingsCatalog.CustomerDisplayShopNameUrdu, _nameUrdu, () => NameUrdu = _nameUrdu.Definition.Default);
        NameUrduSizeRow = Row(register, SettingsCatalog.CustomerDisplayShopNameUrduSize, _nameUrduSize, () => ChooseTextSize(_nameUrduSize, _nameUrduSize.Definition.Default));
        UrduOnlyRow = Row(register, SettingsCatalog.CustomerDisplayShopNameUrduOnly, _urduOnly, () => NameUrduOnly = _urduOnly.Definition.Default);
        IdleSizeRow = Row(register, SettingsCatalog.CustomerDisplayIdleSize, _idleSize, () => ChooseTextSize(_idleSize, _idleSize.Definition.Default));
        IdleUrduRow = Row(register, SettingsCatalog.CustomerDisplayIdleMessageUrdu, _idleUrdu, () => IdleUrdu = _idleUrdu.Definition.Default);
        IdleUrduSizeRow = Row(register, SettingsCatalog.CustomerDisplayIdleUrduSize, _idleUrduSize, () => ChooseTextSize(_idleUrduSize, _idleUrduSize.Definition.Default));
        PoleRow = Row(register, SettingsCatalog.CustomerDisplayCharacterEnabled, _pole, () => PoleOn = _pole.Definition.Default);
        PoleHostRow = Row(register, SettingsCatalog.CustomerDisplayCharacterHost, _poleHost, () => PoleHost = _poleHost.Definition.Default);
        PolePortRow = Row(register, SettingsCatalog.CustomerDisplayCharacterPort, _polePort, () => PolePortText = _polePort.Definition.Default.ToString(CultureInfo.CurrentCulture));

        // The preview reads one fixed frame, built already so it shows against construction rather
        // than a blank surface until the first refresh.
        _source = new FixedCustomerDisplayFrameSource(CustomerDisplayProjector.ProjectIdle(string.Empty, string.Empty));

        // Before Preview — the logo it shows falls back to this one.
        _shopLogo = logo;
        LogoPicker = new LogoPickerViewModel(
            localiser,
            SetupDisplayStringKeys.LogoImageRemove,
            SetupDisplayStringKeys.LogoImageNone);
        _logoChosenCommand = new SetupPartCommand(args =>
        {
            if (args is LogoFile file)
            {
                ChooseLogoImage(file);
            }
        });
        _logoRemoveCommand = new SetupPartCommand(RemoveLogoImage);

        // The preview is built after LogoPicker and _shopLogo, because the next two lines feed it
        // the effective logo and fill the picker from the stored image.
        Preview = new CustomerDisplayViewModel(_source, CurrentOptions, formatter, language);
        Preview.SetLogo(EffectiveLogo());
        ShowChosenLogo(string.Empty);

        // Built once and KEPT: each refresh fills the same collections rather than handing the
        // combo boxes a fresh list each time.
        Monitors = [];
        TextSizeChoices = [];
        LogoSizeChoices = [];
        SalesMonitors = [];
        LayoutCards = [];
        ScaleChoices = [];
        LanguageChoices = [];

        MainDisplayNotice = new CustomerDisplayMainDisplayNotice(
            localiser,
            displaySettings ?? new NoDisplaySettingsOpener(),
            notify ?? (_ => { }));

        // Before the choice lists: they build their labels from _words, so reading it any earlier
        // would hand every list empty text.
        BuildWords();
        // Every builder from here on reads _words or the localiser for its labels, which is why
        // BuildWords runs just before them.
        BuildScaleChoices();
        BuildTextSizeChoices();
        BuildLogoSizeChoices();
        BuildLanguageChoices();
        // The monitor listing looks up _words by key, such as "MainDisplay" and "Facing", so a
        // missing key throws here.
        ReloadMonitors();
        BuildLayoutCards();
        // The last step: it reads _words, the layout, the preset and the theme, all of which are
        // set by now.
        RebuildPreview();
    }

    /// <summary>Raised when a value is edited so the host can report the unsaved-change count.</summary>
    public event EventHandler? Edited;

    // ===== The one switch =======================================================================

    public bool CanChange { get; }

    /// <summary>The frame the preview draws.</summary>
    public CustomerDisplayViewModel Preview { get; }

    public SettingRowViewModel EnabledRow { get; }
    public SettingRowViewModel MonitorRow { get; }
    public SettingRowViewModel SalesMonitorRow { get; }
    public SettingRowViewModel LayoutRow { get; }
    public SettingRowViewModel DetailRow { get; }
    public SettingRowViewModel DiscountsRow { get; }
    public SettingRowViewModel TaxRow { get; }
    public SettingRowViewModel UnitRow { get; }
    public SettingRowViewModel SavingsRow { get; }
    public SettingRowViewModel CountRow { get; }
    public SettingRowViewModel CustomerRow { get; }
    public SettingRowViewModel ThemeRow { get; }
    public SettingRowViewModel ScaleRow { get; }
    public SettingRowViewModel IdleRow { get; }
    public SettingRowViewModel LanguageRow { get; }
    public SettingRowViewModel PoleRow { get; }
    public SettingRowViewModel PoleHostRow { get; }
    public SettingRowViewModel PolePortRow { get; }
    public bool ShowScreen { get => _enabled.Current; set => SetEnabled(value); }

    // ===== Screen ===============================================================================

    /// <summary>Built once per construction and KEPT; each listing refills it.</summary>
    public ObservableCollection<CustomerDisplayMonitorChoice> Monitors { get; }

    /// <summary>The separate screen behind the quick-sale window. Kept exactly like
    /// <see cref="Monitors"/>: read each NOW from the same <c>_monitors</c> source.</summary>
    public ObservableCollection<CustomerDisplayMonitorChoice> SalesMonitors { get; }

    /// <summary>True once there is at least one screen to pick; otherwise the page shows its empty
    /// state.</summary>
    public bool HasMonitors => Monitors.Count > 0;
    public bool HasNoMonitors => Monitors.Count == 0;

    /// <summary>True with exactly one screen.</summary>
    public bool OnlyOneScreen => Monitors.Count == 1;

    /// <summary>Raised to the cashier when, and only when, the chosen customer screen would cover the
    /// main display. The XAML binds <c>MainDisplayNotice.IsVisible</c>.</summary>
    public CustomerDisplayMainDisplayNotice MainDisplayNotice { get; }

    /// <summary>Lists the screens again.</summary>
    public void RefreshMonitors()
    {
        ReloadMonitors();
        Notify(string.Empty);
    }

    private void UpdateMainDisplayWarning()
    {
        var selected = SelectedMonitorId;
        var listed = Listed;

        // Fed the enabled value too: a customer screen that is off covers nothing and must not warn.
        MainDisplayNotice.Update(CustomerDisplayPlacement.WarnsOfMainDisplay(
            _enabled.Current,
            [.. listed.Select(monitor => new ScreenFacts(monitor.Bounds, monitor.IsPrimary))],
            listed.FirstOrDefault(monitor => string.Equals(monitor.Id, selected, StringComparison.Ordinal)) is { } given
                ? new ScreenFacts(given.Bounds, given.IsPrimary)
                : null));
    }

    /// <summary>Always false: the pole display section is not shown on this page.</summary>
    public bool ShowPoleDisplay => false;
    public string MonitorsFoundText => _localiser.Plural(
        SetupDisplayStringKeys.MonitorsFound, Monitors.Count, null);

    // ===== The test card ========================================================================

    /// <summary>Disabled until a screen is chosen — a test card with nowhere to go is refused here at
    /// the source, not surfaced as an error after the click.</summary>
    public bool CanShowTest => SelectedMonitorId.Length > 0;

    /// <summary>Opens the test window on the chosen screen.</summary>
    public void ShowTestScreen()
    {
        // The same test that disables the button is repeated here, so a call from code still sends
        // nothing when no screen is chosen.
        if (CanShowTest)
        {
            _showTest(SelectedMonitorId, CurrentOptions, _idle.Current, EffectiveLogo());
        }
    }

    /// <summary>
    /// A fresh copy of the current listing on each read, so callers see the screens as they were
    /// after the last reload.
    /// </summary>
    /// <summary>
    /// Where the customer screen goes when no saved pick stands: the first listed screen that is
    /// not the sales screen, the only screen when there is just one, or none.
    /// </summary>
    private static string DefaultMonitorId(IReadOnlyList<CustomerDisplayMonitor> listed, string sales) =>
        listed.FirstOrDefault(monitor => !string.Equals(monitor.Id, sales, StringComparison.Ordinal))?.Id
            ?? (listed.Count == 1 ? listed[0].Id : string.Empty);

    /// <summary>
    /// The display as this page has it now, unsaved edits included, resolved by the same rules the
    /// saved settings are read by, so the preview and the test screen show what Save would keep.
    /// </summary>
    private CustomerDisplayOptions CurrentOptions() => new()
    {
        Layout = CustomerDisplayLayouts.Resolve(_layout.Current, _businessType()),
        Dark = string.Equals(_theme.Current, "dark", StringComparison.Ordinal),
        DiscountsOnLines = !string.Equals(_discounts.Current, "total", StringComparison.Ordinal),
        Tax = _tax.Current switch
        {
            "line" => CustomerDisplayTaxMode.Line,
            "off" => CustomerDisplayTaxMode.Off,
            _ => CustomerDisplayTaxMode.Total,
        },
        ShowUnitPrice = _unit.Current,
        ShowSavings = _savings.Current,
        ShowItemCount = _count.Current,
        ShowCustomer = _customer.Current,
        ScalePercent = CustomerDisplayScales.Resolve(_scale.Current),
        ShowLogo = _showLogo.Current,
        LogoSizePercent = CustomerDisplayLogoSizes.Resolve(_logoSize.Current),
        ShowShopName = _showShopName.Current,
        ShopName = _shopName.Current,
        ShopNameSizePercent = CustomerDisplayTextSizes.Resolve(_nameSize.Current),
        ShopNameUrdu = _nameUrdu.Current,
        ShopNameUrduSizePercent = CustomerDisplayTextSizes.Resolve(_nameUrduSize.Current),
        ShopNameUrduOnly = _urduOnly.Current,
        IdleSizePercent = CustomerDisplayTextSizes.Resolve(_idleSize.Current),
        IdleMessageUrdu = _idleUrdu.Current,
        IdleUrduSizePercent = CustomerDisplayTextSizes.Resolve(_idleUrduSize.Current),
    };

    private IReadOnlyList<CustomerDisplayMonitor> Listed =>
        [.. Monitors.Select(choice => choice.Monitor)];

    /// <summary>The screen behind the quick-sale window: the saved pick while it is still listed,
    /// else the screen detected as the sales screen, else none.</summary>
    private string SelectedSalesId
    {
        get
        {
            var listed = Listed;
            var index = CustomerDisplayMonitors.IndexOf(listed, _salesMonitor.Current);
            // The saved sales pick counts only while it is still in the current listing. After
            // that comes the first screen flagged as the sales screen, and an empty string when
            // neither exists.
            return index >= 0 ? listed[index].Id : listed.FirstOrDefault(monitor => monitor.IsSalesScreen)?.Id ?? string.Empty;
        }
    }

    private string SelectedMonitorId
    {
        get
        {
            var sales = SelectedSalesId;
            var listed = Listed;
            var index = CustomerDisplayMonitors.IndexOf(listed, _monitor.Current);
            // A saved customer pick that is still listed is kept, unless it names the same screen
            // as the sales pick. That collision is allowed only with exactly one screen. In every
            // other case the choice falls to DefaultMonitorId.
            if (index >= 0 && (listed.Count == 1 || !string.Equals(listed[index].Id, sales, StringComparison.Ordinal)))
            {
                return listed[index].Id;
            }

            return DefaultMonitorId(listed, sales);
        }
    }

    /// <summary>The first listed screen other than <paramref name="id"/>; empty when there is
    /// none.</summary>
    private static string OtherThan(IReadOnlyList<CustomerDisplayMonitor> list, string id) =>
        list.FirstOrDefault(monitor => !string.Equals(monitor.Id, id, StringComparison.Ordinal))?.Id ?? string.Empty;

    private void ReloadMonitors()
    {
        Monitors.Clear();
        SalesMonitors.Clear();

        var listed = _monitors();
        for (var index = 0; index < listed.Count; index++)
        {
            var monitor = listed[index];
            // The details always start with the size, followed by "Main display" and "Sales
            // screen" when those flags are set, for example "1920×1080 · Main display".
            var facts = new List<string>(3) { monitor.Size };
            if (monitor.IsPrimary)
            {
                facts.Add(_words["MainDisplay"]);
            }

            if (monitor.IsSalesScreen)
            {
                facts.Add(_words["SalesScreen"]);
            }

            var details = string.Join(" · ", facts);
            // Screens are numbered 1, 2, 3 in listing order, so a screen's number can change when
            // another screen is unplugged.
            var number = (index + 1).ToString(CultureInfo.CurrentCulture);
            var name = monitor.Name.Length == 0
                ? _localiser.Text(SetupDisplayStringKeys.MonitorNumber, new Dictionary<string, string> { ["number"] = number })
                : _localiser.Text(SetupDisplayStringKeys.MonitorName, new Dictionary<string, string>
                {
                    ["number"] = number,
                    ["name"] = monitor.Name,
                });

            // Both lists name the same screens; each choice writes its own pick.
            Monitors.Add(new CustomerDisplayMonitorChoice(monitor, name, details, _words["Facing"], choice => ChooseMonitor(choice.Monitor.Id)));
            SalesMonitors.Add(new CustomerDisplayMonitorChoice(monitor, name, details, _words["SalesFacing"], choice => ChooseSalesMonitor(choice.Monitor.Id)));
        }

        MarkMonitors();
    }

    /// <summary>Puts the current pick on a fresh set of choices, so just LOOKING at the list never
    /// writes anything. NOT <c>Changed()</c> — the pick has not changed, and a reported edit here
    /// would count an unsaved change the operator never made.</summary>
    private void MarkMonitors()
    {
        var sales = SelectedSalesId;
        foreach (var choice in SalesMonitors)
        {
            // Mark only sets the highlight and never goes through ChooseSalesMonitor, so marking
            // counts no edit.
            choice.Mark(string.Equals(choice.Monitor.Id, sales, StringComparison.Ordinal));
        }

        var selected = SelectedMonitorId;
        foreach (var choice in Monitors)
        {
            choice.Mark(string.Equals(choice.Monitor.Id, selected, StringComparison.Ordinal));
        }

        UpdateMainDisplayWarning();
    }

    private void ChooseMonitor(string id)
    {
        // The customer screen and the sales screen never share a screen: picking the sales screen
        // here moves the sales screen to the previous pick, else to another screen.
        var previousSales = SelectedSalesId;
        // Both previous picks are read before _monitor.Current is written, because SelectedSalesId
        // and SelectedMonitorId are computed from the current values and would already reflect the
        // new choice afterwards.
        var previous = SelectedMonitorId;
        var listed = Listed;
        _monitor.Current = id;

        // Only a real pick can collide, and only when there is more than one screen to move the
        // sales pick to. Example with screens A, B and C, customer on A and sales on B: choosing B
        // here moves sales to A. If the previous customer pick is empty or is already B, sales
        // goes to the first listed screen that is not B. With a single screen, both picks may name
        // it.
        if (id.Length > 0 && listed.Count > 1 && string.Equals(id, previousSales, StringComparison.Ordinal))
        {
            _salesMonitor.Current = previous.Length > 0 && !string.Equals(previous, id, StringComparison.Ordinal)
                ? previous
                : OtherThan(listed, id);
        }

        MarkMonitors();
        Changed();
    }

    private void ChooseSalesMonitor(string id)
    {
        var previousMonitor = SelectedMonitorId;
        var previous = SelectedSalesId;
        var listed = Listed;
        _salesMonitor.Current = id;

        // The mirror of ChooseMonitor: choosing the customer screen as the sales screen pushes the
        // customer pick to the previous sales pick, else to the first other listed screen. Nothing
        // moves when the id is empty or only one screen is listed.
        if (id.Length > 0 && listed.Count > 1 && string.Equals(id, previousMonitor, StringComparison.Ordinal))
        {
            _monitor.Current = previous.Length > 0 && !string.Equals(previous, id, StringComparison.Ordinal)
                ? previous
                : OtherThan(listed, id);
        }

        MarkMonitors();
        Changed();
    }

    // ===== Layout and theme =====================================================================

    /// <summary>Built once per construction and KEPT, so a later refresh carries each card's own drawing.</summary>
    public ObservableCollection<CustomerDisplayLayoutCard> LayoutCards { get; }

    private CustomerDisplayLayout EffectiveLayout =>
        CustomerDisplayLayouts.Resolve(_layout.Current, _businessType());

    private void BuildLayoutCards()
    {
        LayoutCards.Clear();

        // A suggestion that shows only on the COMPUTED card would pick a layout itself; on every card
        // it is a fact about the business, and the cashier's choice here is what is stored.
        var suggested = CustomerDisplayLayouts.SuggestedFor(_businessType());
        var suggestion = _words["Suggested"];

        Card(CustomerDisplayLayout.List, "LayoutList", "SuitsList");
        Card(CustomerDisplayLayout.Spotlight, "LayoutSpotlight", "SuitsSpotlight");
        Card(CustomerDisplayLayout.Tiles, "LayoutTiles", "SuitsTiles");
        Card(CustomerDisplayLayout.Split, "LayoutSplit", "SuitsSplit");

        MarkLayouts();

        void Card(CustomerDisplayLayout layout, string name, string suits) =>
            LayoutCards.Add(new CustomerDisplayLayoutCard(
                layout,
                _words[name],
                _words[suits],
                suggested == layout ? suggestion : string.Empty,
                _ => ChooseLayout(TokenOf(layout))));
    }

    /// <summary>Puts the current pick on a fresh set of cards, so just LOOKING at the page never
    /// writes — a refresh must not count an unsaved change the operator never made.</summary>
    private void MarkLayouts()
    {
        var current = EffectiveLayout;
        foreach (var card in LayoutCards)
        {
            card.Mark(card.Layout == current);
        }
    }

    private static string TokenOf(CustomerDisplayLayout layout) =>
        CustomerDisplayLayouts.All.First(entry => entry.Item1 == layout).Item2;

    private void ChooseLayout(string token)
    {
        _layout.Current = token;
        MarkLayouts();
        Changed();
    }

    public bool IsThemeLight
    {
        // Any theme token other than "dark", including an empty one, reads as light.
        get => !IsThemeDark;
        set
        {
            // A false write is ignored: a radio button reports false when its partner is checked,
            // and acting on it would undo the partner's choice.
            if (value)
            {
                SetTheme("light");
            }
        }
    }

    public bool IsThemeDark
    {
        get => string.Equals(_theme.Current, "dark", StringComparison.Ordinal);
        set
        {
            if (value)
            {
                SetTheme("dark");
            }
        }
    }

    private void SetTheme(string token)
    {
        _theme.Current = token;
        Changed();
    }

    /// <summary>Built once and KEPT — the same reason as the monitor choices.</summary>
    public ObservableCollection<CustomerDisplayScaleChoice> ScaleChoices { get; }

    public CustomerDisplayScaleChoice? SelectedScale
    {
        get => ScaleChoices.FirstOrDefault(choice => string.Equals(choice.Token, _scale.Current, StringComparison.Ordinal));
        set
        {
            // Null arrives while the combo box's list is refilled, and the current token arrives
            // when the binding re-reads its own value. Both are ignored so that neither counts as
            // an edit.
            if (value is not null && !string.Equals(value.Token, _scale.Current, StringComparison.Ordinal))
            {
                ChooseScale(value.Token);
            }
        }
    }

    private void BuildScaleChoices()
    {
        ScaleChoices.Clear();
        foreach (var percent in SettingsCatalog.CustomerDisplayScale.Options)
        {
            ScaleChoices.Add(new CustomerDisplayScaleChoice(
                percent,
                _localiser.Text(SetupDisplayStringKeys.ScalePercent, new Dictionary<string, string> { ["percent"] = percent })));
        }
    }

    private void ChooseScale(string token)
    {
        _scale.Current = token;
        Changed();
    }

    /// <summary>Built once and KEPT, and only shown with two languages to choose from: with one there
    /// is no question to ask, and a one-item combo box presented as a choice misleads more than it helps.</summary>
    public ObservableCollection<CustomerDisplayLanguageChoice> LanguageChoices { get; }
    public bool HasLanguageChoice => LanguageChoices.Count > 1;

    public CustomerDisplayLanguageChoice? SelectedLanguage
    {
        get => LanguageChoices.FirstOrDefault(choice => string.Equals(choice.Token, _language.Current, StringComparison.Ordinal));
        set
        {
            if (value is not null && !string.Equals(value.Token, _language.Current, StringComparison.Ordinal))
            {
                ChooseLanguage(value.Token);
            }
        }
    }

    private void BuildLanguageChoices()
    {
        LanguageChoices.Clear();
        foreach (var tag in EmbeddedCatalogs.AvailableLanguages())
        {
            // Falls back to the raw language tag when a catalogue has no language name, or holds
            // it only as a plural entry.
            var display = EmbeddedCatalogs.Load(tag).TryGet(StringKeys.LanguageName, out var entry) && !entry.IsPlural
                ? entry.Text
                : tag.Value;
            LanguageChoices.Add(new CustomerDisplayLanguageChoice(tag.Value, display));
        }
    }

    private void ChooseLanguage(string token)
    {
        _language.Current = token;
        Changed();
    }

    // ===== Detail presets and the six rows ======================================================

    public bool IsPresetSimple { get => _preset.Current == "simple"; set => PickPreset(value, "simple"); }
    public bool IsPresetStandard { get => _preset.Current == "standard"; set => PickPreset(value, "standard"); }
    public bool IsPresetFull { get => _preset.Current == "full"; set => PickPreset(value, "full"); }
    public bool IsPresetCustom { get => _preset.Current == "custom"; set => PickPreset(value, "custom"); }

    private void PickPreset(bool chosen, string preset)
    {
        if (chosen)
        {
            ChoosePreset(preset);
        }
    }

    private void ChoosePreset(string preset)
    {
        // Custom has NO six to set — it means the store holds a mix no preset matches, and the page
        // is the ONLY place that produces one. A command bar choosing Custom would hand the operator
        // a detail level it could not then show as itself.
        if (preset != "custom")
        {
            // The preset's six values are copied into the six slots one by one, so each slot can
            // become dirty on its own and is counted separately in EditCount.
            var (discountLines, tax, unitPrice, savings, itemCount, customer) = CustomerDisplayPresets.Of(preset);
            _discounts.Current = discountLines ? "line" : "total";
            // Any tax mode other than Line and Off is stored as "total".
            _tax.Current = tax switch
            {
                CustomerDisplayTaxMode.Line => "line",
                CustomerDisplayTaxMode.Off => "off",
                _ => "total",
            };
            _unit.Current = unitPrice;
            _savings.Current = savings;
            _count.Current = itemCount;
            _customer.Current = customer;
        }

        _preset.Current = preset;
        Changed();
    }

    private void SixChanged()
    {
        // Editing a column moves the page to whichever preset now matches — Custom exactly when none
        // does — so the four radio buttons can never disagree with the six columns under them.
        _preset.Current = CustomerDisplayPresets.Match(
            _discounts.Current != "total",
            _tax.Current switch { "line" => CustomerDisplayTaxMode.Line, "off" => CustomerDisplayTaxMode.Off, _ => CustomerDisplayTaxMode.Total },
            _unit.Current,
            _savings.Current,
            _count.Current,
            _customer.Current);
        Changed();
    }

    /// <summary>
    /// Any token other than "total" reads as line discounts, consistent with SixChanged.
    /// </summary>
    public bool IsDiscountsLine { get => _discounts.Current != "total"; set { if (value) SetDiscounts("line"); } }
    public bool IsDiscountsTotal { get => _discounts.Current == "total"; set { if (value) SetDiscounts("total"); } }

    private void SetDiscounts(string token) { _discounts.Current = token; SixChanged(); }

    public bool IsTaxLine { get => _tax.Current == "line"; set { if (value) SetTax("line"); } }
    public bool IsTaxTotal { get => _tax.Current == "total"; set { if (value) SetTax("total"); } }
    public bool IsTaxOff { get => _tax.Current == "off"; set { if (value) SetTax("off"); } }

    private void SetTax(string token) { _tax.Current = token; SixChanged(); }

    public bool ShowUnitPrice { get => _unit.Current; set { _unit.Current = value; SixChanged(); } }
    public bool ShowSavings { get => _savings.Current; set { _savings.Current = value; SixChanged(); } }
    public bool ShowItemCount { get => _count.Current; set { _count.Current = value; SixChanged(); } }
    public bool ShowCustomer { get => _customer.Current; set { _customer.Current = value; SixChanged(); } }

    // ===== Idle message =========================================================================

    /// <summary>The sentence the screen shows when nothing is being sold. Held TRIMMED.</summary>
    public string IdleText
    {
        get => _idle.Current;
        set
        {
            // Null is stored as empty, and surrounding spaces are dropped before comparing with
            // the saved value, so adding trailing spaces alone does not make the row dirty.
            _idle.Current = (value ?? string.Empty).Trim();
            Changed();
        }
    }

    // ===== Shop-name logo, size and Urdu ========================================================

    public SettingRowViewModel LogoRow { get; }
    public SettingRowViewModel LogoSizeRow { get; }
    public SettingRowViewModel LogoImageRow { get; }
    public SettingRowViewModel ShowShopNameRow { get; }
    public SettingRowViewModel ShopNameRow { get; }
    public SettingRowViewModel ShopNameSizeRow { get; }
    public SettingRowViewModel NameUrduRow { get; }
    public SettingRowViewModel NameUrduSizeRow { get; }
    public SettingRowViewModel UrduOnlyRow { get; }
    public SettingRowViewModel IdleSizeRow { get; }
    public SettingRowViewModel IdleUrduRow { get; }
    public SettingRowViewModel IdleUrduSizeRow { get; }

    /// <summary>Built once and kept, like every other choice on the page.</summary>
    public ObservableCollection<CustomerDisplayScaleChoice> TextSizeChoices { get; }
    public ObservableCollection<CustomerDisplayScaleChoice> LogoSizeChoices { get; }

    public CustomerDisplayScaleChoice? SelectedLogoSize
    {
        get => LogoSizeChoices.FirstOrDefault(choice => string.Equals(choice.Token, _logoSize.Current, StringComparison.Ordinal));
        set => PickTextSize(_logoSize, value);
    }

    public bool ShowLogo { get => _showLogo.Current; set { _showLogo.Current = value; Changed(); } }
    public bool ShowShopName { get => _showShopName.Current; set { _showShopName.Current = value; Changed(); } }

    /// <summary>The choose/change/remove control the Company tab uses, bound to the logo stored here.</summary>
    public LogoPickerViewModel LogoPicker { get; }

    /// <summary>The picker's commands, set once in the constructor.</summary>
    public ICommand LogoChosenCommand => _logoChosenCommand;

    public ICommand LogoRemoveCommand => _logoRemoveCommand;

    /// <summary>The Size beside the logo says what a live customer window benefits from; this line
    /// puts the size of the FILE beside it and says what the store does when that is too much.</summary>
    public string LogoImageNote => _words["LogoImageNote"];

    /// <summary>What the shop uploaded, unwrapped — empty when the box is empty.</summary>
    private byte[] ChosenLogoBytes()
    {
        var encoded = _logoImage.Current;
        if (encoded.Length == 0)
        {
            return [];
        }

        try
        {
            return Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            // A box hand-edited into something that is no longer base64 is not worth a crash here;
            // the page falls back to the shop logo and the picker shows its empty state.
            return [];
        }
    }

    /// <summary>The logo the shop uploaded here, else the shop's own logo.</summary>
    private ReadOnlyMemory<byte> EffectiveLogo()
    {
        var chosen = ChosenLogoBytes();
        // An empty or undecodable stored image both produce an empty array, so either one falls
        // back to the shop logo.
        return chosen is { Length: > 0 } ? chosen : _shopLogo;
    }

    /// <summary>Decodes for display only. A decode failure here is not an error: null tells the
    /// caller the file could not be read.</summary>
    private static Avalonia.Media.Imaging.Bitmap? DecodeForPicker(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            // Decoded at 480 pixels wide for the picker thumbnail only. Nothing decoded here is
            // stored.
            return Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 480,
                Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>Reduces whatever was chosen — any format the decoder reads — to a 640px-wide PNG.
    /// Null means it could not be reduced.</summary>
    private static byte[]? ReduceLogo(byte[] bytes)
    {
        try
        {
            using var input = new MemoryStream(bytes);
            // The stored image is the PNG re-encoding of a 640-pixel-wide decode, whatever format
            // the original file was.
            using var bitmap = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(input, 640,
                Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            using var output = new MemoryStream();
            bitmap.Save(output, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
            return output.ToArray();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    private void ShowChosenLogo(string fileName)
    {
        var chosen = ChosenLogoBytes();
        var bitmap = chosen is { Length: > 0 } ? DecodeForPicker(chosen) : null;
        if (bitmap is null)
        {
            LogoPicker.Clear();
            return;
        }

        LogoPicker.ShowColour(bitmap, fileName, _localiser.Text(SetupBusinessStringKeys.LogoFileDetail,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["kb"] = Math.Max(1, (chosen.Length + 1023) / 1024).ToString(CultureInfo.InvariantCulture),
                ["width"] = bitmap.PixelSize.Width.ToString(CultureInfo.InvariantCulture),
                ["height"] = bitmap.PixelSize.Height.ToString(CultureInfo.InvariantCulture),
            }));
    }

    /// <summary>Stores the chosen logo, refusing a file that cannot be read.</summary>
    public void ChooseLogoImage(LogoFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        var bytes = file.Bytes;
        // An empty or unreadable file is refused before the size check, so only an image the
        // decoder can read is ever reduced or stored.
        using var probe = bytes.Length == 0 ? null : DecodeForPicker(bytes);
        if (probe is null)
        {
            LogoPicker.Refuse(LogoPicker.ReadFailedText);
            return;
        }

        // A file larger than the store takes is reduced to a 640px-wide PNG first, and refused only
        // when that is still too large.
        if (bytes.Length > 262144)
        {
            var reduced = ReduceLogo(bytes);
            // A null reduction and an oversized one lead to the same refusal text, so the operator
            // is told the file is too large either way.
            if (reduced is null || reduced.Length > 262144)
            {
                LogoPicker.Refuse(_words["LogoImageTooLarge"]);
                return;
            }

            bytes = reduced;
        }

        // The slot is written before ShowChosenLogo runs, because that method reads the image back
        // out of _logoImage.Current.
        _logoImage.Current = Convert.ToBase64String(bytes);
        ShowChosenLogo(file.FileName);
        Preview.SetLogo(bytes);
        Changed();
    }

    /// <summary>Drops the stored logo — the shop's Settings → Company logo is what shows from then on.</summary>
    public void RemoveLogoImage()
    {
        _logoImage.Current = string.Empty;
        LogoPicker.Clear();
        // With the stored image gone, the preview falls back to the shop logo passed to the
        // constructor.
        Preview.SetLogo(_shopLogo);
        Changed();
    }

    /// <summary>The Shop name row. Held trimmed.</summary>
    public string ShopName
    {
        get => _shopName.Current;
        set
        {
            _shopName.Current = (value ?? string.Empty).Trim();
            Changed();
        }
    }

    /// <summary>The Urdu shop name. Empty means the English name alone.</summary>
    public string NameUrdu
    {
        get => _nameUrdu.Current;
        set
        {
            _nameUrdu.Current = (value ?? string.Empty).Trim();
            Changed();
        }
    }

    /// <summary>False with nothing typed, so XAML shows the one-setting-on-another-tab note above the
    /// Urdu rows — a row with nothing under it and no explanation reads like a broken row.</summary>
    public bool HasUrduName => _nameUrdu.Current.Length > 0;

    /// <summary>Urdu and nothing else on the window.</summary>
    public bool NameUrduOnly { get => _urduOnly.Current; set { _urduOnly.Current = value; Changed(); } }

    /// <summary>The Idle message's Urdu twin. Held trimmed.</summary>
    public string IdleUrdu
    {
        get => _idleUrdu.Current;
        set
        {
            _idleUrdu.Current = (value ?? string.Empty).Trim();
            Changed();
        }
    }

    public CustomerDisplayScaleChoice? SelectedNameSize { get => SizeOf(_nameSize); set => PickTextSize(_nameSize, value); }
    public CustomerDisplayScaleChoice? SelectedNameUrduSize { get => SizeOf(_nameUrduSize); set => PickTextSize(_nameUrduSize, value); }
    public CustomerDisplayScaleChoice? SelectedIdleSize { get => SizeOf(_idleSize); set => PickTextSize(_idleSize, value); }
    public CustomerDisplayScaleChoice? SelectedIdleUrduSize { get => SizeOf(_idleUrduSize); set => PickTextSize(_idleUrduSize, value); }

    private CustomerDisplayScaleChoice? SizeOf(Slot<string> slot) =>
        TextSizeChoices.FirstOrDefault(choice => string.Equals(choice.Token, slot.Current, StringComparison.Ordinal));

    private void PickTextSize(Slot<string> slot, CustomerDisplayScaleChoice? choice)
    {
        // The same guard as SelectedScale: null and an unchanged token write nothing, so
        // re-binding never raises Edited.
        if (choice is not null && !string.Equals(choice.Token, slot.Current, StringComparison.Ordinal))
        {
            ChooseTextSize(slot, choice.Token);
        }
    }

    private void ChooseTextSize(Slot<string> slot, string token)
    {
        slot.Current = token;
        Changed();
    }

    private void BuildLogoSizeChoices()
    {
        LogoSizeChoices.Clear();
        foreach (var percent in SettingsCatalog.CustomerDisplayLogoSize.Options)
        {
            LogoSizeChoices.Add(new CustomerDisplayScaleChoice(
                percent,
                _localiser.Text(SetupDisplayStringKeys.ScalePercent, new Dictionary<string, string> { ["percent"] = percent })));
        }
    }

    private void BuildTextSizeChoices()
    {
        TextSizeChoices.Clear();
        foreach (var percent in SettingsCatalog.CustomerDisplayShopNameSize.Options)
        {
            TextSizeChoices.Add(new CustomerDisplayScaleChoice(
                percent,
                _localiser.Text(SetupDisplayStringKeys.ScalePercent, new Dictionary<string, string> { ["percent"] = percent })));
        }
    }

    // ===== Retailer pole ========================================================================

    public bool PoleOn { get => _pole.Current; set { _pole.Current = value; Changed(); } }

    public string PoleHost
    {
        get => _poleHost.Current;
        set
        {
            _poleHost.Current = (value ?? string.Empty).Trim();
            Changed();
        }
    }

    public string PolePortText
    {
        get => _portText;
        set
        {
            _portText = value ?? string.Empty;
            // CurrentCulture, exactly as the port is shown in the box.
            if (long.TryParse(_portText, NumberStyles.None, CultureInfo.CurrentCulture, out var port) && port is >= 1 and <= 65535)
            {
                _polePort.Current = port;
                _portInvalid = false;
            }
            else
            {
                // The slot is left at its last good port, so Save writes that port and never the
                // text in the box.
                _portInvalid = true;
            }

            // Counted all the same: an invalid port is an edit too.
            Changed();
        }
    }

    /// <summary>True while the box holds something that is not a port; the slot keeps the last
    /// good port.</summary>
    public bool PortInvalid => _portInvalid;

    // ===== Preview state ========================================================================

    public bool IsPreviewIdle { get => _previewState == CustomerDisplayFrameKind.Idle; set => PickState(value, CustomerDisplayFrameKind.Idle); }
    public bool IsPreviewItem { get => _previewState == CustomerDisplayFrameKind.Cart; set => PickState(value, CustomerDisplayFrameKind.Cart); }
    public bool IsPreviewTender { get => _previewState == CustomerDisplayFrameKind.Tender; set => PickState(value, CustomerDisplayFrameKind.Tender); }
    public bool IsPreviewDone { get => _previewState == CustomerDisplayFrameKind.Completed; set => PickState(value, CustomerDisplayFrameKind.Completed); }

    /// <summary>
    /// The preview opens on the Cart frame.
    /// </summary>
    private CustomerDisplayFrameKind _previewState = CustomerDisplayFrameKind.Cart;

    private void PickState(bool chosen, CustomerDisplayFrameKind state)
    {
        // Re-choosing the current state rebuilds nothing and raises no bindings. A state change
        // never calls Changed, because the preview state is not a setting and never counts as an
        // edit.
        if (chosen && _previewState != state)
        {
            _previewState = state;
            RebuildPreview();
            Notify(string.Empty);
        }
    }

    private Dictionary<string, string> _words = [];

    private void RebuildPreview()
    {
        // The business name is read each time the preview is rebuilt, so a rename elsewhere shows
        // on the next refresh.
        var shopName = _businessName();
        var words = new CustomerDisplaySampleWords(
            [.. SetupDisplayStringKeys.SampleProducts.Select(key => _localiser.Text(key))],
            _localiser.Text(SetupDisplayStringKeys.SampleCustomer),
            _localiser.Text(SetupDisplayStringKeys.SampleCash),
            _localiser.Text(SetupDisplayStringKeys.SampleWallet),
            _localiser.Text(SetupDisplayStringKeys.SampleSaleNumber));

        _source.Show(CustomerDisplaySampleSale.Build(
            _previewState,
            _currency,
            shopName.Length > 0 ? shopName : _words["PreviewShopFallback"],
            _idle.Current,
            words,
            _now()));

        Preview.Refresh();

        // The summary is composed through the localiser rather than taken from _words, which is
        // why PreviewSummary is one of ComposedWords.
        PreviewSummaryText = _localiser.Text(SetupDisplayStringKeys.PreviewSummary,
            new Dictionary<string, string>
            {
                ["layout"] = LayoutName(EffectiveLayout),
                ["detail"] = PresetName(_preset.Current),
                ["colours"] = _words[IsThemeDark ? "ThemeDark" : "ThemeLight"],
            });
    }

    /// <summary>
    /// Any layout not named here is described as List.
    /// </summary>
    private string LayoutName(CustomerDisplayLayout layout) =>
        _words[layout switch
        {
            CustomerDisplayLayout.Spotlight => "LayoutSpotlight",
            CustomerDisplayLayout.Tiles => "LayoutTiles",
            CustomerDisplayLayout.Split => "LayoutSplit",
            _ => "LayoutList",
        }];

    /// <summary>
    /// Any unknown preset token is described as Standard, matching the default that DetailRow
    /// resets to.
    /// </summary>
    private string PresetName(string preset) =>
        _words[preset switch
        {
            "simple" => "PresetSimple",
            "full" => "PresetFull",
            "custom" => "PresetCustom",
            _ => "PresetStandard",
        }];

    /// <summary>A sentence beneath the preview naming what the screen shows.</summary>
    public string PreviewSummaryText { get; private set; } = string.Empty;

    // ===== Save and Discard =====================================================================

    /// <summary>The number of unsaved changes on this page, for the save bar.</summary>
    public int EditCount =>
        _slots.Count(slot => slot.IsDirty)
        // The port box holds an INVALID edit while this slot still holds the last good port, so
        // IsDirty alone would count nothing for a box the user typed into.
        + (_portInvalid ? 1 : 0);

    public async Task<SettingsSaveResult> SaveAsync(CancellationToken cancellationToken)
    {
        // Snapshot first, so the rows written are exactly the ones the bar counted.
        var dirty = _slots.Where(slot => slot.IsDirty).ToList();
        var who = _actor();
        var applied = 0;
        var refused = 0;
        var onlyPermission = true;
        var licenceLocked = false;

        // The rows are written one at a time, in _slots order, and each awaits its own change, so
        // a failure part-way through still leaves earlier rows committed.
        foreach (var slot in dirty)
        {
            // Each row is written at the narrowest scope its setting is kept at, for this page's
            // scope context; a scope with no identity here refuses the row.
            var scope = slot.Definition.NarrowestScope;
            if (who is null || _context.UidFor(scope) is not { } scopeUid)
            {
                refused++;
                onlyPermission &= who is null;
                continue;
            }

            var outcome = await _administration.ChangeAsync(who,
                new SettingChange(slot.Definition.Id, scope, scopeUid, slot.CurrentValue), cancellationToken).ConfigureAwait(true);
            // An unchanged value counts as written, so saving what is already stored is no refusal.
            if (outcome.Verdict == GuardVerdict.Executed
                && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
            {
                // Only a written row commits, so Saved catches up with Current only for rows that
                // were written.
                slot.Commit();
                applied++;
                continue;
            }

            refused++;
            onlyPermission &= outcome.Verdict == GuardVerdict.PermissionDenied;
            licenceLocked |= outcome.Verdict == GuardVerdict.LicenceLocked;
        }

        Changed();
        // Both counts, so a partial save says what happened instead of reading as a total failure
        // or a clean success.
        return new SettingsSaveResult(applied, refused, refused > 0 && onlyPermission, licenceLocked);
    }

    public void OnTabSelected(string tabKey)
    {
        // Entering (or returning to) this page lists the screens FRESH, so a screen plugged back in
        // shows without an app restart; it never counts an edit or discards one.
        if (string.Equals(tabKey, "display", StringComparison.Ordinal))
        {
            ReloadMonitors();
            Notify(string.Empty);
        }
    }

    public void Discard()
    {
        foreach (var slot in _slots)
        {
            slot.Discard();
        }

        // Slot.Discard does not touch the text box, so the box text and its invalid flag are
        // restored here from the saved port.
        _portText = _polePort.Saved.ToString(CultureInfo.CurrentCulture);
        _portInvalid = false;
        // Back to the saved picks, so a Discard restores the radio and Save (which writes nothing for
        // a clean page) can never push an edit made after the restore.
        MarkMonitors();
        MarkLayouts();
        ShowChosenLogo(string.Empty);
        Preview.SetLogo(EffectiveLogo());
        RebuildPreview();
        Notify(string.Empty);
    }

    private void Changed()
    {
        // The steps run in a fixed order: warning, layout marks, preview, bindings, and Edited
        // last. This way a host that reads EditCount in its handler sees the page already updated.
        // An empty name is the property-changed convention for every property at once.
        UpdateMainDisplayWarning();
        MarkLayouts();
        RebuildPreview();
        Notify(string.Empty);
        Edited?.Invoke(this, EventArgs.Empty);
    }

    private void SetEnabled(bool value)
    {
        _enabled.Current = value;
        Changed();
    }

    protected override void Resolve()
    {
        // A language change re-reads the plain words, every list built from them, the preview
        // summary and the main-display notice's own text.
        BuildWords();
        BuildScaleChoices();
        BuildTextSizeChoices();
        BuildLogoSizeChoices();
        ReloadMonitors();
        BuildLayoutCards();
        RebuildPreview();
        MainDisplayNotice.Reread();
    }

    private void BuildWords()
    {
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in typeof(SetupDisplayStringKeys).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Only ResourceKey fields are read. Composed keys are skipped so they do not turn up
            // as plain words.
            if (field.FieldType != typeof(ResourceKey) || ComposedWords.Contains(field.Name))
            {
                continue;
            }

            if (field.GetValue(null) is ResourceKey key)
            {
                words[field.Name] = _localiser.Text(key);
            }
        }

        // The whole dictionary is swapped in at once, so _words never holds a partly built set.
        _words = words;
    }

    // ===== Plumbing =============================================================================

    /// <summary>Registers one row from the hardware page's specs, reporting whether it is unsaved
    /// and whether it differs from the shipped default.</summary>
    private static SettingRowViewModel Row<T>(RegisterSettingRow register, SettingDefinition<T> definition, Slot<T> slot, Action reset)
    {
        // First throws when the definition's id is in neither the visible nor the hidden spec
        // list, so every setting tracked here needs a spec on the hardware page.
        var spec = HardwarePageViewModel.Specs
            .Concat(HardwarePageViewModel.HiddenSpecs)
            .First(candidate => string.Equals(candidate.Id, definition.Id, StringComparison.Ordinal));
        // The register receives lambdas, not values, so the row re-reads IsDirty and
        // DiffersFromShipped every time it asks.
        return register(spec, () => slot.IsDirty, () => slot.DiffersFromShipped, reset);
    }

    /// <summary>A tracked setting starting from its effective value for this page's scope context.</summary>
    private Slot<T> Of<T>(SettingDefinition<T> definition)
    {
        var context = _context;
        return new Slot<T>(definition, _settings.Effective(definition, ref context).Value);
    }

    /// <summary>One tracked setting held as SAVED + CURRENT.</summary>
    private sealed class Slot<T>(SettingDefinition<T> definition, T saved) : ISlot
    {
        public SettingDefinition<T> Definition { get; } = definition;
        SettingDefinition ISlot.Definition => Definition;

        public T Saved { get; private set; } = saved;

        public T Current { get; set; } = saved;

        /// <summary>
        /// Dirtiness compares Saved with Current using the type's default equality, so strings
        /// compare ordinally. Setting a value back to what was saved makes the row clean again.
        /// </summary>
        public bool IsDirty => !EqualityComparer<T>.Default.Equals(Saved, Current);

        /// <summary>True when this row holds something other than the catalogue's built-in default,
        /// so the row's Reset is shown only when there is something to reset.</summary>
        public bool DiffersFromShipped => !EqualityComparer<T>.Default.Equals(Current, Definition.Default);

        /// <summary>
        /// The current value is converted by the definition at the moment Save reads it, not when
        /// the value is edited.
        /// </summary>
        public SettingValue CurrentValue => Definition.Write(Current);

        /// <summary>
        /// Called only through ApplyRowOutcome, after a write was accepted.
        /// </summary>
        public void Commit() => Saved = Current;

        public void Discard() => Current = Saved;
    }

    private interface ISlot
    {
        SettingDefinition Definition { get; }
        bool IsDirty { get; }
        SettingValue CurrentValue { get; }
        void Commit();
        void Discard();
    }

    private readonly Slot<bool> _enabled;
    private readonly Slot<string> _monitor;
    private readonly Slot<string> _salesMonitor;
    private readonly Slot<string> _layout;
    private readonly Slot<string> _preset;
    private readonly Slot<string> _discounts;
    private readonly Slot<string> _tax;
    private readonly Slot<bool> _unit;
    private readonly Slot<bool> _savings;
    private readonly Slot<bool> _count;
    private readonly Slot<bool> _customer;
    private readonly Slot<string> _theme;
    private readonly Slot<string> _scale;
    private readonly Slot<string> _idle;
    private readonly Slot<string> _language;
    private readonly Slot<bool> _showLogo;
    private readonly Slot<string> _logoSize;
    private readonly Slot<string> _logoImage;
    private readonly Slot<bool> _showShopName;
    private readonly Slot<string> _shopName;
    private readonly Slot<string> _nameSize;
    private readonly Slot<string> _nameUrdu;
    private readonly Slot<string> _nameUrduSize;
    private readonly Slot<bool> _urduOnly;
    private readonly Slot<string> _idleSize;
    private readonly Slot<string> _idleUrdu;
    private readonly Slot<string> _idleUrduSize;
    private readonly Slot<bool> _pole;
    private readonly Slot<string> _poleHost;
    private readonly Slot<long> _polePort;
    private readonly List<ISlot> _slots;

    private string _portText;
    private bool _portInvalid;
}
