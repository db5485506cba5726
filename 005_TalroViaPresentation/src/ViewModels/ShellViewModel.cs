using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using FluentIcons.Common;
using TalroVia.Application.Alerts;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The shell window: title, navigation and the current screen.
/// Advertised chrome, not security: the application layer enforces permissions.
/// </summary>
public sealed partial class ShellViewModel : LocalisedViewModel, IDisposable
{
    /// <summary>
    /// Counts above this show the overflow wording instead of a number on the status chip.
    /// </summary>
    private const int AlertBadgeCap = 9;

    private readonly IInterfaceLanguage? _language;
    private IPermissionSet _permissionsNow;
    private readonly StatusElementViewModel _business;
    private readonly StatusElementViewModel _register;
    private readonly StatusElementViewModel _user;
    private readonly StatusAlertSlot _alertSlot;
    private string _alertResting;
    private readonly StatusElementViewModel _alerts;

    private readonly IAlertTally? alertTally;
    private readonly Func<UserActor?>? alertsActor;
    private readonly Func<DateOnly>? alertsToday;

    private IReadOnlyList<NavigationCategoryViewModel> _categories;
    private IReadOnlyList<NavigationItemViewModel> _foot;
    private IReadOnlyList<NavigationItemViewModel> _navigation;
    private NavigationItemViewModel? _selected;
    private bool _alertsPermitted;
    private bool _navigationShown;
    private NavigationDestination _landing;
    private Func<string>? _licenceConditionText;
    private Action? _licenceConditionActivate;
    private CancellationTokenSource? _alertsRefreshCts;

    private Func<int>? _setupCount;
    private int _setupBadgeGeneration;
    private object? _setupSearchSlot;

    private bool _alertsReading;
    private bool _alertsReadAgain;
    private long _alertsRenderedAt;
    /// <summary>
    /// The longest a rail alert count may stand while Sales is shown before a return to Sales
    /// re-reads it.
    /// </summary>
    private const long SalesAlertsMaxAgeMilliseconds = 60_000;

    /// <summary>The shell with one language and without the alert rail.</summary>
    public ShellViewModel(ILocaliser localiser, IPermissionSet permissions)
        : this(localiser, permissions, null, false, null, null, null, null, null)
    {
    }

    /// <summary>
    /// The shell with switchable languages; the same
    /// <see cref="IInterfaceLanguage"/> serves as the localiser.
    /// </summary>
    public ShellViewModel(
        IInterfaceLanguage languages,
        IPermissionSet permissions)
        : this(languages, permissions, languages, false, null, null, null, null, null)
    {
    }

    /// <summary>The shell, told whether it sits in a training session.</summary>
    public ShellViewModel(
        IInterfaceLanguage languages,
        IPermissionSet permissions,
        bool isTrainingSession)
        : this(languages, permissions, languages,
               isTrainingSession, null, null, null, null, null)
    {
    }

    /// <summary>
    /// The shell with the alert rail wired in: the live ViewModel raises
    /// into the slot and the banner shows the winner.
    /// </summary>
    public ShellViewModel(
        ILocaliser localiser,
        IPermissionSet permissions,
        StatusAlertSlot alertSlot)
        : this(localiser, permissions, null, false, null, null, null, alertSlot, null)
    {
    }

    /// <summary>The shell with an alert rail and a toast passage.</summary>
    public ShellViewModel(
        ILocaliser localiser,
        IPermissionSet permissions,
        StatusAlertSlot alertSlot,
        ToastHost toasts)
        : this(localiser, permissions, null, false, null, null, null, alertSlot, toasts)
    {
    }

    /// <summary>
    /// The shell, told where the open alerts come from for the rail through
    /// <paramref name="alerts"/>, the session's <paramref name="actor"/> and
    /// the business's <paramref name="today"/>.
    /// </summary>
    public ShellViewModel(
        IInterfaceLanguage languages,
        IPermissionSet permissions,
        bool isTrainingSession,
        IAlertTally? alerts,
        Func<UserActor?>? actor,
        Func<DateOnly>? today)
        : this(languages, permissions, languages,
               isTrainingSession, alerts, actor, today, null, null)
    {
    }

    /// <summary>
    /// The shell every other constructor comes to: the localiser, the permissions that build the menu,
    /// the switchable languages (null with one language), the training flag, the alert rail's source
    /// (null for none), and the alert slot and toast passage (their own when null).
    /// </summary>
    private ShellViewModel(
        ILocaliser localiser,
        IPermissionSet permissions,
        IInterfaceLanguage? languages,
        bool isTrainingSession,
        IAlertTally? alerts,
        Func<UserActor?>? actor,
        Func<DateOnly>? today,
        StatusAlertSlot? alertSlot,
        ToastHost? toasts)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(permissions);
        Localiser = localiser;
        _language = languages;
        _permissionsNow = permissions;
        IsTrainingSession = isTrainingSession;
        alertTally = alerts;
        alertsActor = actor;
        alertsToday = today;
        _alertSlot = alertSlot ?? new StatusAlertSlot();
        Toasts = toasts ?? new ToastHost(ToastHost.Lifetime, (after, run) => Avalonia.Threading.DispatcherTimer.RunOnce(run, after));
        _alertResting = string.Empty;
        _business = new StatusElementViewModel(localiser, StringKeys.StatusBusiness, StatusState.Unknown);
        _register = new StatusElementViewModel(localiser, StringKeys.StatusRegister, StatusState.Unknown);
        _user = new StatusElementViewModel(localiser, StringKeys.StatusUser, StatusState.Unknown);
        // The alerts chip stands only when the rail has a source to count from.
        _alerts = alerts is null
            ? null!
            : new StatusElementViewModel(localiser, StringKeys.StatusAlerts, StatusState.Ok, StringKeys.StatusAlertsNone, OpenAlertCentre);
        _categories = [];
        _foot = [];
        _navigation = [];
        Chips = [];
        Status = BuildStatusStrip();
        if (_language is not null)
        {
            _language.LanguageChanged += OnLanguageChanged;
        }
        Localiser.Keyboard.Changed += OnKeyboardChanged;
        _alertSlot.Changed += OnAlertSlotChanged;
        // Builds the menu and the landing screen, then resolves every word.
        ApplyPermissions(permissions);
    }

    /// <summary>The service behind <see cref="Text"/>, kept for the chooser's labels and layout.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>
    /// Whether this device is the main computer — the platform's own
    /// answer. The platform supplies it at construction
    /// because the presentation layer never reads a file. Null is treated
    /// as the main computer. Settable after construction so the platform
    /// can wire the probe after the model exists; follow with
    /// <see cref="RefreshMenu"/>.
    /// </summary>
    public Func<bool>? OnMainComputer { get; set; }

    /// <summary>
    /// Menu screens the platform hides from the menu,
    /// read from the settings row at every rebuild so Sales hiding one
    /// removes its tile here too. Null hides nothing.
    /// </summary>
    public Func<IReadOnlySet<NavigationDestination>>? PagesHiddenFromMenu { get; set; }

    /// <summary>
    /// The confirmation chirp for barcode readers, created
    /// by the platform and disposed at exit. Null when it could not be.
    /// </summary>
    public ScanBeepListener? ScanBeep { get; set; }

    /// <summary>The funds banner model, set by the platform once the enforcement pair is worth wiring.</summary>
    public FundsGuidanceViewModel? Funds { get; set; }

    /// <summary>
    /// Rebuilds the rail for the permissions applied last, reading the
    /// platform seams again — after a login's sync moves the floor or the
    /// workstation claims itself the main computer. Keeps the current
    /// screen when it still exists.
    /// </summary>
    public void RefreshMenu()
    {
        // A missing probe counts as the main computer, matching ApplyPermissions.
        var main = OnMainComputer?.Invoke() ?? true;
        var was = _selected?.Destination;
        // The foot is not rebuilt here; it stays as the last ApplyPermissions built it.
        _categories = Build(Localiser, _permissionsNow, main, PagesHiddenFromMenu?.Invoke());
        _navigation = Flatten(_categories, _foot, Localiser, _permissionsNow, main);
        // A selection whose destination vanished from the rebuilt rail becomes null rather than
        // pointing at a discarded item. Matching is by destination because the item objects are
        // new.
        _selected = was == null
            ? null
            : _navigation.FirstOrDefault(item => item.Destination == was);
        // The badges are recounted before Refresh so the new tiles carry them.
        RefreshSetupBadge();
        RequestAlertsRefresh();
        Refresh();
        Notify(nameof(Selected));
    }

    /// <summary>The window title, in the localised resource set.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// Whether this window is a training session. Drives the standing
    /// banner and nothing else — the window behaves exactly as a real one.
    /// </summary>
    public bool IsTrainingSession { get; }

    /// <summary>
    /// The standing training banner's words, or empty outside a training
    /// session.
    /// </summary>
    public string TrainingBanner { get; private set; } = string.Empty;

    /// <summary>The chrome's reminder that only Sales is open.</summary>
    public string SalesOnlyNotice { get; private set; } = string.Empty;

    /// <summary>
    /// Whether the application menu is shown: off while <see cref="IsSalesOnly"/>
    /// or <see cref="IsChromeless"/> holds; otherwise shown when toggled on
    /// without <see cref="HidesMenus"/>, or while the overlay menu is open.
    /// </summary>
    public bool IsNavigationVisible =>
        (_navigationShown && !HidesMenus || IsMenuOverlayOpen) && !IsSalesOnly && !IsChromeless;

    /// <summary>
    /// The Sales screen's "hide the menus" preference. Off, the menu is the
    /// shell's permanent left column. On, it lives behind a hamburger
    /// button and opens over the content. Only Sales turns this on.
    /// </summary>
    public bool HidesMenus { get; private set; }

    /// <summary>
    /// The overlay menu's open state while <see cref="HidesMenus"/> holds.
    /// Ignored otherwise.
    /// </summary>
    public bool IsMenuOverlayOpen { get; private set; }

    /// <summary>
    /// Preferred. Sets whether the current sales page hides the menus
    /// behind the overlay, closing the overlay on the way out.
    /// </summary>
    public void SetHidesMenus(bool hidesMenus)
    {
        // No change raises no notifications.
        if (HidesMenus == hidesMenus)
        {
            return;
        }

        HidesMenus = hidesMenus;
        Notify(nameof(HidesMenus));
        if (!hidesMenus)
        {
            // Leaving overlay mode closes the overlay, so it cannot reopen by itself when the mode
            // returns.
            IsMenuOverlayOpen = false;
            Notify(nameof(IsMenuOverlayOpen));
        }
        Notify(nameof(IsNavigationVisible));
        Notify(nameof(HasSubMenu));
    }

    /// <summary>Preferred. Shows the overlay menu over the content.</summary>
    public void ShowMenuOverlay() => SetMenuOverlay(true);

    /// <summary>Preferred. Hides the overlay menu.</summary>
    public void HideMenuOverlay() => SetMenuOverlay(false);

    /// <summary>Preferred. Toggles the overlay menu.</summary>
    public void ToggleMenuOverlay() => SetMenuOverlay(!IsMenuOverlayOpen);

    private void SetMenuOverlay(bool open)
    {
        // Opening needs the overlay mode and neither restriction. Closing is always allowed.
        if (open && (!HidesMenus || IsSalesOnly || IsChromeless))
        {
            return;
        }
        if (IsMenuOverlayOpen == open)
        {
            return;
        }
        
        IsMenuOverlayOpen = open;
        Notify(nameof(IsMenuOverlayOpen));
        Notify(nameof(IsNavigationVisible));
        Notify(nameof(HasSubMenu));
    }

    /// <summary>
    /// Preferred. Whether the shell has retracted to bare content: no
    /// menu, no navigation, no header, no session controls.
    /// </summary>
    public bool IsChromeless { get; private set; }

    /// <summary>False while <see cref="IsChromeless"/> holds.</summary>
    public bool IsHeaderVisible => !IsChromeless;

    /// <summary>
    /// Preferred. False while <see cref="IsSalesOnly"/> or
    /// <see cref="IsChromeless"/> holds — both hide the menu.
    /// </summary>
    public bool IsNavigationToggleVisible => !IsSalesOnly && !IsChromeless;

    /// <summary>
    /// Preferred. Sets whether the shell retracts to bare content, raising
    /// its change notifications only on a change.
    /// </summary>
    public void SetChromeless(bool chromeless)
    {
        if (IsChromeless == chromeless)
        {
            return;
        }
        IsChromeless = chromeless;
        Notify(nameof(IsChromeless));
        Notify(nameof(HasSessionActions));
        Notify(nameof(IsHeaderVisible));
        Notify(nameof(IsNavigationToggleVisible));
        Notify(nameof(IsNavigationVisible));
        Notify(nameof(HasSubMenu));
    }

    /// <summary>
    /// Whether the current sales page owns the whole window: the menus
    /// are off, so the shell's own navigation shortcuts must stand down.
    /// Drives <see cref="IsNavigationVisible"/> straight and
    /// <c>NavigationView</c> by binding.
    /// </summary>
    public bool IsSalesOnly { get; private set; }

    /// <summary>
    /// The platform suspends navigation while Sales is in a restricted mode;
    /// while it holds, only the Sales screen can be shown.
    /// </summary>
    public void RestrictToSales(bool salesOnly)
    {
        if (IsSalesOnly == salesOnly)
        {
            return;
        }

        IsSalesOnly = salesOnly;
        // Entering or leaving sales-only changes the setup badge to zero or to a real count, so it
        // recounts.
        RefreshSetupBadge();
        Refresh();
        Notify(nameof(IsSalesOnly));
        Notify(nameof(IsNavigationToggleVisible));
        Notify(nameof(IsNavigationVisible));
        Notify(nameof(HasSubMenu));
        Notify(nameof(Landing));
    }

    /// <summary>
    /// Advertised text for an operator condition the shell shows while it
    /// holds, or the empty string when it has nothing, such as the trial
    /// countdown. Re-read from the supplied seam, never pushed.
    /// </summary>
    public string LicenceConditionText { get; private set; } = string.Empty;

    /// <summary>Whether the right of the status bar has anything to show.</summary>
    public bool HasLicenceCondition => LicenceConditionText.Length > 0;

    /// <summary>The condition's glyph; the character is advertised, never the colour.</summary>
    public Symbol LicenceConditionGlyph { get; private set; }

    /// <summary>
    /// Preferred. The composition root supplies the re-read and one
    /// synchronous click that opens the condition's screen.
    /// </summary>
    public void SetLicenceCondition(
        Func<string> text, Action activate, Symbol glyph = Symbol.Timer)
    {
        _licenceConditionText = text;
        _licenceConditionActivate = activate;
        if (LicenceConditionGlyph != glyph)
        {
            LicenceConditionGlyph = glyph;
            Notify(nameof(LicenceConditionGlyph));
        }
        RefreshLicenceCondition();
    }

    /// <summary>Preferred. Re-reads the condition, raising only on change.</summary>
    public void RefreshLicenceCondition()
    {
        // Without a seam the text stays empty, and empty-to-empty stays quiet.
        var read = _licenceConditionText?.Invoke() ?? string.Empty;
        // Ordinal comparison: only an exact change of characters raises notifications.
        if (string.Equals(read, LicenceConditionText, StringComparison.Ordinal))
        {
            return;
        }
        LicenceConditionText = read;
        Notify(nameof(LicenceConditionText));
        Notify(nameof(HasLicenceCondition));
    }

    /// <summary>Preferred. Opens the condition's screen; the glyph is its accessible name.</summary>
    public void ActivateLicenceCondition() => _licenceConditionActivate?.Invoke();

    /// <summary>
    /// Shows or hides the application menu, or, while
    /// <see cref="HidesMenus"/> holds, toggles the overlay menu.
    /// </summary>
    public void ToggleNavigation()
    {
        // Restricted or chromeless shells keep the menu hidden, so the toggle does nothing.
        if (IsSalesOnly || IsChromeless)
        {
            return;
        }
        if (HidesMenus)
        {
            ToggleMenuOverlay();
            return;
        }
        // Without overlay mode the toggle flips the permanent column instead.
        _navigationShown = !_navigationShown;
        Refresh();
        Notify(nameof(IsNavigationVisible));
        Notify(nameof(HasSubMenu));
    }

    /// <summary>
    /// How many of the machine's setup tasks still need doing,
    /// shown as the Settings badge.
    /// </summary>
    public void UseSetupCount(Func<int> count)
    {
        _setupCount = count;
        RefreshSetupBadge();
    }

    /// <summary>
    /// Preferred. Recounts Settings' badge. The count runs off the UI
    /// thread and only its result touches the window; the last started
    /// read wins when reads overlap.
    /// </summary>
    public void RefreshSetupBadge()
    {
        // The generation advances before any early return. A count still running from earlier is
        // then discarded even when this call shows no tile or renders zero at once.
        var generation = ++_setupBadgeGeneration;
        // A tile this workstation's rail does not show carries no badge.
        if (!HasSettingsTile())
        {
            return;
        }
        // While sales-only, the seam is not read and the badge renders zero.
        var read = IsSalesOnly ? null : _setupCount;
        if (read is null)
        {
            RenderSetupBadge(0);
            SetupBadgeRefresh = Task.CompletedTask;
            return;
        }
        // The task is kept so a caller can await the count's arrival.
        SetupBadgeRefresh = RefreshSetupBadgeAsync(read, generation);
    }

    /// <summary>The outstanding <see cref="RefreshSetupBadge"/> work.</summary>
    public Task SetupBadgeRefresh { get; private set; } = Task.CompletedTask;

    /// <summary>Whether this window's rail shows the Settings tile at all.</summary>
    private bool HasSettingsTile() => _categories.Any(category =>
        category.Tile.Destination == NavigationDestination.Settings);

    private async Task RefreshSetupBadgeAsync(Func<int> read, int generation)
    {
        int remaining;
        try
        {
            // The count runs on the thread pool, and ConfigureAwait(true) returns here on the
            // captured context before the tiles are touched.
            remaining = await Task.Run(read).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A count that cannot be read shows as "0" rather than crying wolf.
            remaining = 0;
        }
        // Only the newest read may render. Example: reads with generations 4 and 5 overlap and 4
        // finishes last; 4 no longer matches the counter (5), so its count is dropped.
        if (generation != _setupBadgeGeneration)
        {
            return;
        }
        RenderSetupBadge(remaining);
    }

    private void RenderSetupBadge(int count)
    {
        var tile = _categories.Select(category => category.Tile)
            .FirstOrDefault(tile => tile.Destination == NavigationDestination.Settings);
        // A screen this window's rail does not show carries no badge to redraw.
        if (tile is null)
        {
            return;
        }
        // The Settings tile and its checklist child carry the same count. The checklist child is
        // optional, so the null-conditional skips it when absent.
        tile.SetBadge(count, null);
        _categories
            .Where(category => category.Tile.Destination == NavigationDestination.Settings)
            .SelectMany(category => category.Children)
            .FirstOrDefault(child => child.Destination == NavigationDestination.SetupChecklist)
            ?.SetBadge(count, null);
    }

    /// <summary>The same gate <see cref="Selected" /> shows the screens under.</summary>
    public bool NavigateTo(NavigationDestination destination)
    {
        // A Sales window shows one screen and lets none be left by key.
        if (IsChromeless || (IsSalesOnly && destination != NavigationDestination.Sales))
        {
            return false;
        }
        // A destination not in this rail, whether hidden, not permitted or not on this computer,
        // reports false.
        var destinationItem = _navigation.FirstOrDefault(entry => entry.Destination == destination);
        if (destinationItem is null)
        {
            return false;
        }
        Selected = destinationItem;
        return true;
    }

    /// <summary>The same gate <see cref="NavigateTo" /> applies, without navigating.</summary>
    public bool CanNavigateTo(NavigationDestination destination) =>
        !IsChromeless &&
            (!IsSalesOnly || destination == NavigationDestination.Sales) &&
            _navigation.Any(entry => entry.Destination == destination);

    /// <summary>The rail's landmark, resolved on refresh.</summary>
    public string NavigationLandmark { get; private set; } = string.Empty;

    /// <summary>The setup search slot's accessible name, resolved on refresh.</summary>
    public string SetupSearchSlotName { get; private set; } = string.Empty;

    /// <summary>The toggle's accessible name, resolved on refresh like every advertised string here.</summary>
    public string NavigationToggleLabel { get; private set; } = string.Empty;

    /// <summary>The status bar's landmark, resolved on refresh.</summary>
    public string StatusLandmark { get; private set; } = string.Empty;

    /// <summary>
    /// The status bar's full-screen cue, with the toggle key's
    /// own legend since it is keyboard-only, resolved on refresh.
    /// </summary>
    public string FullScreenLabel { get; private set; } = string.Empty;

    /// <summary>Display languages offered in the chrome, in the catalogue's order.</summary>
    public IReadOnlyList<LanguageChoice> Languages => _language?.AvailableLanguages ?? Array.Empty<LanguageChoice>();

    /// <summary>The chrome's reading direction under its own language.</summary>
    public FlowDirection FlowDirection =>
        Localiser.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Top-level destinations, in sitemap order.</summary>
    public IReadOnlyList<NavigationCategoryViewModel> Categories => _categories;

    /// <summary>
    /// The navigation's fixed footer (<c>NavigationGenerator</c>): always
    /// at the bottom of the rail, never inside a scrolling category.
    /// </summary>
    public IReadOnlyList<NavigationItemViewModel> Foot => _foot;

    /// <summary>
    /// The category that claims the window: the live screen's own tile, or
    /// — for a screen advertised under another top level — that level's.
    /// It carries that rail's sub-menu.
    /// </summary>
    public NavigationCategoryViewModel? ActiveCategory =>
        _selected is null
            ? null
            : _categories.FirstOrDefault(category =>
                ReferenceEquals(category.Tile, _selected) ||
                category.Children.Contains(_selected) ||
                category.HiddenChildren.Contains(_selected));

    /// <summary>
    /// Whether the active category has any sub-menu to show in the narrow
    /// side rail, and
    /// <see cref="IsNavigationVisible"/> is true.
    /// </summary>
    public bool HasSubMenu => IsNavigationVisible && (ActiveCategory?.HasChildren ?? false);

    /// <summary>The same screens as a flat list, for selection tracking.</summary>
    public IReadOnlyList<NavigationItemViewModel> Navigation => _navigation;

    /// <summary>Where the app opens: Sales while restricted to Sales, else the landing screen for the permissions.</summary>
    public NavigationDestination Landing => IsSalesOnly
        ? NavigationDestination.Sales
        : _landing;

    /// <summary>The selected flat destination, for keyboard selection.</summary>
    public NavigationItemViewModel Selected
    {
        get => _selected!;
        set
        {
            // A group head lands on its first child rather than on itself:
            // clicking or activating the tile opens the group's first screen.
            if (value is not null &&
                NavigationGenerator.IsGroupHead(value.Destination))
            {
                var owningCategory = _categories.FirstOrDefault(category => category.Tile == value);
                if (owningCategory is not null && owningCategory.HasChildren)
                {
                    // Every group head falls back to its first child. Only Settings refines the
                    // choice below.
                    value = owningCategory.Children[0];
                    // The Settings tile opens the checklist while its setup
                    // badge counts open tasks; once setup closes (zero badge)
                    // the click lands on the next child as every other group
                    // head does.
                    if (owningCategory.Tile.Destination == NavigationDestination.Settings &&
                        owningCategory.Children.Count > 0)
                    {
                        var setupChild = owningCategory.Children.FirstOrDefault(child =>
                            child.Destination == NavigationDestination.SetupChecklist);
                        // The badge read here is the one RenderSetupBadge last set. With no other
                        // child, the head still lands on the first child.
                        value = owningCategory.Tile.BadgeCount > 0 && setupChild is not null
                            ? setupChild
                            : owningCategory.Children.FirstOrDefault(child =>
                                  child.Destination != NavigationDestination.SetupChecklist)
                              ?? owningCategory.Children[0];
                    }
                }
            }
            // This check runs after the group-head redirect, so clicking a head whose first child
            // is already shown counts as no move.
            if (value is null || ReferenceEquals(value, _selected) ||
                IsChromeless || (IsSalesOnly && value.Destination != NavigationDestination.Sales))
            {
                return;
            }
            // A navigation overlay closes on the way out; the guard's answer
            // decides whether this move survives at all.
            HideMenuOverlay();
            // The guard sees the destination after the redirect, meaning the child that would
            // actually open.
            if (NavigationGuard is { } allow && !allow(value.Destination))
            {
                // The shown page is notified again on a refusal; the shell window puts its
                // lists back on it, else the refused tile stays highlighted over the old screen.
                NotifyScreenContext();
                Notify(nameof(Selected));
                return;
            }
            var previous = _selected;
            _selected = value;
            Notify(nameof(Selected));
            NotifyScreenContext();
            // Leaving any screen other than Sales recounts setup tasks, since that screen may have
            // closed some. Leaving Sales skips the recount.
            if (previous is not null && previous.Destination != NavigationDestination.Sales)
            {
                RefreshSetupBadge();
            }
            RecomputeAlertsVisibility();
            // The event fires last, after selection, notifications, badges and alert visibility
            // are all up to date.
            NavigationRequested?.Invoke(this, value.Destination);
        }
    }

    /// <summary>
    /// A setup body's search slot, in the form the view
    /// host under this shell understands. The host renders it only while
    /// the Settings tile owns the screen (<see cref="HasSetupSearchSlot"/>).
    /// </summary>
    public object? SetupSearchSlot
    {
        get => _setupSearchSlot;
        set
        {
            _setupSearchSlot = value;
            Notify(nameof(SetupSearchSlot));
            Notify(nameof(HasSetupSearchSlot));
        }
    }

    /// <summary>
    /// Whether the host shows <see cref="SetupSearchSlot"/> beside the title:
    /// only while the Settings tile owns the screen, so a
    /// half-typed setup search never paints Inventory's header.
    /// </summary>
    public bool HasSetupSearchSlot =>
        _setupSearchSlot is not null &&
        ActiveCategory?.Tile.Destination == NavigationDestination.Settings;

    /// <summary>
    /// The navigation guard: answers whether a move to a
    /// destination may stand. Null lets every move stand.
    /// </summary>
    public Func<NavigationDestination, bool>? NavigationGuard { get; set; }

    /// <summary>The top-level destination currently shown.</summary>
    public NavigationCategoryViewModel? SelectedCategory
    {
        // A screen held under another top level pins that level:
        // selecting Employees (under People) selects People, whose rail is up.
        get => ActiveCategory;
        set
        {
            if (value is not null)
            {
                Selected = value.Tile;
            }
        }
    }

    /// <summary>The active rail's highlighted child.</summary>
    public NavigationItemViewModel? SelectedChild
    {
        get => ActiveCategory?.Children.FirstOrDefault(child => ReferenceEquals(child, _selected));
        set
        {
            if (value is not null)
            {
                Selected = value;
            }
        }
    }

    /// <summary>
    /// The live screen's title: the destination's own label
    /// — the same text the rail shows for it — and empty on a window with
    /// nothing selected, so the header that binds it collapses then. While
    /// nobody is signed in the window shows the sign-in page, so its title.
    /// </summary>
    public string ScreenTitle => HasSessionIdentity ? _selected?.Label ?? string.Empty : Localiser.Text(SignInStringKeys.Title);

    /// <summary>
    /// The rail tile above the live screen, empty when the
    /// screen stands alone in the window: a screen held under another
    /// level (Employees under People) reads "People" over
    /// its own title, while a top-level tile repeating its own name would
    /// read "Sales / Sales".
    /// </summary>
    public string ScreenBreadcrumb
    {
        get
        {
            var owner = ActiveCategory;
            return owner is not null && !ReferenceEquals(owner.Tile, _selected)
                ? owner.Tile.Label
                : string.Empty;
        }
    }

    /// <summary>Whether the header has a breadcrumb to show; empty is collapsed, not blank.</summary>
    public bool HasBreadcrumb => ScreenBreadcrumb.Length > 0;

    private void NotifyScreenContext()
    {
        Notify(nameof(SelectedCategory));
        Notify(nameof(ActiveCategory));
        Notify(nameof(HasSubMenu));
        Notify(nameof(HasSetupSearchSlot));
        Notify(nameof(ScreenTitle));
        Notify(nameof(ScreenBreadcrumb));
        Notify(nameof(HasBreadcrumb));
        Notify(nameof(SelectedChild));
    }

    /// <summary>
    /// The shell navigated — raised once per actual change, after the rail's
    /// own bookkeeping.
    /// </summary>
    public event EventHandler<NavigationDestination>? NavigationRequested;

    /// <summary>
    /// Like <see cref="NavigationRequested"/>, with the caller's
    /// <see cref="ReportIntent"/> intact so the screen can
    /// pre-configure its own filters instead of defaulting.
    /// </summary>
    public event EventHandler<NavigationRequest>? NavigationRequestedWithIntent;

    /// <summary>
    /// Opens the screen a screen <paramref name="intent"/> points at, passing
    /// it along, and reports whether it did. Refuses an intent
    /// that cannot open or has no screen, and while the shell is sales-only
    /// or chromeless.
    /// </summary>
    public bool RequestNavigation(ReportIntent intent)
    {
        var destination = global::TalroVia.Presentation.Navigation.ReportRoutes.DestinationOf(intent.Target);
        // A destination of 0 is the "no screen" answer for the intent's target.
        if (!intent.CanOpen || destination == 0 || IsSalesOnly || IsChromeless)
        {
            return false;
        }
        // This path sets the field directly. No navigation guard runs, no group head is
        // redirected, the overlay stays as it is, and NavigationRequested is not raised. A
        // destination missing from the rail keeps the old selection, yet the intent event still
        // fires. The menu follows the new selection, so the entry left can be chosen again.
        _selected = _navigation.FirstOrDefault(item => item.Destination == destination) ?? _selected;
        Notify(nameof(Selected));
        NotifyScreenContext();
        RecomputeAlertsVisibility();
        NavigationRequestedWithIntent?.Invoke(this, new NavigationRequest(destination, intent));
        return true;
    }

    /// <summary>The status strip's elements, such as the alerts chip.</summary>
    public IReadOnlyList<StatusElementViewModel> Status { get; private set; }

    /// <summary>
    /// The caller's counted status chips: the bar owns the
    /// chip's machinery, the caller supplies the source, the order and
    /// the answer.
    /// </summary>
    public IReadOnlyList<StatusChipViewModel> Chips { get; private set; }

    /// <summary>Raised when a chip is activated, so the caller reads the chips again.</summary>
    public event EventHandler? ChipsRefreshRequested;

    /// <summary>
    /// Preferred. Adopts the caller's chip sources,
    /// replacing any earlier ones.
    /// </summary>
    public void UseStatusChips(IReadOnlyList<IStatusChipSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Handlers on the previous chips are removed first, so a replaced chip no longer raises
        // refresh requests.
        foreach (var old in Chips)
        {
            old.Activated -= OnChipActivated;
        }
        var chips = new List<StatusChipViewModel>();
        chips.AddRange(sources.Select(source =>
        {
            var created = new StatusChipViewModel(source);
            created.Activated += OnChipActivated;
            return created;
        }));
        Chips = chips;
        Notify(nameof(Chips));
    }

    /// <summary>
    /// Preferred. Delivers freshly read chip state keyed by the sources'
    /// keys; a chip without a reading is hidden.
    /// </summary>
    public void ApplyChipReadings(IReadOnlyDictionary<string, StatusChipReading> readings)
    {
        ArgumentNullException.ThrowIfNull(readings);
        foreach (var chip in Chips)
        {
            // A key absent from the readings hides its chip rather than leaving a stale value.
            chip.Apply(readings.TryGetValue(chip.Key, out var reading)
                ? reading
                : StatusChipReading.Hidden);
        }
    }

    private void OnChipActivated(object? sender, EventArgs e) =>
        ChipsRefreshRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The clock's reading, supplied by the host. Empty
    /// before the first reading.
    /// </summary>
    public void UpdateClock(string reading)
    {
        // A blank reading leaves the last one standing.
        if (string.IsNullOrWhiteSpace(reading))
        {
            return;
        }
        ClockText = reading;
        Notify(nameof(ClockText));
    }

    /// <summary>The clock's accessible name: what it is, not its ticking value.</summary>
    public string ClockAccessibleName { get; private set; } = string.Empty;

    /// <summary>The clock's current reading.</summary>
    public string ClockText { get; private set; } = string.Empty;

    /// <summary>The front item's word; the resting message while the slot has none.</summary>
    public string AlertText => _alertSlot.Current?.Text ?? _alertResting;

    /// <summary>The front item's severity, or null while the slot has none.</summary>
    public StatusAlertSeverity? AlertSeverity => _alertSlot.Current?.Severity;

    /// <summary>
    /// Whether the slot shows the resting message rather than the front
    /// item — the cue the view tints the banner by.
    /// </summary>
    public bool IsAlertResting => _alertSlot.Current is null;

    /// <summary>Whether the front item is informational, for the banner's background.</summary>
    public bool IsAlertInfo => AlertSeverity is StatusAlertSeverity.Info;

    /// <summary>Whether the front item is a warning, for the banner's background.</summary>
    public bool IsAlertWarning => AlertSeverity is StatusAlertSeverity.Warning;

    /// <summary>Whether the front item is a danger, for the banner's background.</summary>
    public bool IsAlertDanger => AlertSeverity is StatusAlertSeverity.Danger;

    /// <summary>The banner's accessible name.</summary>
    public string AlertRegionName { get; private set; } = string.Empty;

    /// <summary>Raise an alert item — queue, never displace.</summary>
    public void RaiseAlert(StatusAlert alert) => _alertSlot.Raise(alert);

    /// <summary>
    /// Announces the zoom level as a percentage, so an operator who cannot
    /// see the change on their screen still hears it land.
    /// </summary>
    public void ShowZoom(double zoom) => RaiseAlert(new StatusAlert(
        Localiser.Text(StringKeys.ShellZoomLevel,
            new Dictionary<string, string>
            {
                ["percent"] = Math.Round(zoom * 100).ToString("0", CultureInfo.InvariantCulture)
            }),
        StatusAlertSeverity.Info));

    /// <summary>
    /// Set the slot's pinned condition alert, shown whenever no other
    /// item stands and never displacing one that does.
    /// </summary>
    public void SetConditionAlert(StatusAlert alert) => _alertSlot.SetCondition(alert);

    /// <summary>The toast passage for notices outside Sales.</summary>
    public ToastHost Toasts { get; }

    /// <summary>Whether the Sales screen is showing — toasts hide there.</summary>
    public bool IsSalesActive => _selected?.Destination == NavigationDestination.Sales;

    /// <summary>
    /// Posts a notice: in the alert slot while Sales shows, a toast
    /// everywhere else.
    /// </summary>
    public void PostNotice(StatusAlert alert)
    {
        // The choice follows the selection at posting time. A toast already raised stays a toast
        // after moving to Sales.
        if (IsSalesActive)
        {
            RaiseAlert(alert);
        }
        else
        {
            Toasts.Raise(alert);
        }
    }

    private void OnAlertSlotChanged(object? sender, EventArgs e) => NotifyAlert();

    private void NotifyAlert()
    {
        Notify(nameof(AlertText));
        Notify(nameof(AlertSeverity));
        Notify(nameof(IsAlertResting));
        Notify(nameof(IsAlertInfo));
        Notify(nameof(IsAlertWarning));
        Notify(nameof(IsAlertDanger));
    }

    /// <summary>Applies a workstation's permissions to the menu.</summary>
    public void ApplyPermissions(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        var main = OnMainComputer?.Invoke() ?? true;
        _permissionsNow = permissions;
        // Applying permissions always collapses the menu.
        _navigationShown = false;
        // A permission change never leaves the overlay menu open.
        HideMenuOverlay();
        _categories = Build(Localiser, permissions, main, PagesHiddenFromMenu?.Invoke());
        _foot = BuildFoot(Localiser, permissions, main);
        _navigation = Flatten(_categories, _foot, Localiser, permissions, main);
        _landing = global::TalroVia.Presentation.Navigation.NavigationGenerator.LandingScreen(permissions, main);
        // This uses Landing, not _landing, so a shell restricted to Sales lands on Sales.
        _selected = _navigation.FirstOrDefault(item => item.Destination == Landing);
        // The alert rail requires both a chip and permission.
        _alertsPermitted = _alerts is not null && alertTally.Permits(permissions);
        // Zeroing the render mark makes the next read fresh even on Sales.
        _alertsRenderedAt = 0;
        RecomputeAlertsVisibility();
        RefreshSetupBadge();
        Refresh();
        Notify(nameof(Selected));
    }

    /// <summary>
    /// Shows the session's business, register and user in their
    /// <see cref="TalroVia.Presentation.Status.StatusElementViewModel" />
    /// slots. A null or empty name leaves its slot standing.
    /// </summary>
    public void ApplySession(string businessName, string registerName, string userDisplayName)
    {
        // A null name fails the length test, so null and empty both leave the slot as it was.
        if (businessName?.Length > 0)
        {
            _business.Update(StatusState.Ok, null, businessName);
        }
        if (registerName?.Length > 0)
        {
            _register.Update(StatusState.Ok, null, registerName);
        }
        if (userDisplayName?.Length > 0)
        {
            _user.Update(StatusState.Ok, null, userDisplayName);
        }
        // Every derived property is raised even when no slot changed.
        Notify(nameof(BusinessName));
        Notify(nameof(RegisterName));
        Notify(nameof(UserName));
        Notify(nameof(UserInitials));
        Notify(nameof(HasSessionIdentity));
        Notify(nameof(ScreenTitle));
        Notify(nameof(HasSessionActions));
        Notify(nameof(StoreAndRegister));
    }

    /// <summary>The lock screen while it covers the shell, else null.</summary>
    public SignInViewModel? LockScreen { get; private set; }

    /// <summary>True while the lock screen covers the shell.</summary>
    public bool IsLocked => LockScreen is not null;

    /// <summary>
    /// Whether a signed-in person is shown — the menu's Session features,
    /// which only exist with a person to sign out and a screen to lock.
    /// Off while signed out, while the lock screen covers
    /// the shell and while the shell is chromeless.
    /// </summary>
    public bool HasSessionActions => HasSessionIdentity && !IsLocked && !IsChromeless;

    /// <summary>The Session menu's own label, read from translations at refresh.</summary>
    public string SessionMenuLabel { get; private set; } = string.Empty;

    /// <summary>The lock item's own label, for its accessible name.</summary>
    public string LockLabel { get; private set; } = string.Empty;

    /// <summary>The lock item's key legend, shown beside its label.</summary>
    public string LockKey { get; private set; } = string.Empty;

    /// <summary>The sign-out item's label.</summary>
    public string SignOutLabel { get; private set; } = string.Empty;

    /// <summary>The profile item's label.</summary>
    public string ProfileLabel { get; private set; } = string.Empty;

    /// <summary>The help item's label.</summary>
    public string HelpLabel { get; private set; } = string.Empty;

    /// <summary>The shut-down item's label.</summary>
    public string ShutDownLabel { get; private set; } = string.Empty;

    /// <summary>The operator asked to shut the workstation's application down.</summary>
    public event EventHandler? ShutDownRequested;

    /// <summary>Preferred. Behind the menu item; raised only while session actions are available.</summary>
    public void RequestShutDown()
    {
        if (HasSessionActions)
        {
            ShutDownRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Opens the signed-in person's own profile.</summary>
    public void OpenProfile()
    {
        if (HasSessionActions)
        {
            // NavigateTo may refuse, for example when Profile is not in this rail, and the refusal
            // is dropped.
            NavigateTo(NavigationDestination.Profile);
        }
    }

    /// <summary>Opens the Help screen.</summary>
    public void OpenHelp()
    {
        if (HasSessionActions)
        {
            NavigateTo(NavigationDestination.Help);
        }
    }

    /// <summary>The operator asked to sign out from the menu.</summary>
    public event EventHandler? SignOutRequested;

    /// <summary>Preferred. Behind the menu item; raised only while session actions are available.</summary>
    public void RequestSignOut()
    {
        if (!HasSessionActions)
        {
            return;
        }
        SignOutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The operator asked to lock the screen — the platform's
    /// answer drives <see cref="ShowLock"/> or <see cref="HideLock"/>.
    /// </summary>
    public event EventHandler? LockRequested;

    /// <summary>
    /// The shortcut guide's model, or null while it is
    /// closed. Assigned and cleared only through <see cref="OpenGuide"/>
    /// and <see cref="CloseGuide"/>.
    /// </summary>
    public ShortcutGuideViewModel? Guide { get; private set; }

    /// <summary>Whether the guide overlay is on screen.</summary>
    public bool IsGuideOpen => Guide is not null;

    /// <summary>A counter advanced on every change of the keyboard map.</summary>
    public int KeyboardVersion { get; private set; }

    /// <summary>Raised after a change of the keyboard map.</summary>
    public event EventHandler? KeyboardChanged;

    /// <summary>
    /// Preferred. Opens the guide page-scoped at the supplied Sales commands,
    /// or does nothing without session actions. A second trigger while open
    /// does nothing (no double-open).
    /// </summary>
    public void OpenGuide(IReadOnlyList<SalesCommand> uses)
    {
        ArgumentNullException.ThrowIfNull(uses);
        // Without session actions, or while the guide is already open, the call does nothing. A
        // second trigger cannot replace the open guide.
        if (!HasSessionActions || Guide is not null)
        {
            return;
        }
        // The signed-in actor's permissions, else the ones applied last.
        var who = alertsActor?.Invoke();
        Guide = new ShortcutGuideViewModel(
            Localiser,
            Localiser.Keyboard,
            who?.Permissions ?? _permissionsNow,
            new ShortcutGuideContext(ShortcutGuideScope.Page, uses));
        // Saved results go through PostNotice, so they appear in the alert slot on Sales and as a
        // toast elsewhere.
        Guide.Saved += (_, result) => PostNotice(result);
        Notify(nameof(Guide));
        Notify(nameof(IsGuideOpen));
    }

    /// <summary>Closes the guide without saving.</summary>
    public void CloseGuide()
    {
        if (Guide is null)
        {
            return;
        }
        // The guide is abandoned before the reference is dropped, so its unsaved edits are
        // discarded rather than left pending.
        Guide.Abandon();
        Guide = null;
        Notify(nameof(Guide));
        Notify(nameof(IsGuideOpen));
    }

    private void OnKeyboardChanged(object? sender, EventArgs e)
    {
        // The version advances before Refresh and before the event, so listeners see the new
        // number along with re-resolved key legends such as LockKey.
        KeyboardVersion++;
        Refresh();
        // An open guide rebuilds its rows from the fresh map.
        Guide?.RebuildFromMap();
        KeyboardChanged?.Invoke(this, EventArgs.Empty);
    }

    private string KeyLegend(SalesCommand command) =>
        SalesText.Chord(Localiser, Localiser.Keyboard.ChordFor(command));

    /// <summary>
    /// Preferred. Behind the menu item and the lock chord. Guarded by the
    /// <see cref="HasSessionActions"/> gate like every other advertised
    /// session door.
    /// </summary>
    public void RequestLock()
    {
        if (!HasSessionActions)
        {
            return;
        }
        LockRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Preferred. Shows the lock screen over the shell.</summary>
    public void ShowLock(SignInViewModel screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // The page's guide would stand over the lock screen; it closes as the lock comes up.
        CloseGuide();
        LockScreen = screen;
        // Showing again while already locked replaces the screen and still raises notifications.
        NotifyLock();
    }

    /// <summary>Preferred. Hides the lock screen and restores the menu's Session features.</summary>
    public void HideLock()
    {
        // Hiding when unlocked does nothing.
        if (LockScreen is null)
        {
            return;
        }
        LockScreen = null;
        NotifyLock();
    }

    private void NotifyLock()
    {
        Notify(nameof(LockScreen));
        Notify(nameof(IsLocked));
        Notify(nameof(HasSessionActions));
    }

    /// <summary>The business the workstation is signed in to.</summary>
    public string BusinessName => _business.Value;

    /// <summary>The register this workstation uses.</summary>
    public string RegisterName => _register.Value;

    /// <summary>The signed-in user, or the signed-out wording.</summary>
    public string UserName => _user.Value;

    /// <summary>Where the session is: business and register together, or the business alone.</summary>
    public string StoreAndRegister => RegisterName.Length == 0
        ? BusinessName
        : Localiser.Text(StringKeys.ShellStoreAndRegister,
            new Dictionary<string, string>
            {
                ["business"] = BusinessName,
                ["register"] = RegisterName
            });

    /// <summary>The head's initials: empty while signed out.</summary>
    public string UserInitials => HasSessionIdentity
        ? TextInitials.From(UserName)
        : string.Empty;

    /// <summary>True once a person is signed in: the head shows the initials; signed out keeps the wording.</summary>
    public bool HasSessionIdentity => _user.State == StatusState.Ok;

    /// <summary>The session slots, for landmark naming and read-aside pickup.</summary>
    public IReadOnlyList<StatusElementViewModel> SessionIdentity => [_business, _register, _user];

    /// <summary>Back to the entry state: nobody signed in.</summary>
    public void ClearSession()
    {
        // The business slot is left standing; only the register and the person are cleared. The
        // user slot falls back to the signed-out wording.
        _register.Update(StatusState.Unknown, null, null);
        _user.Update(StatusState.Unknown, StringKeys.SessionUnauthenticated, null);
        Notify(nameof(RegisterName));
        Notify(nameof(UserName));
        Notify(nameof(UserInitials));
        Notify(nameof(HasSessionIdentity));
        Notify(nameof(ScreenTitle));
        Notify(nameof(HasSessionActions));
        Notify(nameof(StoreAndRegister));
    }

    /// <summary>Selects the display language; ignored without a chooser.</summary>
    public void SelectLanguage(LanguageTag language) => _language?.SelectLanguage(language);

    /// <summary>Unsubscribes from the shared localiser.</summary>
    public void Dispose()
    {
        if (_language is not null)
        {
            _language.LanguageChanged -= OnLanguageChanged;
        }
        Localiser.Keyboard.Changed -= OnKeyboardChanged;
        // Cancelling first stops an alert read in flight before its source is disposed.
        _alertsRefreshCts?.Cancel();
        _alertsRefreshCts?.Dispose();
        // Unsubscribing before disposal means the slot's last changes do not reach a disposed
        // shell.
        _alertSlot.Changed -= OnAlertSlotChanged;
        _alertSlot.Dispose();
        Toasts.Dispose();
    }

    protected override void Resolve()
    {
        Title = Localiser.Text(StringKeys.WindowTitle);
        TrainingBanner = IsTrainingSession
            ? Localiser.Text(TrainingStringKeys.Band)
            : string.Empty;
        SalesOnlyNotice = Localiser.Text(AccessStringKeys.SalesOnlyNotice);
        NavigationLandmark = Localiser.Text(StringKeys.NavigationLandmark);
        SetupSearchSlotName = Localiser.Text(SetupStringKeys.SearchSlotName);
        LicenceConditionText = _licenceConditionText?.Invoke() ?? string.Empty;
        NavigationToggleLabel = Localiser.Text(StringKeys.SalesCommandToggleNavigation);
        StatusLandmark = Localiser.Text(StringKeys.StatusLandmark);
        FullScreenLabel = Localiser.Text(StringKeys.StatusFullScreen, new Dictionary<string, string>
        {
            ["key"] = KeyLegend(SalesCommand.ToggleFullScreen)
        });
        SessionMenuLabel = Localiser.Text(SessionStringKeys.Menu);
        LockLabel = Localiser.Text(SessionStringKeys.Lock);
        // Key legends come from the current keyboard map, so a remapped chord shows here after the
        // next refresh.
        LockKey = KeyLegend(SalesCommand.LockTerminal);
        SignOutLabel = Localiser.Text(SessionStringKeys.SignOut);
        ProfileLabel = Localiser.Text(StringKeys.NavigationProfile);
        HelpLabel = Localiser.Text(HelpStringKeys.Navigation);
        ShutDownLabel = Localiser.Text(SessionStringKeys.ShutDown);
        ClockAccessibleName = Localiser.Text(StringKeys.StatusClock);
        // The resting message is re-resolved in the new language; AlertText falls back to it while
        // the slot is empty.
        _alertResting = Localiser.Text(ComponentStringKeys.AlertNone);
        AlertRegionName = Localiser.Text(ComponentStringKeys.AlertRegion);
        // Navigation and status entries resolve their own labels, so a language change reaches
        // every tile.
        foreach (var entry in Navigation)
        {
            entry.Refresh();
        }
        foreach (var slot in Status)
        {
            slot.Refresh();
        }
    }

    /// <summary>Resolves the chrome's text again in the newly selected language.</summary>
    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e) => Refresh();

    private static IReadOnlyList<NavigationCategoryViewModel> Build(
        ILocaliser localiser,
        IPermissionSet permissions,
        bool onMainComputer = true,
        IReadOnlySet<NavigationDestination>? hiddenFromMenu = null)
    {
        var categories = new List<NavigationCategoryViewModel>();
        categories.AddRange(global::TalroVia.Presentation.Navigation.NavigationGenerator.GenerateCategories(
            permissions, onMainComputer, hiddenFromMenu)
            .Select(category => new NavigationCategoryViewModel(localiser, category)));
        return categories;
    }

    private static IReadOnlyList<NavigationItemViewModel> BuildFoot(
        ILocaliser localiser,
        IPermissionSet permissions,
        bool onMainComputer = true)
    {
        var entries = new List<NavigationItemViewModel>();
        entries.AddRange(global::TalroVia.Presentation.Navigation.NavigationGenerator.GenerateFoot(
            permissions, onMainComputer).Select(entry => new NavigationItemViewModel(localiser, entry)));
        return entries;
    }

    private static IReadOnlyList<NavigationItemViewModel> Flatten(
        IReadOnlyList<NavigationCategoryViewModel> categories,
        IReadOnlyList<NavigationItemViewModel> foot,
        ILocaliser localiser,
        IPermissionSet permissions,
        bool onMainComputer)
    {
        var flat = new List<NavigationItemViewModel>();
        // The flat order is each tile, its visible children, then its hidden ones, followed by the
        // foot. FirstOrDefault lookups by destination therefore prefer a tile over a child that
        // shares its destination.
        flat.AddRange(categories.SelectMany(category =>
            new[] { category.Tile }.Concat(category.Children).Concat(category.HiddenChildren)));
        flat.AddRange(foot);
        // A deferred page (Cash) stays reachable, by the till's key, for a person who may see it but not the
        // heading it sits under (Money needs the finance right); no menu shows it then.
        flat.AddRange(global::TalroVia.Presentation.Navigation.NavigationGenerator.Generate(permissions, onMainComputer)
            .Where(entry => global::TalroVia.Presentation.Navigation.NavigationGenerator.IsDeferred(entry.Destination)
                && flat.All(item => item.Destination != entry.Destination))
            .Select(entry => new NavigationItemViewModel(localiser, entry)).ToArray());
        return flat;
    }

    private List<StatusElementViewModel> BuildStatusStrip()
    {
        var elements = new List<StatusElementViewModel>();
        // The strip holds only the alerts chip, and only when one was supplied.
        if (_alerts is not null)
        {
            elements.Add(_alerts);
        }
        return elements;
    }

    private void RecomputeAlertsVisibility()
    {
        if (_alerts is null)
        {
            return;
        }
        // On Sales the alerts chip is hidden but the rail badge still counts. Moving onto Sales
        // re-reads only when the last read is stale, so each trip to Sales does not cost a query.
        // Moving anywhere else always re-reads.
        var onSales = _selected?.Destination == NavigationDestination.Sales;
        var showAlerts = _alertsPermitted && !onSales;
        _alerts.SetVisible(showAlerts);
        // Only a permitted workstation ever queries. Otherwise the badge is forced to zero so a
        // count from earlier permissions does not linger.
        if (_alertsPermitted)
        {
            if (!onSales || AlertsReadIsStale())
            {
                // The task is not awaited. RefreshAlertsAsync merges overlapping requests itself.
                _ = RefreshAlertsAsync();
            }
        }
        else
        {
            RenderAlertsRailBadge(0);
        }
    }

    /// <summary>Sets the alert badge on the Reports tile and its alerts child.</summary>
    private void RenderAlertsRailBadge(int count)
    {
        foreach (var category in _categories)
        {
            if (category.Tile.Destination == NavigationDestination.Reports)
            {
                // Only the Reports tile and its alerts child carry the count, under the alert
                // badge's wording.
                category.Tile.SetBadge(count, StringKeys.StatusAlertsBadge);
                category.Children
                    .FirstOrDefault(child => child.Destination == NavigationDestination.ReportsAlerts)
                    ?.SetBadge(count, StringKeys.StatusAlertsBadge);
            }
        }
    }

    /// <summary>
    /// Preferred. Marks the rail's alert read stale and re-reads it,
    /// dropping the age guard — the caller knows alert state changed.
    /// </summary>
    public void RequestAlertsRefresh()
    {
        _alertsRenderedAt = 0;
        RecomputeAlertsVisibility();
    }

    private void OpenAlertCentre()
    {
        // Without the alerts screen in this rail, the dashboard is used; with neither, nothing
        // happens.
        var centre = _navigation.FirstOrDefault(item => item.Destination == NavigationDestination.ReportsAlerts)
            ?? _navigation.FirstOrDefault(item => item.Destination == NavigationDestination.ReportsDashboard);
        if (centre is not null)
        {
            Selected = centre;
        }
    }

    private async Task RefreshAlertsAsync()
    {
        if (_alerts is null || alertsActor is null || alertsToday is null)
        {
            return;
        }
        // A request that arrives while a read runs only raises the flag. The running loop then
        // does exactly one more read, so any number of requests during a read end in a single
        // follow-up.
        if (_alertsReading)
        {
            _alertsReadAgain = true;
            return;
        }
        _alertsReading = true;
        try
        {
            do
            {
                // The flag clears before the read, not after it. A request landing during this
                // read then forces another pass.
                _alertsReadAgain = false;
                await ReadAlertsOnceAsync().ConfigureAwait(true);
            }
            while (_alertsReadAgain);
        }
        finally
        {
            // The reading flag is reset even when a read throws. Otherwise every later request
            // would only set the flag and no read would ever start again.
            _alertsReading = false;
        }
    }

    /// <summary>
    /// A read counts as stale only when none is in flight and the last good render is missing or at
    /// least a minute old. A read in flight will render soon, so it is never stale. Example:
    /// rendered at tick 100000, checked at 150000, the age is 50000 and the read still stands;
    /// checked at 160000, the age is 60000 and it is stale. The negated "less than" puts the exact
    /// one-minute age on the stale side. Environment.TickCount64 does not go backwards, so the
    /// difference cannot turn negative.
    /// </summary>
    private bool AlertsReadIsStale() =>
        !_alertsReading &&
        (_alertsRenderedAt == 0 ||
         !(Environment.TickCount64 - _alertsRenderedAt < SalesAlertsMaxAgeMilliseconds));

    private async Task ReadAlertsOnceAsync()
    {
        // One cancellable query: a newer read cancels this one.
        _alertsRefreshCts?.Cancel();
        _alertsRefreshCts?.Dispose();
        _alertsRefreshCts = new CancellationTokenSource();
        // Fields are copied to locals so the background lambda holds this read's token and inputs,
        // not whatever a newer read swaps in.
        var tally = alertTally;
        // The actor and the business date are read here, before Task.Run, so both seams are
        // invoked on the calling thread. The null-forgiving calls rely on the check at the top of
        // RefreshAlertsAsync.
        var who = alertsActor!();
        var today = alertsToday!();
        var cts = _alertsRefreshCts;
        try
        {
            // Off the UI thread.
            var reading = await Task.Run(() => tally.ReadAsync(who, today, cts.Token)).ConfigureAwait(true);
            RenderAlertsBadge(reading);
            // The timestamp is taken only after a successful render. A failed or cancelled read
            // leaves the old mark, so the next trip to Sales still sees it as stale.
            _alertsRenderedAt = Environment.TickCount64;
        }
        catch (Exception) when (!cts.IsCancellationRequested)
        {
            // Every failure but a cancellation reads as "0" and the badge
            // clears rather than crashing the shell.
            RenderAlertsRailBadge(0);
        }
    }

    private void RenderAlertsBadge(AlertTallyReading tallied)
    {
        if (_alerts is null)
        {
            return;
        }
        var count = tallied.Count;
        // Severity takes precedence over count. Any critical alert makes the chip an error even at
        // a count of one; otherwise any alert is a warning and zero is Ok.
        var state = tallied.AnyCritical ? StatusState.Failed
            : count > 0 ? StatusState.Degraded
            : StatusState.Ok;
        // Counts up to the cap use the plural form with the number. Example: 0 reads as the "none"
        // text, 3 as the plural text with "3", 9 as the plural text with "9", and 10 or more as
        // the overflow text with no number. The rail badge below still receives the exact count.
        var text = count switch
        {
            0 => Localiser.Text(StringKeys.StatusAlertsNone),
            <= AlertBadgeCap => Localiser.Plural(
                StringKeys.StatusAlertsBadge, count, Count(count)),
            _ => Localiser.Text(StringKeys.StatusAlertsBadgeOverflow),
        };
        _alerts.Update(state, null, text);
        RenderAlertsRailBadge(count);
    }

    /// <summary>
    /// Invariant culture keeps the number's digits the same whatever the thread culture is. The
    /// translation decides how to wrap it.
    /// </summary>
    private static Dictionary<string, string> Count(int howMany) => new(StringComparer.Ordinal)
    {
        ["count"] = howMany.ToString(CultureInfo.InvariantCulture)
    };
}
