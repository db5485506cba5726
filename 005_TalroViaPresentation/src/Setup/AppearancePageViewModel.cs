using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>The Appearance tab's Dark theme and Open at startup, and nothing else.</summary>
/// <remarks>
/// <para>Each of the two rows is applied on its own, straight away, so the page has no
/// save: HasSave is false and SaveCoreAsync writes nothing.</para>
///
/// <para>The theme is read and written through delegates handed in by the caller. They
/// carry the strings "dark" and "light" and nothing else.</para>
/// </remarks>
public sealed class AppearancePageViewModel : SettingsPageViewModel
{
    // The two rows, in the order they appear, this look's own and the startup's.
    private static readonly SettingSpec DarkSpec = new(
        "appearance.dark_theme",
        SetupAppearanceStringKeys.DarkLabel,
        SetupAppearanceStringKeys.DarkExplanation,
        null,
        SetupAppearanceStringKeys.DarkSynonyms,
        null,
        null,
        true);

    private static readonly SettingSpec StartupSpec = new(
        "appearance.open_at_startup",
        SetupAppearanceStringKeys.StartupLabel,
        SetupAppearanceStringKeys.StartupExplanation,
        null,
        SetupAppearanceStringKeys.StartupSynonyms,
        null,
        null,
        true);

    /// <summary>The page's settings, for the search index. Neither is gated on a
    /// permission or a feature.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } = [DarkSpec, StartupSpec];

    private readonly Func<string> readTheme;
    private readonly Func<string, bool> saveTheme;
    private readonly Action restart;

    // The startup pair. Optional: when either is absent, ShowsStartup is false.
    private readonly Func<bool>? readStartup;
    private readonly Func<bool, bool>? saveStartup;
    private bool savedStartup;
    private bool startupFailed;

    private bool savedDark;
    private bool? requestedDark;
    private ConsequenceDialogViewModel? dialog;
    private bool saveFailed;

    /// <summary>The startup card's title.</summary>
    public string CardStartupTitle { get; private set; } = string.Empty;

    /// <summary>The text shown when the startup setting could not be written.</summary>
    public string StartupFailed { get; private set; } = string.Empty;

    /// <summary>The beta label.</summary>
    public string BetaLabel { get; private set; } = string.Empty;

    /// <summary>The page-level beta note.</summary>
    public string BetaHint { get; private set; } = string.Empty;

    public AppearancePageViewModel(
        ILocaliser localiser,
        Func<string> readTheme,
        Func<string, bool> saveTheme,
        Action restart,
        SetupNavigator? navigator = null,
        // The startup pair; see the field note above.
        Func<bool>? readStartup = null,
        Func<bool, bool>? saveStartup = null)
        : base(localiser, NavigationDestination.SetupAppearance, SetupAppearanceStringKeys.Menu, navigator)
    {
        // The startup pair may be null, but the theme delegates and restart are always required.
        ArgumentNullException.ThrowIfNull(readTheme);
        ArgumentNullException.ThrowIfNull(saveTheme);
        ArgumentNullException.ThrowIfNull(restart);

        this.readTheme = readTheme;
        this.saveTheme = saveTheme;
        this.restart = restart;
        this.readStartup = readStartup;
        this.saveStartup = saveStartup;

        // Resolve fills these in.
        RestartNote = SaveFailed = CardColoursTitle = string.Empty;

        // The rows are registered after every field is assigned and before Initialise runs.
        DarkRow = RegisterSetting(DarkSpec);
        StartupRow = RegisterSetting(StartupSpec);

        // Reload the live values each time the page is shown.
        RefreshWhenShown(() => LoadAsync());

        // This runs last, once the delegates and rows exist.
        Initialise();
    }

    /// <summary>The dark theme toggle's row.</summary>
    public SettingRowViewModel DarkRow { get; }

    /// <summary>The startup toggle's row.</summary>
    public SettingRowViewModel StartupRow { get; }

    /// <summary>Whether both halves of the startup pair were supplied.</summary>
    public bool ShowsStartup => readStartup is not null && saveStartup is not null;

    /// <summary>True when the last startup write failed.</summary>
    public bool HasStartupFailed => startupFailed;

    /// <summary>Whether the program opens on its own at login. Applied at once, not
    /// buffered and not committed by a save.</summary>
    public bool OpensAtStartup
    {
        get => savedStartup;
        set
        {
            // When the startup pair is absent this is a no-op, so a hidden toggle never writes.
            if (value == savedStartup || saveStartup is null)
            {
                return;
            }
            // A refused write leaves the value where it was and says so.
            startupFailed = !saveStartup(value);
            if (!startupFailed)
            {
                savedStartup = value;
            }
            Notify(nameof(OpensAtStartup));
            Notify(nameof(HasStartupFailed));
            StartupRow.Refresh();
        }
    }

    /// <summary>The colours card's title.</summary>
    public string CardColoursTitle { get; private set; }

    /// <summary>The restart note.</summary>
    public string RestartNote { get; private set; }

    /// <summary>The text shown when the theme could not be saved.</summary>
    public string SaveFailed { get; private set; }

    /// <summary>True when the last theme save failed.</summary>
    public bool HasSaveFailed => saveFailed;

    /// <summary>The dark theme toggle. While the question is open it answers from what was
    /// asked, otherwise from the last save. Setting it opens the restart question rather
    /// than writing.</summary>
    public bool IsDark
    {
        // While the restart question is open, the toggle shows the requested value. Clearing
        // requestedDark makes it snap back to the saved one.
        get => requestedDark ?? savedDark;
        set
        {
            // Compared against IsDark, not savedDark, so a binding echoing the requested value
            // back while the question is open does not open a second question.
            if (value == IsDark)
            {
                return;
            }

            OpenQuestion(value);
        }
    }

    /// <summary>True while the restart question is open.</summary>
    public bool IsConfirmOpen => dialog != null;

    /// <summary>The restart question's own model, so the view binds it rather than
    /// reaching through the page.</summary>
    public ConsequenceDialogViewModel? Dialog => dialog;

    /// <summary>There is nothing to save: each toggle writes the moment it changes.</summary>
    public override bool HasSave => false;

    protected override bool IsDialogOpen => dialog != null;

    /// <summary>The page's intro, shown under the title.</summary>
    protected override string DisplayOnlySubtitle => Localiser.Text(SetupAppearanceStringKeys.Intro);

    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Reads both values, then applies them and refreshes both rows.
        return this.LoadPageAsync(
            () => new ValueTuple<bool, bool>(
                string.Equals(readTheme(), "dark", StringComparison.OrdinalIgnoreCase),
                readStartup?.Invoke() ?? false),
            read =>
            {
                savedDark = read.Item1;
                savedStartup = read.Item2;
                // A reload clears the startup failure note. The theme question and its failure
                // flag are left as they are.
                startupFailed = false;
                Notify(nameof(IsDark));
                Notify(nameof(OpensAtStartup));
                Notify(nameof(HasStartupFailed));
                DarkRow.Refresh();
                StartupRow.Refresh();
            },
            cancellationToken);
    }

    protected override Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // Nothing is buffered, so a save reports zero settings applied.
        return Task.FromResult(SettingsSaveResult.AllApplied(0));
    }

    protected override void DiscardCore()
    {
        // Nothing to discard: each toggle applies at once.
    }

    protected override void EndInPageStep()
    {
        // Leaving the in-page step drops any open theme question, so the toggle shows the saved
        // theme again.
        CloseQuestion();
    }

    protected override void Resolve()
    {
        // The base strings are resolved first, then this page's own strings.
        base.Resolve();
        CardColoursTitle = Localiser.Text(SetupAppearanceStringKeys.CardColours);
        BetaLabel = Localiser.Text(SetupAppearanceStringKeys.Beta);
        BetaHint = Localiser.Text(SetupAppearanceStringKeys.BetaHint);
        CardStartupTitle = Localiser.Text(SetupAppearanceStringKeys.CardStartup);
        StartupFailed = Localiser.Text(SetupAppearanceStringKeys.StartupFailed);
        RestartNote = Localiser.Text(SetupAppearanceStringKeys.RestartNote);
        SaveFailed = Localiser.Text(SetupAppearanceStringKeys.SaveFailed);
    }

    private void OpenQuestion(bool dark)
    {
        requestedDark = dark;
        // A new question hides any earlier failure note until this attempt has its own outcome.
        saveFailed = false;
        dialog = new ConsequenceDialogViewModel(Localiser, new ConsequenceDialogContent(
            Localiser.Text(dark ? SetupAppearanceStringKeys.ConfirmDarkTitle : SetupAppearanceStringKeys.ConfirmLightTitle),
            Localiser.Text(SetupAppearanceStringKeys.ConfirmNote),
            Localiser.Text(SetupAppearanceStringKeys.ConfirmRestart),
            Localiser.Text(SetupAppearanceStringKeys.ConfirmCancel),
            null, null, false, null, null), ConfirmAsync, CloseQuestion);
        NotifyQuestion();
    }

    private Task ConfirmAsync()
    {
        // Falls back to savedDark only if the question was already cleared, which writes the
        // current theme again.
        bool wantDark = requestedDark ?? savedDark;

        // When the save fails, the saved value stays and the page says so.
        if (!saveTheme(wantDark ? "dark" : "light"))
        {
            // Set before CloseQuestion so its NotifyQuestion reports HasSaveFailed as true while
            // the toggle reverts to savedDark.
            saveFailed = true;
            CloseQuestion();
            return Task.CompletedTask;
        }

        // The question is cleared and announced before restart runs, so restart is the last step
        // and nothing follows it on this page.
        savedDark = wantDark;
        requestedDark = null;
        dialog = null;
        NotifyQuestion();
        restart();
        return Task.CompletedTask;
    }

    private void CloseQuestion()
    {
        // This is also the dialog's cancel path. The saved theme is kept and nothing is written.
        requestedDark = null;
        dialog = null;
        NotifyQuestion();
    }

    private void NotifyQuestion()
    {
        Notify(nameof(IsDark));
        Notify(nameof(IsConfirmOpen));
        Notify(nameof(Dialog));
        // HasSaveFailed is raised here because every change to the question may also change the
        // failure note.
        Notify(nameof(HasSaveFailed));
        DarkRow.Refresh();
    }
}
