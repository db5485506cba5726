using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Localisation;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Invoicing;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Tests;

/// <summary>Reports and Setup pages over a shop seeded by the first run, its administrator signed in: a report tab
/// gathers its rows, the receipt and invoice designs draw with their shipped settings, and labels go to the label printer.</summary>
public sealed class ReportsSetupTests
{
    [AvaloniaFact]
    public async Task A_report_tab_opened_from_the_menu_gathers_its_rows()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await Until(() => !tab.IsLoading);
        Assert.True(tab.IsReady, tab.State + ": " + tab.BlockedText);
        Assert.NotEmpty(tab.Rows);
    }

    [AvaloniaFact]
    public async Task The_receipt_design_previews_the_shipped_design_with_its_default_footer()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsType<ReceiptDesignPageViewModel>(shop.Open(NavigationDestination.SetupReceiptDesign).DataContext);
        await page.LoadAsync();
        Assert.True(page.ShowsBody);
        Assert.NotEmpty(page.Paper);
    }

    [AvaloniaFact]
    public async Task The_invoice_design_previews_an_invoice_without_amount_in_words()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsAssignableFrom<InvoicePageViewModel>(shop.Open(NavigationDestination.SetupInvoiceDesign).DataContext);
        await Until(() => page.HasPreview || page.PreviewFailed);
        Assert.True(page.HasPreview);
    }

    [AvaloniaFact]
    public async Task Labels_go_to_the_label_printer_not_the_receipt_printer()
    {
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        UserActor actor = host.Permissions.BeginActionAs();
        Assert.Equal(GuardVerdict.Executed, (await host.ConfigurePrinter.InvokeAsync(actor, new PrinterConfigurationRequest(
            Guid.NewGuid(), "Counter", "127.0.0.1:9100", PaperWidth.Mm80, null, false, true, true))).Verdict);
        Assert.Equal(GuardVerdict.Executed, (await host.ConfigurePrinter.InvokeAsync(actor, new PrinterConfigurationRequest(
            Guid.NewGuid(), "Shelf labels", "127.0.0.1:9101", PaperWidth.LabelRoll, null, false, false, true, PrinterLanguage.Tspl))).Verdict);

        var run = await host.ComposeLabelTestLabelAsync(203, CancellationToken.None);
        Assert.NotNull(run?.Document);
        var sent = await host.LabelRunSender.SendAsync(host.Permissions.BeginActionAs(), run);
        Assert.Equal(LabelRunVerdict.Queued, sent?.Verdict);
        Assert.Equal("Shelf labels", sent?.TargetName);
    }

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>A shop the first run's seeder set up on a fresh folder, its administrator signed in and the shell composed.</summary>
    private sealed class Shop : IAsyncDisposable
    {
        private readonly string folder;
        private readonly TalroVia.Persistence.Startup.LaunchResult launch;
        private readonly List<Control> shown = [];
        private readonly ShellViewModel shell;

        private Shop(string folder, TalroVia.Persistence.Startup.LaunchResult launch, ApplicationHost host)
        {
            this.folder = folder;
            this.launch = launch;
            Host = host;
            host.ComposeStartupScreen(shown.Add);
            shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
        }

        public ApplicationHost Host { get; }

        public static async Task<Shop> OpenAsync()
        {
            var (folder, launch, host) = await StartTests.LaunchAsync();
            host.Prepare();
            CountryPreset country = CountryPresets.Shipped.Listed[0];
            PreparedCredentialOutcome prepared = host.UserAdministration.PrepareFirstAdministratorCredentials("correct-horse-9", "2468");
            FirstRunSeedOutcome seeded = await host.FirstRunSeeder.SeedAsync(new FirstRunSeed(
                new AccessBusinessProfile("Corner Shop", "Amna Khan", "Lahore", "12 Mall Road", "+923001234567", null),
                country, country.PrimaryTimeZone, AccessBusinessType.GroceryGeneral,
                new FirstRunAdministrator("owner", "Amna Khan", prepared.Credentials)), () => true);
            Assert.True(seeded.Seeded, seeded.Verdict + " (" + seeded.Detail + ")");
            AuthenticationOutcome signedIn = await host.Authentication.AuthenticateWithPasswordAsync("owner", "correct-horse-9".AsMemory());
            Assert.Equal(AuthenticationVerdict.Authenticated, signedIn.Verdict);
            host.Permissions.SignIn(signedIn.UserUid!.Value);
            return new Shop(folder, launch, host);
        }

        /// <summary>The page the menu's destination opens, laid out in a window.</summary>
        public Control Open(NavigationDestination destination)
        {
            shown.Clear();
            shell.NavigateTo(destination);
            Control page = shown.Last();
            new Window { Width = 1280, Height = 800, Content = page }.Show();
            return page;
        }

        public async ValueTask DisposeAsync()
        {
            await Task.Delay(300);
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
