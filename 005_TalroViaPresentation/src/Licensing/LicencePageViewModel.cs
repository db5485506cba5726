using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The <c>Settings > Licence</c> page. It shows everything about this copy and the rights it
/// holds. It saves nothing, so it has no Save button and never becomes dirty.
///
/// The page has four cards: Licence (what the grant says), This computer (the codes the
/// grant is checked against), Subscriptions, and Help.
///
/// <para>The trial card appears only while a trial runs. Its days are counted back from the
/// end of the trial.</para>
/// </summary>
[EditionFeature(Feature.Flow)]
public sealed class LicencePageViewModel : SettingsPageViewModel
{
    /// <summary>The Licence tab's key.</summary>
    public const string LicenceTab = "licence";

    /// <summary>The Subscriptions tab's key.</summary>
    public const string SubscriptionsTab = "subscriptions";

    /// <summary>The two tabs of the page.</summary>
    public static IReadOnlyList<SettingsTabSpec> TabSpecs { get; } =
    [
        new(LicenceTab, SetupLicenceStringKeys.TabLicence),
        new(SubscriptionsTab, SetupLicenceStringKeys.TabSubscriptions)
    ];

    private readonly Func<LicenceStanding> standing;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<IValueFormatter> formatter;
    private readonly Func<string> ownerAccount;
    private readonly Func<DateTimeOffset?> lastCheck;
    private readonly Func<DateTimeOffset?> issuedOn;
    private readonly Action? activate;
    private readonly Func<Uri, Task<bool>> openLink;
    private readonly Func<string, string, Task<bool>>? openChat;
    private readonly Func<Task>? readStores;
    private readonly Func<string>? deviceCode;
    private readonly Func<string>? computerCode;

    /// <summary>The rows, reasoned about the same way the Setup pages' rows are.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } =
    [
        new("licence.state", SetupLicenceStringKeys.RowStateLabel,
            SetupLicenceStringKeys.RowStateExplanation, LicenceTab,
            Synonyms: SetupLicenceStringKeys.RowStateSynonyms,
            Feature: Feature.Flow),
        new("licence.business", SetupLicenceStringKeys.RowBusinessLabel,
            SetupLicenceStringKeys.RowBusinessExplanation, LicenceTab,
            Feature: Feature.Flow),
        new("licence.account", SetupLicenceStringKeys.RowAccountLabel,
            SetupLicenceStringKeys.RowAccountExplanation, LicenceTab,
            Synonyms: SetupLicenceStringKeys.RowAccountSynonyms,
            Feature: Feature.Flow),
        new("licence.issued", SetupLicenceStringKeys.RowIssuedLabel,
            SetupLicenceStringKeys.RowIssuedExplanation, LicenceTab,
            Feature: Feature.Flow),
        new("licence.computer", SetupLicenceStringKeys.RowComputerLabel,
            SetupLicenceStringKeys.RowComputerExplanation, LicenceTab,
            Feature: Feature.Flow),
        new("licence.device_code", SetupLicenceStringKeys.RowDeviceCodeLabel,
            SetupLicenceStringKeys.RowDeviceCodeExplanation, LicenceTab,
            Synonyms: SetupLicenceStringKeys.RowDeviceCodeSynonyms,
            Feature: Feature.Flow),
        new("licence.computer_code", SetupLicenceStringKeys.RowComputerCodeLabel,
            SetupLicenceStringKeys.RowComputerCodeExplanation, LicenceTab,
            Synonyms: SetupLicenceStringKeys.RowComputerCodeSynonyms,
            Feature: Feature.Flow),
        new("licence.last_check", SetupLicenceStringKeys.RowLastCheckLabel,
            SetupLicenceStringKeys.RowLastCheckExplanation, LicenceTab,
            Synonyms: SetupLicenceStringKeys.RowLastCheckSynonyms,
            Feature: Feature.Flow),
        new("licence.moving", SetupLicenceStringKeys.RowMovingLabel,
            SetupLicenceStringKeys.RowMovingExplanation, LicenceTab,
            Synonyms: SetupLicenceStringKeys.RowMovingSynonyms,
            Feature: Feature.Flow),
        new("licence.subscriptions", SetupLicenceStringKeys.RowSubscriptionsLabel,
            SetupLicenceStringKeys.RowSubscriptionsExplanation, SubscriptionsTab,
            Synonyms: SetupLicenceStringKeys.RowSubscriptionsSynonyms,
            Feature: Feature.Flow),
        new("licence.contact", SetupLicenceStringKeys.RowContactLabel,
            SetupLicenceStringKeys.RowContactExplanation, SubscriptionsTab,
            Synonyms: SetupLicenceStringKeys.RowContactSynonyms,
            Feature: Feature.Flow),
        new("licence.pricing", SetupLicenceStringKeys.RowPricingLabel,
            SetupLicenceStringKeys.RowPricingExplanation, SubscriptionsTab,
            Synonyms: SetupLicenceStringKeys.RowPricingSynonyms,
            Feature: Feature.Flow)
    ];

    public LicencePageViewModel(
        ILocaliser localiser, SetupNavigator navigator,
        LicenceSettingsViewModel facts,
        Func<LicenceStanding> standing,
        Func<DateTimeOffset> now,
        Func<IValueFormatter> formatter,
        Func<string> ownerAccount,
        Func<DateTimeOffset?> lastCheck,
        Func<DateTimeOffset?> issuedOn,
        Action activate,
        Func<Uri, Task<bool>> openLink,
        Func<string, string, Task<bool>> openChat,
        Func<Task>? readStores = null,
        Func<string>? deviceCode = null,
        Func<string>? computerCode = null)
        : base(localiser, NavigationDestination.SetupLicence,
            SetupStringKeys.MenuLicence, navigator)
    {
        // The required funcs fail here at construction, rather than later during a render.
        Facts = facts ?? throw new ArgumentNullException(nameof(facts));
        this.standing = standing ?? throw new ArgumentNullException(nameof(standing));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.ownerAccount = ownerAccount ?? throw new ArgumentNullException(nameof(ownerAccount));
        this.lastCheck = lastCheck ?? throw new ArgumentNullException(nameof(lastCheck));
        this.issuedOn = issuedOn ?? throw new ArgumentNullException(nameof(issuedOn));
        // May be null, in which case the Activate button is hidden (see CanActivate).
        this.activate = activate;
        this.openLink = openLink ?? throw new ArgumentNullException(nameof(openLink));
        // May be null on a platform with no chat launcher; only the number is then offered.
        this.openChat = openChat;
        this.readStores = readStores;
        this.deviceCode = deviceCode;
        this.computerCode = computerCode;
        // Gives every text a non-null value before Initialise, so bindings never see null before
        // the first Resolve.
        CardLicenceTitle = CardComputerTitle = CardSubscriptionsTitle = CardHelpTitle =
            AccountText = IssuedText = LastCheckText =
                ContactNumber = ContactNumberE164 = TrialTitle = TrialEndsText = TrialNote =
                    TrialBarLabel = TrialUsedText = TrialStartedText = TrialActivateText =
                        MessageBrarivanText = OpenPricingText = string.Empty;

        // Declares the tabs before any rows are registered, because every spec names one of these
        // tab keys.
        DeclareTabs([.. TabSpecs]);

        // Indexes follow the order of Specs; reordering Specs without changing these would bind
        // rows to the wrong settings.
        StateRow = RegisterSetting(Specs[0]);
        BusinessRow = RegisterSetting(Specs[1]);
        AccountRow = RegisterSetting(Specs[2]);
        IssuedRow = RegisterSetting(Specs[3]);
        ComputerRow = RegisterSetting(Specs[4]);
        DeviceCodeRow = RegisterSetting(Specs[5]);
        ComputerCodeRow = RegisterSetting(Specs[6]);
        LastCheckRow = RegisterSetting(Specs[7]);
        MovingRow = RegisterSetting(Specs[8]);
        SubscriptionsRow = RegisterSetting(Specs[9]);
        ContactRow = RegisterSetting(Specs[10]);
        PricingRow = RegisterSetting(Specs[11]);

        // Reads the stores each time the page is shown, then refreshes it.
        RefreshWhenShown(() => LoadAsync());

        // Runs last, once every field and row exists, since the first render reads all of them.
        Initialise();
    }

    /// <summary>What a fresh look reads, ready for <see cref="Resolve"/>.</summary>
    public LicenceSettingsViewModel Facts { get; }

    /// <summary>
    /// Reads the stores, when there are any to read, then refreshes the page.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The loader's result is unused and only satisfies the generic signature. Refresh runs
        // once the stores have been read, or straight away when there are none.
        return LoadPageAwaitingAsync(async () =>
        {
            if (readStores is not null)
            {
                await readStores();
            }
            // Placeholder result; nothing reads it.
            return 0;
        }, _ => Refresh(), cancellationToken);
    }

    /// <summary>This page saves nothing: no footer.</summary>
    public override bool HasSave => false;

    /// <summary>This page's own lead, the licence note.</summary>
    protected override string DisplayOnlySubtitle => Localiser.Text(SetupLicenceStringKeys.Note);

    /// <summary>
    /// Nothing to save: reports success with zero settings applied.
    /// </summary>
    protected override Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
        => Task.FromResult(SettingsSaveResult.AllApplied(0));

    /// <summary>
    /// Nothing to discard, since the page holds no edits.
    /// </summary>
    protected override void DiscardCore()
    {
    }

    // ------------------------------------------------------------- visible rows

    public SettingRowViewModel StateRow { get; }
    public SettingRowViewModel BusinessRow { get; }
    public SettingRowViewModel AccountRow { get; }
    public SettingRowViewModel IssuedRow { get; }
    public SettingRowViewModel ComputerRow { get; }
    public SettingRowViewModel DeviceCodeRow { get; }
    public SettingRowViewModel ComputerCodeRow { get; }
    public SettingRowViewModel LastCheckRow { get; }
    public SettingRowViewModel MovingRow { get; }
    public SettingRowViewModel SubscriptionsRow { get; }
    public SettingRowViewModel ContactRow { get; }
    public SettingRowViewModel PricingRow { get; }

    public string? CardLicenceTitle { get; private set; }
    public string? CardComputerTitle { get; private set; }
    public string? CardSubscriptionsTitle { get; private set; }
    public string? CardHelpTitle { get; private set; }

    /// <summary>Whether there is a business to show at all.</summary>
    public bool HasBusiness => Facts.HasBusiness;

    public string? AccountText { get; private set; }
    public string? IssuedText { get; private set; }

    /// <summary>Whether the date the licence was issued is known.</summary>
    public bool HasIssued { get; private set; }

    /// <summary>
    /// The device code, or empty on a platform that provides none.
    /// </summary>
    public string DeviceCodeText { get; private set; } = string.Empty;

    /// <summary>
    /// Whether there is a device code to show.
    /// </summary>
    public bool HasDeviceCode => DeviceCodeText.Length > 0;

    /// <summary>
    /// The computer code the grant is checked against, or a note that it is not available
    /// on this platform.
    /// </summary>
    public string ComputerCodeText { get; private set; } = string.Empty;
    public string? LastCheckText { get; private set; }

    /// <summary>
    /// The support number as dialled (<c>+15550100200</c>): it is what the chat opens with.
    /// </summary>
    public string ContactNumberE164 { get; private set; } = string.Empty;

    /// <summary>The support number grouped for reading out.</summary>
    public string ContactNumber { get; private set; } = string.Empty;

    /// <summary>
    /// Whether there is anything to open a conversation with. A platform without a
    /// launcher passes none, and only the number to read is offered there.
    /// </summary>
    public bool CanMessageBrarivan => openChat is not null;

    public string? MessageBrarivanText { get; private set; }
    public string? OpenPricingText { get; private set; }

    /// <summary>
    /// What the page last tried and could not do, such as the chat or the browser that
    /// did not open. Empty when there is nothing to report.
    /// </summary>
    public string Notice => notice;

    /// <summary>Whether the notice has anything in it (the card is only drawn then).</summary>
    public bool HasNotice => notice.Length > 0;

    private string notice = string.Empty;

    /// <summary>Whether the trial is running right now.</summary>
    public bool HasTrial { get; private set; }
    public string? TrialTitle { get; private set; }
    public string? TrialEndsText { get; private set; }
    public string? TrialNote { get; private set; }
    public string? TrialBarLabel { get; private set; }
    public string? TrialUsedText { get; private set; }
    public string? TrialStartedText { get; private set; }

    /// <summary>How much of the trial has gone, 0..1, for the bar.</summary>
    public double TrialFraction { get; private set; }

    public string? TrialActivateText { get; private set; }

    /// <summary>Whether there is anything to activate with: a platform without a launcher passes none.</summary>
    public bool CanActivate => activate is not null;

    /// <summary>Checks the licence now, then re-reads the stores and refreshes the page.</summary>
    public async Task CheckNowAsync()
    {
        // The check rewrites the grant and the stores the standing is read from, so they
        // are read only after it has run.
        await Facts.CheckNowAsync().ConfigureAwait(true);
        if (readStores is not null)
        {
            // Runs the store read on a pool thread so it stays off the UI thread.
            // ConfigureAwait(true) brings the refresh back onto the captured context, where the
            // bound properties are set.
            await Task.Run(readStores).ConfigureAwait(true);
        }

        Refresh();
    }

    /// <summary>Hands over to Settings &gt; Setup &gt; Activation, where the whole flow lives.</summary>
    public void Activate() => activate?.Invoke();

    /// <summary>
    /// Opens the pricing page in the shop's own browser. Says so in the page's notice
    /// should the browser not open.
    /// </summary>
    public async Task OpenPricingAsync()
    {
        var opened = await openLink(TelmeZoLinks.Pricing).ConfigureAwait(true);
        // A successful open clears any earlier notice, so a message from a past failure does not
        // linger.
        SetNotice(opened
            ? string.Empty
            : Localiser.Text(SetupLicenceStringKeys.PricingFailed,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["address"] = TelmeZoLinks.Pricing.Host + TelmeZoLinks.Pricing.AbsolutePath
                }));
    }

    /// <summary>
    /// Opens a chat with a message already written, addressed to support. Does not send
    /// it: the shop sends it, or edits it first.
    /// </summary>
    public async Task MessageBrarivanAsync()
    {
        // The button is hidden in this case, but the command can still be invoked, so it does
        // nothing here.
        if (openChat is null)
        {
            return;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["shop"] = standing().BusinessName ?? string.Empty
        };
        var text = Localiser.Text(SetupLicenceStringKeys.MessageText, values);

        // Uses the number worked out on the last render. If the page has not rendered yet, it is
        // still empty.
        var opened = await openChat(ContactNumberE164, text).ConfigureAwait(true);
        SetNotice(opened
            ? string.Empty
            : Localiser.Text(SetupLicenceStringKeys.MessageFailed,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = ContactNumber }));
    }

    private void SetNotice(string text)
    {
        // Raises both names because HasNotice is derived from the same field.
        notice = text;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
    }

    // --------------------------------------------------------------- render

    protected override void Resolve()
    {
        base.Resolve();
        // Refreshes Facts before the page's own texts are read, so both describe the same moment.
        Facts.Refresh();

        // Takes each func once per render so every value shown comes from one reading of the
        // standing and the clock.
        var current = standing();
        var format = formatter();
        // One instant for the whole trial calculation, so the days left and the days used always
        // add up.
        var at = now();

        CardLicenceTitle = Localiser.Text(SetupLicenceStringKeys.CardLicence);
        CardComputerTitle = Localiser.Text(SetupLicenceStringKeys.CardComputer);
        CardSubscriptionsTitle = Localiser.Text(SetupLicenceStringKeys.CardSubscriptions);
        CardHelpTitle = Localiser.Text(SetupLicenceStringKeys.CardHelp);
        MessageBrarivanText = Localiser.Text(SetupLicenceStringKeys.MessageBrarivan);
        OpenPricingText = Localiser.Text(SetupLicenceStringKeys.OpenPricing);

        var owner = ownerAccount();
        // An empty account name counts as none, the same as a missing one.
        AccountText = owner is { Length: > 0 }
            ? owner
            : Localiser.Text(SetupLicenceStringKeys.NoAccount);

        // A computer code that cannot be read says so rather than showing nothing.
        DeviceCodeText = deviceCode?.Invoke() ?? string.Empty;
        var computer = computerCode?.Invoke();
        ComputerCodeText = computer is { Length: > 0 }
            ? computer
            : Localiser.Text(SetupLicenceStringKeys.ComputerCodeUnavailable);

        var issued = issuedOn();
        HasIssued = issued is not null;
        // Empty when not known; HasIssued decides whether the row is shown.
        IssuedText = issued is { } i ? format.DateOf(i) : string.Empty;

        LastCheckText = lastCheck() is { } l
            ? format.DateAndTime(l)
            : Localiser.Text(SetupLicenceStringKeys.NeverChecked);

        // Falls back to the built-in number when the standing gives none or an empty one, so the
        // chat and the read-out number are never blank.
        ContactNumberE164 = current.SupportWhatsApp is { Length: > 0 } set
            ? set
            : "+15550100200";
        // The grouped form is only for reading. The chat always gets the unformatted form above.
        ContactNumber = TelmeZoSupport.Grouped(ContactNumberE164);

        ResolveTrial(current, format, at);
    }

    /// <summary>
    /// Works out the trial's days from when it ends and how long a trial lasts, or clears
    /// the trial card when no trial is running.
    /// </summary>
    private void ResolveTrial(LicenceStanding current, IValueFormatter format, DateTimeOffset at)
    {
        // Clears the card both when no trial is on record and when its end has already passed, so
        // a trial that ran out between two checks shows no card rather than zero or negative days.
        if (current is not { Kind: LicenceStandingKind.TrialRunning, TrialEnds: { } ends } || ends <= at)
        {
            HasTrial = false;
            TrialFraction = 0;
            TrialTitle = TrialEndsText = TrialNote = TrialBarLabel =
                TrialUsedText = TrialStartedText = TrialActivateText = string.Empty;
            return;
        }

        var length = TelephoneGrant.TrialLength;
        // The start is not stored. It is derived from the end and the fixed trial length, so the
        // start and the bar both move if the length changes.
        var begins = ends - length;
        var used = at - begins;
        var total = (int)length.TotalDays;
        // Whole days gone, rounded down and kept within 0..total, so a clock set before the trial
        // began shows 0 rather than a negative count. For example, with a 14-day trial that ends
        // 10 days and 6 hours from now, the trial began 3 days and 18 hours ago, so this is 3 of
        // 14.
        var elapsed = Math.Clamp((int)Math.Floor(used.TotalDays), 0, total);
        // Whole days left, rounded down. In the same example, 10 days and 6 hours left gives 10.
        // Under a full day gives 0, which the title shows as the last day rather than as "0 days".
        var left = (int)Math.Floor((ends - at).TotalDays);

        HasTrial = true;
        // Dividing one TimeSpan by another gives a double. In the same example, 3.75 / 14 is about
        // 0.27. The clamp keeps the bar within 0..1 even when the clock falls outside the trial's
        // span.
        TrialFraction = Math.Clamp(used / length, 0.0, 1.0);
        TrialTitle = left >= 1
            ? Localiser.Plural(SetupLicenceStringKeys.TrialTitle, left)
            : Localiser.Text(SetupLicenceStringKeys.TrialTitleLastDay);
        TrialEndsText = Localiser.Text(SetupLicenceStringKeys.TrialEnds,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["when"] = format.DateAndTime(ends) });
        TrialNote = Localiser.Text(SetupLicenceStringKeys.TrialNote);
        TrialBarLabel = Localiser.Text(SetupLicenceStringKeys.TrialBarLabel);
        TrialUsedText = Localiser.Text(SetupLicenceStringKeys.TrialUsed,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["used"] = format.Count(elapsed),
                ["total"] = format.Count(total)
            });
        TrialStartedText = Localiser.Text(SetupLicenceStringKeys.TrialStarted,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["when"] = format.DateAndTime(begins) });
        TrialActivateText = Localiser.Text(SetupLicenceStringKeys.TrialActivate);
    }
}
