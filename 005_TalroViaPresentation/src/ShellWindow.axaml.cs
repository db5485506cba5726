using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation;

/// <summary>
/// The main application window hosting the navigation shell. It mounts the screen a
/// page composes into the shell's content region and moves keyboard focus with the
/// menu overlay.
/// </summary>
public sealed partial class ShellWindow : Window
{
    /// <summary>The name the layout gives the region business screens are shown in.</summary>
    private const string ContentRegionName = "ContentRegion";

    // The element that held focus when the menu overlay opened, given back when it closes.
    private IInputElement? focusBeforeMenuOverlay;

    // The shown page whose menu hiding the shell follows; null when the page hides nothing.
    private IHidesMenus? followedPage;

    /// <summary>
    /// The shell over <paramref name="shell"/>: the layout's lists get their templates, the view
    /// model's menu overlay and the window's size and place are followed, and scan feedback
    /// listens to this window.
    /// </summary>
    public ShellWindow(ShellViewModel shell)
        : this()
    {
        ArgumentNullException.ThrowIfNull(shell);
        DataContext = shell;

        // A rail row is its category's tile; the sub-menu and foot rows are items of their own.
        RailList.ItemTemplate = new FuncDataTemplate<NavigationCategoryViewModel>(
            (category, _) => new ContentControl { Content = category?.Tile, ContentTemplate = NavigationTileTemplate });
        FootList.ItemTemplate = NavigationTileTemplate;
        SubMenuList.ItemTemplate = new FuncDataTemplate<NavigationItemViewModel>((_, _) => BuildNavigationRow());
        // The highlighted sub-menu entry pressed again is told to the page on show, which may go back to its start.
        SubMenuList.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is NavigationItemViewModel item && ReferenceEquals(item, shell.Selected))
                (ContentRegion.Current as IPageViewLifecycle)?.OnPageChosenAgain();
        }, RoutingStrategies.Tunnel);
        StatusChips.ItemTemplate = new FuncDataTemplate<StatusChipViewModel>((_, _) => BuildStatusChipItem());
        ToastStack.ItemTemplate = new FuncDataTemplate<ToastEntry>((_, _) => BuildToastCard());
        LockLayer.ContentTemplate = SignInTemplate;

        shell.PropertyChanged += OnShellPropertyChanged;
        // Closing the funds question any way but its own buttons backs out of it.
        FundsSurface.AddHandler(TalroVia.Presentation.Views.ModalHost.DismissRequestedEvent, (_, e) => { shell.Funds?.Back(); e.Handled = true; });
        FundsSurface.AddHandler(TalroVia.Presentation.Views.ModalHost.ActionRequestedEvent, (_, e) => { if (e.Action == "FundsContinue") { shell.Funds?.Continue(); e.Handled = true; } });
        // The question takes the keyboard while it is open: the arrows choose, Enter continues, Escape backs out.
        FundsSurface.PropertyChanged += (_, e) =>
        {
            if (e.Property == ModalSurface.IsOpenProperty && FundsSurface.IsOpen)
                Dispatcher.UIThread.Post(() => FundsSurface.GetVisualDescendants().OfType<ListBox>().FirstOrDefault()?.Focus(),
                    DispatcherPriority.Loaded);
        };
        FundsSurface.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { shell.Funds?.Back(); e.Handled = true; }
        };
        // Escape on the page's guide clears its search first (or steps its editor back), then closes it.
        GuideSurface.AddHandler(TalroVia.Presentation.Views.ModalHost.DismissRequestedEvent, (_, e) =>
        {
            if (shell.Guide?.HandleEscape() != true) shell.CloseGuide();
            e.Handled = true;
        });
        // Closing the settings leave question any way but its own buttons keeps editing.
        SettingsLeaveSurface.AddHandler(TalroVia.Presentation.Views.ModalHost.DismissRequestedEvent, (_, e) => { SettingsLeave?.StayHere(); e.Handled = true; });
        // While Settings owns the screen its search key puts the keyboard in the search box; typed into a text box it is text.
        KeyDown += (_, e) =>
        {
            if (!e.Handled && shell is { HasSetupSearchSlot: true, SetupSearchSlot: TalroVia.Presentation.Setup.SettingsSearchView search }
                && !TalroVia.Presentation.Sales.SalesKeyMap.BelongsToTextEntry(e.Key, e.KeyModifiers, e.Source is TextBox))
                e.Handled = search.FocusOnKey(e);
        };
        // The whole window's keys from the shop's keyboard map: lock, full screen and zoom, wherever the keyboard sits.
        KeyDown += (_, e) =>
        {
            var chord = TalroVia.Presentation.Sales.SalesKeyMap.Chord(e.Key, e.KeyModifiers);
            // A `+` chord implies its shift, as on the counter.
            if (chord.Key == ShortcutKey.Plus) chord = chord with { Modifiers = chord.Modifiers & ~ShortcutModifiers.Shift };
            if (e.Handled || shell.Localiser.Keyboard.Find(chord, ShortcutScope.Window) is not { } binding)
                return;
            e.Handled = true;
            switch (binding.Command)
            {
                case SalesCommand.LockTerminal: shell.RequestLock(); break;
                case SalesCommand.ToggleFullScreen:
                    if (WindowState == WindowState.FullScreen) WindowState = stateBeforeFullScreen;
                    else { stateBeforeFullScreen = WindowState; WindowState = WindowState.FullScreen; }
                    break;
                case SalesCommand.ZoomIn: Zoom(shell, UiZoom.Step(zoom, 1)); break;
                case SalesCommand.ZoomOut: Zoom(shell, UiZoom.Step(zoom, -1)); break;
                case SalesCommand.ZoomReset: Zoom(shell, UiZoom.Default); break;
                // The guide over any page but the till, which answers F1 with its own: the page's keys, none when it declares none.
                case SalesCommand.ShortcutGuide when ContentRegion.Current is { DataContext: not SalesViewModel } page:
                    shell.OpenGuide((page.DataContext as TalroVia.Presentation.Keyboard.IKeyboardScreen)?.PageKeys.Uses ?? []);
                    break;
                default: e.Handled = false; break;
            }
        };
        ApplyZoom();
        shell.ScanBeep?.Attach(this);
        Opened += (_, _) => FitToScreen();
        // The pickers' popovers (the multi-choice picker's footer, the date picker's captions) take their words from the layer.
        Opened += (_, _) => { if (PopoverLayer.For(this) is { } layer) layer.Localiser = shell.Localiser; };
        PositionChanged += (_, _) => KeepWithinWorkArea();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty || e.Property == ClientSizeProperty)
            {
                FullScreenCue.IsVisible = WindowState == WindowState.FullScreen;
                KeepWithinWorkArea();
            }
        };
        // The bands above the page come and go with the session, so the lock layer is fitted on
        // every layout pass; an unchanged margin costs nothing.
        LayoutUpdated += (_, _) => FitLockLayer();
        Closed += (_, _) => shell.PropertyChanged -= OnShellPropertyChanged;
    }

    // The zoom the window shows, kept over a restart in UiZoom's file, and the state full screen goes back to.
    private double zoom = UiZoom.Load(UiZoom.DefaultPath);
    private WindowState stateBeforeFullScreen;

    private void Zoom(ShellViewModel shell, double to)
    {
        zoom = to;
        UiZoom.Save(UiZoom.DefaultPath, zoom);
        ApplyZoom();
        shell.ShowZoom(zoom);
    }

    private void ApplyZoom() => ZoomHost.LayoutTransform = new ScaleTransform(UiZoom.Scale(zoom), UiZoom.Scale(zoom));

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.IsMenuOverlayOpen) && sender is ShellViewModel shell)
        {
            OnMenuOverlayChanged(shell.IsMenuOverlayOpen);
        }
        else if (e.PropertyName == nameof(ShellViewModel.SelectedCategory) && sender is ShellViewModel moved)
        {
            // A refused move notifies the shown page again, which the lists' bindings drop as unchanged, so the lists
            // are put back on it here, once the click that chose the refused tile is done.
            Dispatcher.UIThread.Post(() =>
            {
                RailList.SelectedItem = moved.SelectedCategory;
                SubMenuList.SelectedItem = moved.SelectedChild;
                FootList.SelectedItem = moved.Selected;
            });
        }
    }

    /// <summary>The settings page the leave question asks for, or null while another page is shown.</summary>
    private TalroVia.Presentation.Setup.SettingsPageViewModel? SettingsLeave =>
        SettingsLeaveSurface.DataContext as TalroVia.Presentation.Setup.SettingsPageViewModel;

    private void OnSettingsLeaveKeep(object? sender, RoutedEventArgs e) => SettingsLeave?.StayHere();

    private void OnSettingsLeaveDiscard(object? sender, RoutedEventArgs e) => SettingsLeave?.DiscardAndLeave();

    private void OnSettingsLeaveSave(object? sender, RoutedEventArgs e)
    {
        if (SettingsLeave is { } page)
            ViewTasks.Observe(page.SaveAndLeaveAsync());
    }

    /// <summary>
    /// Opens <paramref name="surface"/> over the whole shell, above the page and its chrome, until
    /// <see cref="CloseModal"/> takes it away.
    /// </summary>
    public void ShowModal(ModalSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (!ModalHost.Surfaces.Contains(surface))
        {
            ModalHost.Surfaces.Add(surface);
        }

        surface.IsOpen = true;
    }

    /// <summary>Closes a surface <see cref="ShowModal"/> opened; one not open here is ignored.</summary>
    public void CloseModal(ModalSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        surface.IsOpen = false;
        ModalHost.Surfaces.Remove(surface);
    }

    /// <summary>
    /// Lowers the window's minimum size to what its screen can hold, less the frame the window
    /// manager draws, so a small screen never forces the window past its edges.
    /// </summary>
    private void FitMinimumToScreen()
    {
        if (UsableRoom() is not { } room)
        {
            return;
        }

        var chrome = WindowChrome();
        MinWidth = Math.Min(MinWidth, Math.Max(0, room.Width - chrome.Width));
        MinHeight = Math.Min(MinHeight, Math.Max(0, room.Height - chrome.Height));
    }

    /// <summary>
    /// After a screen is placed: the lock layer is fitted to the chrome the screen left, and the
    /// screen takes the keyboard once it is laid out, unless something visible already has it.
    /// </summary>
    private void RefreshScreenFor(Control screen)
    {
        FitLockLayer();
        Dispatcher.UIThread.Post(() => RestoreFocusIfLost(screen), DispatcherPriority.Loaded);
    }

    /// <summary>A press on a notice card puts the notice away.</summary>
    private void OnToastPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: ToastEntry entry } && DataContext is ShellViewModel shell)
        {
            shell.Toasts.Dismiss(entry.Id);
        }
    }

    /// <summary>A notice's link opens the folder it names, and the notice goes.</summary>
    private void OnToastLinkClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Control { DataContext: ToastEntry { FolderPath: { } folder } entry })
        {
            return;
        }

        (DataContext as ShellViewModel)?.Toasts.Dismiss(entry.Id);
        ViewTasks.Observe(Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder)));
    }

    private void OnMenuOverlayChanged(bool open)
    {
        if (open)
        {
            focusBeforeMenuOverlay = FocusManager?.GetFocusedElement();
            // Focus waits a beat: the layer has to be on screen first.
            Dispatcher.UIThread.Post(() =>
            {
                // The overlay may have closed again before this posted callback runs.
                if (DataContext is ShellViewModel shell && shell.IsMenuOverlayOpen)
                {
                    FocusIntoMenus();
                }
            }, DispatcherPriority.Loaded);
            return;
        }

        // The target is taken and cleared now, so a later opening records its own target and never
        // reuses this one.
        var restore = focusBeforeMenuOverlay;
        focusBeforeMenuOverlay = null;
        // Something else may already own focus by the time this layer closes. Only
        // the layer's opening focus is returned.
        Dispatcher.UIThread.Post(() =>
        {
            // A visible element that already holds focus keeps it. Focus is only restored when
            // nothing visible holds it.
            if (FocusManager?.GetFocusedElement() is Visual current && current.IsEffectivelyVisible)
            {
                return;
            }

            if (restore is Visual returnTarget
                && returnTarget.IsEffectivelyVisible
                && restore is InputElement target
                && target.IsEffectivelyEnabled)
            {
                target.Focus();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Steps the keyboard into the open overlay: the submenu's selected item first,
    /// then the rail's.
    /// </summary>
    private void FocusIntoMenus()
    {
        var submenu = NavigationSubMenu?
            .GetVisualDescendants().OfType<ListBox>().FirstOrDefault(list => list.Classes.Contains("submenu"));
        var rail = NavigationRail?.GetVisualDescendants().OfType<ListBox>().FirstOrDefault();
        foreach (var list in new[] { submenu, rail })
        {
            if (list is null || !list.IsEffectivelyVisible)
            {
                continue;
            }

            // With no selection, or no realized container for it, the list itself takes focus.
            Control? target = list.SelectedIndex >= 0 ? list.ContainerFromIndex(list.SelectedIndex) : null;
            target ??= list;
            // When Focus fails, the next list is tried. The submenu comes before the rail.
            if (target.Focus())
            {
                return;
            }
        }
    }

    /// <summary>
    /// A click on the veil behind the menu overlay dismisses it.
    /// </summary>
    private void OnMenuVeilPressed(object? sender, PointerPressedEventArgs e)
    {
        (DataContext as ShellViewModel)?.HideMenuOverlay();
        // Marking the press handled keeps it from reaching anything behind the veil.
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the lock layer clear of the bands above the page and the status strip
    /// below it.
    /// </summary>
    private void FitLockLayer()
    {
        var lockLayer = this.FindControl<ContentControl>("LockLayer");
        if (lockLayer is null)
        {
            return;
        }

        // Only visible bands count: an invisible band's bounds are stale.
        var trainingHeight = this.FindControl<Border>("TrainingBand") is { IsVisible: true } trainingBand
            ? trainingBand.Bounds.Height : 0;
        var salesOnlyHeight = this.FindControl<Border>("SalesOnlyBand") is { IsVisible: true } salesOnlyBand
            ? salesOnlyBand.Bounds.Height : 0;
        var statusStripHeight = this.FindControl<Border>("StatusStrip")?.Bounds.Height ?? 0;
        var bottom = statusStripHeight;

        lockLayer.Margin = new Thickness(0, trainingHeight + salesOnlyHeight, 0, bottom);
    }

    /// <summary>
    /// Keeps the current window size inside the usable room of its screen, after
    /// fitting the minimum to it.
    /// </summary>
    private void FitToScreen()
    {
        if (UsableRoom() is not { } room)
        {
            return;
        }

        // The minimum is fitted first so that it cannot hold the size above the room.
        FitMinimumToScreen();
        var chrome = WindowChrome();
        Width = Math.Min(Width, Math.Max(0, room.Width - chrome.Width));
        Height = Math.Min(Height, Math.Max(0, room.Height - chrome.Height));
    }

    /// <summary>
    /// While the window is maximized, caps its height so the frame stays above the
    /// lower boundary of its own screen's work area, and lifts the cap once the frame
    /// is clear of that boundary again. Outside maximization any cap is released.
    /// </summary>
    private void KeepWithinWorkArea()
    {
        // Outside maximization any cap is released, and it is only written when one is set.
        if (WindowState != WindowState.Maximized)
        {
            if (!double.IsPositiveInfinity(MaxHeight))
            {
                MaxHeight = double.PositiveInfinity;
            }
            return;
        }

        var screen = Screens.ScreenFromWindow(this);
        // A zero scaling would break the division below, and a zero height means there is no
        // layout yet to measure.
        if (screen is null || screen.Scaling <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        // Capping applies only when the frame spans the work area's width. For example, a width of
        // 1280 at scaling 1.5 is 1920 device pixels, which passes for a work area 1920 wide.
        if (!HasReachedWorkAreaWidth(
            FrameSize?.Width ?? Bounds.Width,
            RenderScaling,
            screen.WorkingArea.Width))
        {
            return;
        }
        // PointToScreen gives device pixels, so the overflow is divided by the screen's scaling to
        // get window units. For example, a frame bottom at 1100, a work-area bottom at 1040 and
        // scaling 1.5 give an overflow of 40.
        var frameBottom = this.PointToScreen(new Point(0, Bounds.Height)).Y;
        var overflow = (frameBottom - screen.WorkingArea.Bottom) / screen.Scaling;
        // The two-unit dead band on each side keeps small rounding from setting and lifting the
        // cap on alternate ticks.
        if (overflow > 2)
        {
            // The cap never drops below MinHeight, even if the frame still overflows.
            MaxHeight = Math.Max(MinHeight, Bounds.Height - overflow);
        }
        else if (!double.IsPositiveInfinity(MaxHeight) && overflow < -2 && Bounds.Height >= MaxHeight - 0.5)
        {
            // "Lifting the limit" must compare against the old limit — that is
            // what makes this a cap that only releases rather than one that
            // tracks the current height on every tick.
            MaxHeight = double.PositiveInfinity;
        }
    }

    /// <summary>
    /// Whether the frame, in device pixels, spans the work area's width within a
    /// two-pixel tolerance.
    /// </summary>
    public static bool HasReachedWorkAreaWidth(double frameWidth, double scaling, int workAreaWidth) =>
        frameWidth * scaling >= workAreaWidth - 2;

    /// <summary>
    /// The thickness the window manager wraps around the client area: the frame size
    /// less the client size, never negative.
    /// </summary>
    private Size WindowChrome()
    {
        // Before the window is shown or laid out there is no frame to measure, and the chrome is a
        // zero size.
        if (FrameSize is not { } frame || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return default;
        }

        return new Size(
            Math.Max(0, frame.Width - ClientSize.Width),
            Math.Max(0, frame.Height - ClientSize.Height));
    }

    private Size? UsableRoom()
    {
        // A window that is not yet placed on a screen is measured against the primary screen.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen?.WorkingArea is not { Width: > 0, Height: > 0 } area)
        {
            return null;
        }

        // For example, a 1920×1040 work area at scaling 1.25 gives 1536×832 units of room.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1;
        return new Size(area.Width / scale, area.Height / scale);
    }

    /// <summary>
    /// Toggles the navigation rail between collapsed and expanded.
    /// </summary>
    private void OnToggleNavigation(object? sender, RoutedEventArgs e)
    {
        (DataContext as ShellViewModel)?.ToggleNavigation();
    }


    /// <summary>
    /// Runs the pressed status element's command. The shell does not subscribe to each
    /// element's model; the element's own command is the whole behaviour.
    /// </summary>
    private void OnStatusElementActivate(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: StatusElementViewModel element })
        {
            element.Activate();
        }
    }

    /// <summary>
    /// Activates the pressed status chip.
    /// </summary>
    private void OnChipActivate(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: StatusChipViewModel chip })
        {
            // The activation is started and not awaited, and no cancellation token is passed.
            _ = chip.ActivateAsync(default);
        }
    }

    /// <summary>The session menu's lock item.</summary>
    private void OnLock(object? sender, RoutedEventArgs e) => (DataContext as ShellViewModel)?.RequestLock();

    /// <summary>The session menu's sign-out item.</summary>
    private void OnSignOut(object? sender, RoutedEventArgs e) => (DataContext as ShellViewModel)?.RequestSignOut();

    private void OnShutDown(object? sender, RoutedEventArgs e) => (DataContext as ShellViewModel)?.RequestShutDown();

    /// <summary>
    /// Activates the licence-condition chip.
    /// </summary>
    private void OnLicenceConditionActivate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ShellViewModel shell)
        {
            shell.ActivateLicenceCondition();
        }
    }

    /// <summary>
    /// Places the screen a page composed in the shell's content region. The shell stays
    /// ignorant of what it is hosting: no page classes, no areas, save the leave question
    /// every settings page shares.
    /// </summary>
    public void ShowScreen(Control screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var target = this.FindControl<PageHost>(ContentRegionName)
            ?? throw new InvalidOperationException(
                $"The shell has no {nameof(PageHost)} named '{ContentRegionName}', so there is nowhere to host a business screen. Check that ShellWindow.axaml still declares it: without it the application starts, shows chrome, and every screen it composes goes nowhere.");
        // The chrome follows the screen before it shows.
        (DataContext as ShellViewModel)?.SetChromeless(FullWindowStep.GetIsFullWindow(screen));
        // The screen itself is checked before its data context.
        FollowMenuHiding(screen as IHidesMenus ?? screen.DataContext as IHidesMenus);
        SettingsLeaveSurface.DataContext = screen.DataContext as TalroVia.Presentation.Setup.SettingsPageViewModel;
        target.Show(screen);
        // The screen is refreshed after it is placed in the host.
        RefreshScreenFor(screen);
    }

    /// <summary>
    /// Follows whether the shown page hides the menus, whether the screen itself or its
    /// data context reports it.
    /// </summary>
    private void FollowMenuHiding(IHidesMenus? page)
    {
        // The previous page is unsubscribed so that its changes no longer reach the shell.
        if (followedPage is not null)
        {
            followedPage.HidesMenusChanged -= OnFollowedPageHidesMenusChanged;
        }

        followedPage = page;
        if (page is not null)
        {
            page.HidesMenusChanged += OnFollowedPageHidesMenusChanged;
        }

        (DataContext as ShellViewModel)?.SetHidesMenus(page?.HidesMenus ?? false);
    }

    /// <summary>
    /// This reads the followed page rather than the sender, so only the page now shown decides.
    /// </summary>
    private void OnFollowedPageHidesMenusChanged(object? sender, EventArgs e)
    {
        (DataContext as ShellViewModel)?.SetHidesMenus(followedPage?.HidesMenus ?? false);
    }
}
