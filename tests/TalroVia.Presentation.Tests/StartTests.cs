/*
 * Headless Avalonia tests that start the program on a throwaway temp data folder, bind an
 * ApplicationHost to the launch result, and check what the host composes. LaunchAsync builds the
 * clock, id generator and scheduler from one monotonic time source, runs LaunchSequence and binds
 * the host. Tests then call Prepare before they compose screens or seed data. SignInOwner,
 * SeedShopAsync, OpenShell and Until are internal static, so other test classes in the assembly
 * can call them. Each test disposes the launch and deletes the folder in finally, whether or not
 * its assertions pass.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Security;
using TalroVia.Core.Localisation;
using TalroVia.Composition;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Tests;

/// <summary>The program's launch path on a fresh folder: launch, bind the host, prepare it, compose its screens.</summary>
public sealed class StartTests
{
    /// <summary>Adds an administrator "owner" to a shop that has none and signs them in.</summary>
    internal static Guid SignInOwner(ApplicationHost host)
    {
        // The out value name is only used once the verdict is Valid, so a rejected name fails here
        // and not later at Users.Add.
        Assert.Equal(UsernameVerdict.Valid, Username.TryCreate("owner", out Username name));
        Guid owner = Guid.NewGuid();
        // The user joins the host's own branch as an active administrator.
        host.Users.Add(new User { Uid = owner, Username = name, BranchUid = host.BranchUid, IsAdministrator = true, Status = UserStatus.Active, DisplayName = "Owner" });
        host.UserRoles.Assign(owner, ShippedRoles.AdministratorUid);
        // Signs in by uid alone, with no password check, unlike SeedShopAsync, which
        // authenticates.
        host.Permissions.SignIn(owner);
        return owner;
    }

    /// <summary>Runs the UI jobs until <paramref name="done"/> holds, for up to five seconds; fails otherwise, saying <paramref name="why"/>.</summary>
    internal static async Task Until(Func<bool> done, Func<string>? why = null)
    {
        // The condition is checked before each wait, so one that is already true costs no delay.
        // Otherwise it polls up to 400 times at 50 ms, which is 20 seconds of delay in all.
        for (int wait = 0; wait < 400 && !done(); wait++)
        {
            await Task.Delay(50);
            // Drains queued dispatcher work on the headless UI thread, so posted updates land
            // before the next check.
            Dispatcher.UIThread.RunJobs();
        }

        // why?.Invoke() is evaluated as an argument even when done() passes, so it must not throw.
        Assert.True(done(), why?.Invoke());
    }

    /// <summary>The shell as the host composes it for the signed-in user, in a shown window; pages land in Shown.</summary>
    internal static (List<Control> Shown, ShellViewModel Shell, Window Window) OpenShell(ApplicationHost host)
    {
        List<Control> shown = [];
        // Each page the startup screen produces is appended to shown through the Add callback.
        host.ComposeStartupScreen(shown.Add);
        ShellViewModel shell = host.ComposeShell();
        // Reads the currently signed-in user's permissions, so sign in before calling this.
        shell.ApplyPermissions(host.Permissions);
        Window window = new() { Width = 1400, Height = 900 };
        window.Show();
        return (shown, shell, window);
    }

    /// <summary>Seeds the shop the first run sets up (Corner Shop, a grocery) and signs its administrator in.</summary>
    internal static async Task SeedShopAsync(ApplicationHost host)
    {
        // Uses the first shipped country preset and, below, its primary time zone.
        CountryPreset country = CountryPresets.Shipped.Listed[0];
        // Prepares the password and PIN up front, because the seed takes the prepared credentials
        // rather than raw text.
        PreparedCredentialOutcome prepared = host.UserAdministration.PrepareFirstAdministratorCredentials("correct-horse-9", "2468");
        FirstRunSeedOutcome seeded = await host.FirstRunSeeder.SeedAsync(new FirstRunSeed(
            new AccessBusinessProfile("Corner Shop", "Amna Khan", "Lahore", "12 Mall Road", "+923001234567", null),
            country, country.PrimaryTimeZone, AccessBusinessType.GroceryGeneral,
            new FirstRunAdministrator("owner", "Amna Khan", prepared.Credentials)), () => true);
        // On failure, the message reads as the verdict followed by its detail in brackets.
        Assert.True(seeded.Seeded, seeded.Verdict + " (" + seeded.Detail + ")");
        // Authenticates with the same username and password that were seeded.
        AuthenticationOutcome signedIn = await host.Authentication.AuthenticateWithPasswordAsync("owner", "correct-horse-9".AsMemory());
        Assert.Equal(AuthenticationVerdict.Authenticated, signedIn.Verdict);
        host.Permissions.SignIn(signedIn.UserUid!.Value);
    }

    /// <summary>
    /// folder defaults to a new unique temp path, time lets a test supply its own monotonic source,
    /// and keepWriter is handed the launch's writer.
    /// </summary>
    internal static async Task<(string Folder, LaunchResult Launch, ApplicationHost Host)> LaunchAsync(string? folder = null,
        TalroVia.Core.Capabilities.IMonotonicTime? time = null,
        Action<DatastoreWriter>? keepWriter = null)
    {
        // The "N" format gives 32 hex digits without hyphens, so the folder name holds only
        // letters, digits and hyphens.
        folder ??= Path.Combine(Path.GetTempPath(), "talrovia-start-" + Guid.NewGuid().ToString("N"));
        // This one source is shared by the clock, the scheduler and the launch options.
        TalroVia.Core.Capabilities.IMonotonicTime monotonic = time ?? new SystemMonotonicTime();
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
        // Runs only after Started passed, and only then is Writer dereferenced.
        keepWriter?.Invoke(launch.Writer!);
        return (folder, launch, ApplicationHost.Bind(clock, monotonic, ids, scheduler, launch, new LaunchAlertSink(), log: NullLog.Instance));
    }

    [AvaloniaFact]
    public async Task A_fresh_folder_launches_and_the_host_composes_the_first_run_screen_and_the_shell()
    {
        var (folder, launch, bound) = await LaunchAsync();
        try
        {
            Assert.True(launch.ClockAtStart!.Value.Clock.IsPlausible);
            using ApplicationHost host = bound;
            // Prepare seeds the host and reports what it seeded, here including payment methods.
            HostSeedResult seeded = host.Prepare();
            Assert.NotEmpty(seeded.PaymentMethods);

            Control first = host.ComposeStartupScreen(_ => { });
            Window window = new() { Content = first };
            window.Show();
            // Forces a layout pass so visibility is settled before it is asserted.
            window.UpdateLayout();
            Assert.True(first.IsVisible);

            ShellViewModel shell = host.ComposeShell();
            // A second ComposeShell call returns the same shell instance.
            Assert.Same(shell, host.ComposeShell());
            // No one is signed in, so Sales is not reachable.
            Assert.False(shell.CanNavigateTo(NavigationDestination.Sales));
            window.Close();
        }
        finally
        {
            // The launch is disposed first, and then the folder is removed along with everything
            // in it.
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task A_corrupt_store_keeps_its_red_database_chip_when_the_status_strip_reads_it()
    {
        DatastoreWriter? writer = null;
        // The writer is captured so the test can submit a failing write and read its health.
        var (folder, launch, bound) = await LaunchAsync(keepWriter: kept => writer = kept);
        try
        {
            using ApplicationHost host = bound;
            host.Prepare();
            await SeedShopAsync(host);
            // A write that meets a damaged page, as the engine reports it.
            await Assert.ThrowsAsync<SqliteOperationException>(() => writer!.Submit(
                _ => throw new SqliteOperationException("step", 11, 11, "database disk image is malformed")));

            // Composes the startup screen before the shell, in the same order as OpenShell.
            host.ComposeStartupScreen(_ => { });
            // Single fails unless exactly one chip has the key "database".
            StatusChipViewModel chip = host.ComposeShell().Chips.Single(each => each.Key == "database");
            // If the chip never appears, the failure message reports the writer's current fault.
            await Until(() => chip.IsVisible, () => writer!.Health.Fault.ToString());
            Assert.True(chip.IsProblem);
            Assert.Equal(StoreFault.Corrupt, writer!.Health.Fault);
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
