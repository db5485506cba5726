using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Tests;

/// <summary>The program's launch path on a fresh folder: launch, bind the host, prepare it, compose its screens.</summary>
public sealed class StartTests
{
    internal static async Task<(string Folder, LaunchResult Launch, ApplicationHost Host)> LaunchAsync()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-start-" + Guid.NewGuid().ToString("N"));
        SystemMonotonicTime monotonic = new();
        SystemClock clock = new(monotonic, SystemIdentity.PlausibilityFloor);
        Uuid7Generator ids = new(clock, new SystemRandom());
        BackgroundScheduler scheduler = new(monotonic);
        LaunchResult launch = await new LaunchSequence(new LaunchOptions
        {
            LocationGuard = DataLocationGuard.ForThisMachine(),
            ConfiguredDataFolder = folder,
            Migrations = P0Migrations.All(),
            Clock = clock,
            Monotonic = monotonic,
            Ids = ids,
            AnchorEffectiveTime = clock.Anchor,
            PlausibilityFloor = SystemIdentity.PlausibilityFloor,
            DeviceMaterial = _ => DeviceMaterial.None,
            AppVersion = SystemIdentity.AppVersion,
            SystemActorUid = SystemIdentity.SystemActorUid,
            SystemBranchUid = SystemIdentity.UnconfiguredBranchUid,
        }).RunAsync();
        Assert.True(launch.Started);
        return (folder, launch, ApplicationHost.Bind(clock, monotonic, ids, scheduler, launch, new LaunchAlertSink(), log: NullLog.Instance));
    }

    [AvaloniaFact]
    public async Task A_fresh_folder_launches_and_the_host_composes_the_first_run_screen_and_the_shell()
    {
        var (folder, launch, bound) = await LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            HostSeedResult seeded = host.Prepare();
            Assert.NotEmpty(seeded.PaymentMethods);

            Control first = host.ComposeStartupScreen(_ => { });
            Window window = new() { Content = first };
            window.Show();
            window.UpdateLayout();
            Assert.True(first.IsVisible);

            ShellViewModel shell = host.ComposeShell();
            Assert.Same(shell, host.ComposeShell());
            Assert.False(shell.CanNavigateTo(NavigationDestination.Sales));
            window.Close();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
