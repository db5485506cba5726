/*
 * Connects the shell window to optional session, settings, report, licensing and operational-state
 * services, and builds a status element in code. The long constructor loads the XAML, attaches
 * shell chrome from two views, subscribes to operational-state events, and registers feature
 * checkers and gated sections when licensing is present. Connection, panel, shortcut and clock
 * refreshes wait for the Opened event. Screen-lock guard changes are moved onto the UI thread
 * before the obscured state is reapplied. Closing disposes the palette motion, sets cloud auto
 * sync back on the App and stops the nav clock.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using TalroVia.Application.Licensing;
using TalroVia.Domain.Licensing;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation;

public sealed partial class ShellWindow : Window
{
    private readonly ISessionService? session;
    private readonly ISettingsFacadeService? settings;
    private readonly IReportFacadeService? reports;
    private readonly ILicenseService? license;
    private readonly IOperationalStateService? operationalState;
    /// <summary>
    /// The only dependency that is not nullable; the Closed handler disposes it.
    /// </summary>
    private readonly IRetailPaletteMotion palette;
    private bool lastCommandBarBusy;

    /// <summary>
    /// Every argument is optional, so the window can be created with no arguments; it passes a new
    /// ShellPaletteMotion to the full constructor.
    /// </summary>
    public ShellWindow(
        ISessionService? session = null,
        ISettingsFacadeService? settings = null,
        IReportFacadeService? reports = null,
        ILicenseService? license = null,
        IOperationalStateService? operationalState = null)
        : this(session, settings, reports, license, operationalState, new ShellPaletteMotion())
    {
    }

    public ShellWindow(
        ISessionService? session,
        ISettingsFacadeService? settings,
        IReportFacadeService? reports,
        ILicenseService? license,
        IOperationalStateService? operationalState,
        IRetailPaletteMotion paletteMotion)
    {
        // Must run first, because the named controls used below, such as SalesSection and PosMode,
        // are only set after the XAML loads.
        InitializeComponent();
        this.session = session;
        this.settings = settings;
        this.reports = reports;
        this.license = license;
        this.operationalState = operationalState;
        palette = paletteMotion;
        TalroVia.Presentation.Views.TendersView.AttachShellChrome(this);
        TalroVia.Presentation.Views.SessionEntryView.AttachShellChrome(this);
        if (operationalState is not null)
        {
            operationalState.StateChanged += ShellCommandsView.RefreshCommandBar;
            operationalState.SupervisorGuardChanged += SupervisorGuard_ChangedAsync;
            // Removes the same two handlers that were just added, so the service stops calling
            // into this window once it has closed.
            Closed += (_, _) =>
            {
                operationalState.StateChanged -= ShellCommandsView.RefreshCommandBar;
                operationalState.SupervisorGuardChanged -= SupervisorGuard_ChangedAsync;
            };
            // Reacts to two properties: visibility changes refresh the command bar, and IsVisible
            // changes also update the shortcut gate.
            PropertyChanged += (_, e) =>
            {
                if (e.Property == VisibilityProperty)
                {
                    ShellCommandsView.RefreshCommandBar(operationalState, EventArgs.Empty);
                }

                if (e.Property == IsVisibleProperty)
                {
                    if (!IsVisible)
                    {
                        // A hidden shell clears any screen-lock guard. The returned task is
                        // discarded, so the handler does not wait for it to finish.
                        _ = operationalState.ClearSupervisorGuardAsync(SupervisorGuardKind.ScreenLock);
                    }

                    UpdateShortcutGate();
                }
            };
        }

        if (license is not null)
        {
            // A plan change re-runs UpdatePanel, so the panel follows the current licence plan.
            TalroVia.Presentation.Views.PlanView.PlanChanged += (_, _) => UpdatePanel();
            // All ten features get the same checker, IsShellFeatureUnlocked, which the gate calls
            // to decide access.
            foreach (var feature in new[]
            {
                RetailFeature.CoreSales,
                RetailFeature.CloudSync,
                RetailFeature.CustomerAccounts,
                RetailFeature.Gst,
                RetailFeature.GstReports,
                RetailFeature.Warehouses,
                RetailFeature.Procurement,
                RetailFeature.Returns,
                RetailFeature.MultiStore,
                RetailFeature.Printing,
            })
            {
                ShellFeatureGate.SetChecker(feature, IsShellFeatureUnlocked);
            }
            // Lists the eleven sections that the gate may lock. SetCurrentValue assigns the list
            // without replacing any binding on the property.
            SetCurrentValue(ShellFeatureGate.GatedSectionsProperty, new List<Control>
            {
                SalesSection,
                OperationsSection,
                InventorySection,
                CustomersSection,
                GstSection,
                ReportsSection,
                ProcurementSection,
                CloudSection,
                SyncSection,
                SettingsSection,
                ShortcutsSection,
            });
            // Runs after the checkers and sections are registered, because gating needs both.
            ApplyFeatureGating();
        }

        // With no operational-state service, fixed fallback texts are shown. Otherwise the command
        // bar is refreshed from the service.
        if (operationalState is null)
        {
            UpdateOperationalStateUi();
        }
        else
        {
            ShellCommandsView.RefreshCommandBar(operationalState, EventArgs.Empty);
        }

        // These refreshes wait until the window is open, so they run against a window that is
        // shown.
        Opened += (_, _) =>
        {
            UpdateConnectionState(ConnectionState.IsConnected);
            UpdatePanel();
            UpdateShortcutGate();
            UpdateDayClock();
            ShellCommandsView.StartNavClock();
            ShellCommandsView.RefreshDayEndState();
        };
        Closed += (_, e) =>
        {
            palette.Dispose();
            if (Avalonia.Application.Current is App app)
            {
                app.EnableCloudAutoSync = true;
            }

            ShellCommandsView.StopNavClock();
        };
    }

    /// <summary>
    /// An async void event handler. InvokeAsync moves the work onto the UI thread, and only
    /// ScreenLock changes are acted on.
    /// </summary>
    private async void SupervisorGuard_ChangedAsync(object? sender, SupervisorGuardChangedEventArgs e)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (e.Kind == SupervisorGuardKind.ScreenLock)
            {
                ApplyShellObscured(IsShellObscured(), ActiveSupervisorGuard());
            }
        });
    }

    /// <summary>
    /// A theme change reapplies the connection state and the panel so that they pick up the new
    /// theme.
    /// </summary>
    private void OnUiThemeChanged(object? sender, EventArgs e)
    {
        UpdateConnectionState(ConnectionState.IsConnected);
        UpdatePanel();
    }

    /// <summary>
    /// Used only when there is no operational-state service. It resets the sync cue to an invisible
    /// marker of the standard width and shows the upload glyph.
    /// </summary>
    private void UpdateOperationalStateUi()
    {
        PosMode.Text = "rt-short";
        // Each named cue is checked for null before it is changed.
        if (CommandSyncCue is not null)
        {
            CommandSyncCue.Classes.Clear();
            CommandSyncCue.Opacity = 0;
            CommandSyncCue.Width = OperationalMotionTokens.SyncMarkerWidth;
        }
        if (CommandSyncMark is not null)
        {
            CommandSyncMark.Symbol = FluentIcons.Common.Symbol.ArrowUpload;
        }
        if (CommandSyncText is not null)
        {
            CommandSyncText.Text = "sync-synced";
        }
        UpdateShortcutGate();
        UpdateDayClock();
    }

    private void UpdateDayClock()
    {
        // The flow is always built from a new Open state, not from the service's current state.
        var clock = ShellNavigation.DayFlowForState(new OperationalState(OperationalMode.Open)).ClockText();
        if (NavClock is not null)
        {
            NavClock.Text = clock;
        }
    }

    /// <summary>
    /// Returns local time rather than UTC.
    /// </summary>
    private DateTime DayClockNow()
    {
        return DateTime.Now;
    }

    /// <summary>
    /// Builds the status element in code. Its bindings resolve against the DataContext's IsVisible,
    /// State, AccessibleName, Glyph, Reading, Detail and HasDetail.
    /// </summary>
    private Control BuildStatusElement()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Bind(IsVisibleProperty, new Binding("IsVisible"));

        var pipe = new Border { Margin = new Thickness(12, 0, 12, 0) };
        pipe.Classes.Add("pipe");
        panel.Children.Add(pipe);

        var button = new Button();
        panel.Children.Add(button);
        button.Classes.Add("status");
        // Each of the four converters maps State to one class. The ok, warn, fail and dim styles
        // depend on which class is set.
        button.BindClass("ok", new Binding("State") { Converter = StatusStateConverters.IsOk }, null!);
        button.BindClass("warn", new Binding("State") { Converter = StatusStateConverters.IsDegraded }, null!);
        button.BindClass("fail", new Binding("State") { Converter = StatusStateConverters.IsFailed }, null!);
        button.BindClass("dim", new Binding("State") { Converter = StatusStateConverters.IsUnknown }, null!);
        button.MinHeight = 0;
        button.Height = 28;
        // The alpha byte is zero, so the button background is fully transparent.
        button.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        button.BorderThickness = new Thickness(0);
        // The handler is registered for both Direct and Bubble routing, so it also receives clicks
        // that bubble up from the content.
        button.AddHandler(Button.ClickEvent, OnStatusElementActivate, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        button.Content = content;

        var glyph = new SymbolIcon();
        content.Children.Add(glyph);
        glyph.Classes.Add("status-glyph");
        glyph.Bind(SymbolIcon.SymbolProperty, new Binding("Glyph"));

        var reading = new TextBlock();
        content.Children.Add(reading);
        reading.Bind(TextBlock.TextProperty, new Binding("Reading"));
        reading.Classes.Add("status-reading");
        reading.BindClass("quiet", new Binding("State") { Converter = StatusStateConverters.IsUnknown }, null!);

        var detail = new TextBlock();
        content.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(IsVisibleProperty, new Binding("HasDetail"));
        // Resource observables follow changes to these resources, such as a theme switch, instead
        // of reading them once.
        detail.Bind(TextBlock.FontSizeProperty, detail.GetResourceObservable("BrarivanFontMicro"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("BrarivanText3Brush"));
        detail.VerticalAlignment = VerticalAlignment.Center;

        return panel;
    }
}
