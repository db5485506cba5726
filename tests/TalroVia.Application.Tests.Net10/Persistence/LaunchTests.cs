/*
 * Runs the real launch sequence against throwaway temp folders. It checks that a new data folder
 * is created and migrated, that customers and products written through the SQLite stores read
 * back, and that a staged backup is applied on the next launch. Each test makes its own folder and
 * deletes it in finally, and every store is built over the launch result's Writer. Launches over
 * one folder are disposed before the next begins.
 */
using TalroVia.Application.Backup;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;

namespace TalroVia.Application.Tests.Persistence;

public sealed class LaunchTests
{
    /// <summary>
    /// Fixed actor id placed on the backup record and the restore trace.
    /// </summary>
    private static readonly Guid Owner = Guid.Parse("00000000-0000-7000-8000-000000000009");

    /// <summary>
    /// Each call makes a fresh TestClock that feeds both arguments of the id generator and the
    /// store's clock, and reports time as Trusted.
    /// </summary>
    private static SqliteCustomerStore CustomersOf(LaunchResult launch)
    {
        TestClock clock = new();
        return new(launch.Writer!, Currency.Pkr, new Uuid7Generator(clock, clock), clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
    }

    /// <summary>
    /// Minimal customer with one primary phone and credit terms that carry no limit.
    /// </summary>
    private static Customer CustomerNamed(string code, string name) =>
        new(Guid.NewGuid(), code, name, "", [CustomerPhone.Of("0300 1234567", isPrimary: true)], [],
            "", "", "", null, null, "", false, false, new CreditTerms(null, 0, null, false));

    [Fact]
    public async Task A_fresh_data_folder_is_created_and_migrated_and_a_second_launch_opens_it()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-launch-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The first launch sits in its own using block, so its result is disposed before the
            // second launch opens the same folder.
            using (LaunchResult first = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync())
            {
                Assert.True(first.Started, string.Join("; ", first.Verdicts.Select(verdict => verdict.ToString())));
                // A fresh folder applies every migration, and the reopened folder needs none.
                Assert.Equal(P0Migrations.All().Count, first.AppliedMigrations.Count);
                Assert.True(File.Exists(first.Location!.DatastorePath));
            }

            using LaunchResult second = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            Assert.True(second.Started, string.Join("; ", second.Verdicts.Select(verdict => verdict.ToString())));
            Assert.Empty(second.AppliedMigrations);
        }
        finally
        {
            // The using declaration inside try has already disposed the launch by the time this
            // runs.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_customer_saved_in_the_data_store_reads_back()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-store-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            Assert.True(launch.Started);
            TestClock clock = new();
            SqliteCustomerStore customers = new(launch.Writer!, Currency.Pkr, new Uuid7Generator(clock, clock), clock,
                () => TimeConfidence.Trusted, launch.DeviceOrdinal);

            Customer saved = new(Guid.NewGuid(), "C-0001", "Ayesha Khan", "", [CustomerPhone.Of("0300 1234567", isPrimary: true)], [],
                "ayesha@example.com", "", "", null, null, "", false, false, new CreditTerms(Money.FromDecimal(5000m, Currency.Pkr), 30, null, false));
            // Code, name, email, primary phone and credit limit are expected to survive a save and
            // a find.
            customers.Save(saved);

            Customer? read = customers.Find(saved.Uid);
            Assert.NotNull(read);
            Assert.Equal(("C-0001", "Ayesha Khan", "ayesha@example.com"), (read.Code, read.Name, read.Email));
            Assert.Equal("0300 1234567", read.PrimaryPhone?.Typed);
            Assert.Equal(Money.FromDecimal(5000m, Currency.Pkr), read.Credit.Limit);
            Assert.Contains(customers.List("ayesha", false, 10), customer => customer.Uid == saved.Uid);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_backup_restored_at_the_next_launch_brings_back_the_data_store_as_it_was()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-restore-" + Guid.NewGuid().ToString("N"));
        // The backup file is kept in a sibling folder outside the data folder, and finally deletes
        // that folder separately.
        string backup = Path.Combine(folder + "-backups", "shop.sellybak");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        // The archive is stamped with the highest migration version, the schema a fresh launch
        // ends at.
        long schema = P0Migrations.All().Max(migration => migration.Version);
        Customer kept = CustomerNamed("C-0001", "Kept Before Backup");
        Customer later = CustomerNamed("C-0002", "Added After Backup");
        try
        {
            using (LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync())
            {
                SqliteCustomerStore customers = CustomersOf(launch);
                // kept is saved before the archive and later after it, so the restored store
                // should hold the first customer and not the second.
                customers.Save(kept);
                ArchiveOutcome archived = new DatastoreArchiver(launch.Location!.DatastorePath, new TestClock(), schema).Archive(backup);
                Assert.Equal(BackupOutcome.Verified, archived.Outcome);
                customers.Save(later);

                // A BeforeRestore record over the same archive and its control totals travels in
                // the staging trace.
                BackupRecord safety = new(Guid.NewGuid(), 0, 0, BackupTrigger.BeforeRestore, backup, archived.Bytes,
                    BackupOutcome.Verified, "", archived.ControlTotals, schema, Owner);
                // Staging happens while this launch is still open, and the test expects the
                // restore to take effect at the next launch, after this one is disposed.
                RestoreStagingVerdict staged = new StagedRestoreAdapter(launch.Location.Folder, schema, "1.0.0", () => DateTimeOffset.UtcNow)
                    .Stage(backup, new RestoreStagingTrace(Owner, safety));
                Assert.Equal(RestoreStagingVerdict.Staged, staged);
            }

            using LaunchResult restored = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            Assert.True(restored.Started);
            Assert.NotNull(restored.RestoreApplied);
            SqliteCustomerStore after = CustomersOf(restored);
            Assert.NotNull(after.Find(kept.Uid));
            // later was written after the archive, so its absence shows the data came back from
            // the backup.
            Assert.Null(after.Find(later.Uid));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
            Directory.Delete(folder + "-backups", recursive: true);
        }
    }

    [Fact]
    public async Task A_product_saved_in_the_data_store_reads_back_by_uid_and_sku()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-product-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            SqliteProductStore products = new(launch.Writer!, Currency.Pkr, new TestClock(), () => TimeConfidence.Trusted, launch.DeviceOrdinal);
            // Create may return null, hence the '!'; the SKU is then set with 'with'.
            Product saved = Product.Create(Guid.NewGuid(), "Basmati Rice 1kg", Money.FromDecimal(450m, Currency.Pkr), "EA")! with { Sku = "RICE-1KG" };
            products.Add(saved);

            Product? read = products.Find(saved.Uid);
            Assert.NotNull(read);
            Assert.Equal(("Basmati Rice 1kg", Money.FromDecimal(450m, Currency.Pkr)), (read.Name, read.RetailPrice));
            Assert.Equal(saved.Uid, products.FindBySku("RICE-1KG")?.Uid);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
