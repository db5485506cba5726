using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using TalroVia.Presentation.Theme;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Features.SalespersonCommission;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation;

public sealed partial class App : Avalonia.Application
{
    /// <summary>
    /// Where tokens.xaml is normally found, and where an experiment can point instead.
    /// </summary>
    public static string ThemeFile { get; set; } = UiTheme.DefaultPath;

    /// <summary>
    /// One animation's worth of cover. Not because that is how long anything genuinely takes, but
    /// because it is how long it takes that nothing disappeared abruptly.
    /// </summary>
    private static readonly System.TimeSpan SplashAnimationLength = System.TimeSpan.FromMilliseconds(1460);
    public static System.TimeSpan SplashMinimumDisplay { get; set; } = SplashAnimationLength;
    private static SplashWindow? showing;

    private static readonly Uri StaffPayParts = new Uri("avares://TalroVia.Presentation/Features/StaffPay/StaffPayParts.axaml");
    private static readonly Uri AttendanceParts = new Uri("avares://TalroVia.Presentation/Features/StaffPay/AttendanceParts.axaml");

    /// Late-bound factories supplied by the composition root before start.
    public static Func<ShellViewModel>? ComposeShell { get; set; }
    public static Func<LaunchNoticeViewModel>? ComposeNotice { get; set; }
    public static Func<NewerDataRefusalViewModel>? ComposeNewerDataRefusal { get; set; }

    /// Asked for when neither the shell nor a refusal is available.
    public static Func<FactoryResetIncompleteViewModel>? ComposeFactoryResetIncomplete { get; set; }

    /// Given the shell's ShowScreen; a non-null result is shown in the shell at startup.
    public static Func<Action<Control>, Control>? ComposeStartupScreen { get; set; }

    /// When set, the splash is shown until this completes.
    public static Func<Task>? RunLaunchAsync { get; set; }

    /// The exception caught while completing launch.
    public static System.Exception? Fault { get; private set; }
    public static bool RestartRequested { get; private set; }
    public static bool UpdateRequested { get; private set; }
    public static Func<bool>? UpdateHandOver { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        PopupScrollGuard.Install();
        ComboBoxSearch.Install();
        AddStaffPayStyles();
        AddReturnDeviceTemplates();
        AddSalespersonCommissionTemplates();
    }

    /// The two implicit templates for the commission page and the salesperson chooser.
    /// FuncDataTemplate rather than <DataTemplate>, with no x:DataType, because the two are different classes.
    private void AddSalespersonCommissionTemplates()
    {
        // Matched with "is", so subclasses of the view-model also get this view. With recycling
        // off, every match builds a new view.
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is CommissionPageViewModel,
            static (data, _) => new CommissionPageView { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is SalespersonChooserModel,
            static (data, _) => new SalespersonPickerView { DataContext = data },
            supportsRecycling: false));
    }

    /// The device-related implicit templates, by hand rather than by resource key, each matched
    /// by its view-model type. supportsRecycling is off for all of them.
    private void AddReturnDeviceTemplates()
    {
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is ReturnDeviceStepViewModel,
            static (data, _) => new ReturnDeviceStepView { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is ReturnDeviceDestinationsViewModel,
            static (data, _) => new ReturnDeviceDestinationsView { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is DeviceConflictViewModel,
            static (data, _) => new DeviceConflictPanel { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is CartLineDeviceViewModel,
            static (data, _) => new CartLineDeviceView { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is DeviceCapturePanelViewModel,
            static (data, _) => new DeviceCapturePanel { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is TradeInScanViewModel,
            static (data, _) => new TradeInScanView { DataContext = data },
            supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is TradeInModalViewModel,
            static (data, _) => new TradeInModalView { DataContext = data },
            supportsRecycling: false));
    }

    /// The staff-pay and attendance stylesheets, added as StyleIncludes, and the implicit
    /// template for the salaries and wages page.
    private void AddStaffPayStyles()
    {
        // The same URI serves as both the base URI and the Source, so relative references inside
        // the stylesheet resolve against its own location.
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(StaffPayParts) { Source = StaffPayParts });
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(AttendanceParts) { Source = AttendanceParts });

        // The view is discovered by the same mechanism as every other page: a DataTemplate
        // implicitly matched against its view-model type. No ContentControl names the type,
        // so this is the entire connection.
        DataTemplates.Add(new FuncDataTemplate<object>(
            static data => data is SalariesAndWagesViewModel,
            static (data, _) => new SalariesAndWagesView { DataContext = data },
            supportsRecycling: false));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Applied before any window is created, so the first window already renders in the chosen
        // variant.
        ApplyContrastPreference();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (RunLaunchAsync is not null)
                ShowSplashUntilLaunchCompletes(desktop);
            else
                OpenMainWindow(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// Startup's shape: a surface of its own while <see cref="RunLaunchAsync"/> works, and only the POS
    /// once launch has completed.
    private static void ShowSplashUntilLaunchCompletes(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Held open explicitly while the splash is the only window; CompleteLaunchAsync
        // restores the shutdown mode once the main window is shown.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var splash = new SplashWindow();
        // Assigned before Show, so progress reported while the splash opens still reaches it.
        showing = splash;
        splash.Show();

        // Not awaited, so framework initialization finishes while launch runs. Every fault is
        // caught inside CompleteLaunchAsync, including one thrown by OpenMainWindow.
        CompleteLaunchAsync(desktop, splash);
    }

    /// <summary>
    /// Runs the launch work, waits out the splash's minimum display when there is a shell to show,
    /// then opens the main window. A fault is kept in <see cref="Fault"/> and ends the application
    /// with exit code 1. The splash is closed in every case.
    /// </summary>
    private static async Task CompleteLaunchAsync(IClassicDesktopStyleApplicationLifetime desktop, Window splash)
    {
        try
        {
            // Started before the launch work, so launch time counts toward the minimum. With the
            // default 1460 ms, a launch taking 1000 ms leaves about 460 ms more splash, and one
            // taking 2000 ms leaves none.
            var minimumDisplay = Task.Delay(SplashMinimumDisplay);
            await RunLaunchAsync!();

            // Waited out only when there is a POS to wait for.
            if (ComposeShell is not null)
                await minimumDisplay;

            // The main window is shown before the finally block closes the splash, so there is
            // always a window open. Any exception from OpenMainWindow, including its refusal to
            // open an empty window, is recorded as the Fault and exits with code 1.
            OpenMainWindow(desktop).Show();

            // From here on, closing the main window ends the application.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        catch (Exception fault)
        {
            Fault = fault;
            desktop.Shutdown(1);
        }
        finally
        {
            // Cleared before closing so a late ReportLaunchProgress finds no splash to write to.
            showing = null;
            // Under OnMainWindowClose, closing the splash here does not end the application,
            // because the splash is not the main window. After a fault, shutdown has already been
            // requested.
            splash.Close();
        }
    }

    /// <summary>
    /// Shows a progress line on the splash, if one is showing. May be called from off the UI thread.
    ///
    /// CheckAccess rather than an unconditional Post, because on the UI thread the line is shown
    /// at once instead of one dispatch later.
    /// </summary>
    public static void ReportLaunchProgress(string line)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            showing?.ShowLine(line);
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(() => showing?.ShowLine(line));
    }

    /// <summary>
    /// The main window: the shell when one is composed, otherwise the newer-data refusal, the
    /// factory-reset-incomplete window or the launch notice. Refuses to open an empty window.
    /// </summary>
    private static Window OpenMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Composed before the shell check, so the notice factory is invoked even when a shell
        // exists. Its result either becomes a dialog over the shell or serves as the last
        // fallback.
        var launchNotice = ComposeNotice?.Invoke();

        if (ComposeShell is { } compose)
        {
            var shell = new ShellWindow(compose());
            desktop.MainWindow = shell;

            // Only a non-null startup screen is shown in the shell.
            var startupScreen = ComposeStartupScreen?.Invoke(shell.ShowScreen);
            if (startupScreen is not null)
                shell.ShowScreen(startupScreen);

            // The launch notice opens as a dialog over the shell once, when the shell first opens.
            if (launchNotice is not null)
            {
                void ShowNotice(object? sender, EventArgs e)
                {
                    // Unsubscribes itself first, so reopening the shell never shows the notice
                    // again.
                    shell.Opened -= ShowNotice;
                    new LaunchNoticeWindow(launchNotice).ShowDialog(shell);
                }
                shell.Opened += ShowNotice;
            }

            return shell;
        }

        // Precedence is shell, then newer-data refusal, then factory-reset-incomplete, then the
        // launch notice. Each later factory is invoked only when every earlier one is unset or
        // returned null.
        if (ComposeNewerDataRefusal?.Invoke() is { } refused)
            return desktop.MainWindow = new NewerDataRefusalWindow(refused);

        if (ComposeFactoryResetIncomplete?.Invoke() is { } retrying)
            return desktop.MainWindow = new FactoryResetIncompleteWindow(retrying);

        // When the splash path is used, this exception lands in CompleteLaunchAsync's catch.
        // Otherwise it propagates out of OnFrameworkInitializationCompleted.
        return desktop.MainWindow = new LaunchNoticeWindow(launchNotice ?? throw new System.InvalidOperationException(
            "Neither App.ComposeShell nor App.ComposeNotice produced a window. TalroVia.Composition " +
            "must supply one before start; failing here rather than opening an empty window, because " +
            "an empty window is a fault nobody can describe."));
    }

    /// <summary>
    /// The host's high-contrast setting takes precedence and updates live when it changes;
    /// otherwise the variant of the theme loaded from <see cref="ThemeFile"/> applies.
    /// </summary>
    private void ApplyContrastPreference()
    {
        var chosen = UiTheme.Load(ThemeFile);
        // Without platform settings the variant is fixed at startup and never follows later
        // contrast changes.
        if (PlatformSettings is not { } settings)
        {
            RequestedThemeVariant = UiTheme.VariantOf(chosen);
            return;
        }
        void Apply(PlatformColorValues values) => RequestedThemeVariant =
            values.ContrastPreference == ColorContrastPreference.High
                ? AppThemeVariants.HighContrast
                : UiTheme.VariantOf(chosen);

        Apply(settings.GetColorValues());
        // The handler is an anonymous lambda, so it stays subscribed for the life of the
        // application.
        settings.ColorValuesChanged += (_, values) => Apply(values);
    }

    /// <summary>
    /// Marks a restart as requested and shuts the desktop application down.
    /// </summary>
    public static void RequestRestart()
    {
        // Set before shutdown so it can be read once the lifetime ends. Without a desktop
        // lifetime, only the flag changes.
        RestartRequested = true;
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown(0);
    }

    /// <summary>
    /// Marks an update as requested and shuts the desktop application down, on the UI thread.
    /// </summary>
    public static void RequestUpdate()
    {
        UpdateRequested = true;
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Shutdown always runs on the UI thread. From another thread it is posted, so it
            // happens after this method returns.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                desktop.Shutdown(0);
            else
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
        }
    }

    /// <summary>
    /// Hands over to the installer through <see cref="UpdateHandOver"/>. Returns its result;
    /// false when no hand-off is wired or it throws.
    /// </summary>
    public static bool HandOverToInstaller()
    {
        // Read once into a local, so the null check and the call see the same delegate even if the
        // property is reassigned meanwhile.
        var handOver = UpdateHandOver;
        if (handOver is null) return false;
        // Every exception except OutOfMemoryException becomes false. OutOfMemoryException
        // propagates to the caller.
        try
        {
            return handOver();
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            return false;
        }
    }
}
