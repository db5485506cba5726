/*
 * Builds the launch options for a test data store in a given folder: the fixed migrations, a guard
 * for this machine, one test clock, no device material, and fixed system actor and branch ids, so
 * every test launch starts from the same settings.
 */
using TalroVia.Core.Identity;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;

namespace TalroVia.Application.Tests.Persistence;

/// <summary>Launch options for a data store in a fresh folder, with the test clock.</summary>
internal static class TestLaunch
{
    internal static LaunchOptions OptionsFor(string folder)
    {
        // One clock instance serves as the wall clock, the monotonic source and both inputs of the
        // id generator, so they all share one session.
        TestClock clock = new();
        // AnchorEffectiveTime is given a callback that does nothing, and the device material
        // callback returns DeviceMaterial.None for any input.
        return new LaunchOptions
        {
            LocationGuard = DataLocationGuard.ForThisMachine(),
            ConfiguredDataFolder = folder,
            Migrations = P0Migrations.All(),
            Clock = clock,
            Monotonic = clock,
            Ids = new Uuid7Generator(clock, clock),
            AnchorEffectiveTime = _ => { },
            PlausibilityFloor = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero),
            DeviceMaterial = _ => DeviceMaterial.None,
            AppVersion = "1.0.0",
            SystemActorUid = Guid.Parse("00000000-0000-7000-8000-000000000001"),
            SystemBranchUid = Guid.Parse("00000000-0000-7000-8000-000000000002"),
        };
    }
}
