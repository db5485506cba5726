/*
 * Headless Avalonia tests of the first run, sign-in and the shell's early screens, each against a
 * fresh folder from StartTests.LaunchAsync. Each test prepares the ApplicationHost before
 * composing any screen or using its services. It then drives either view models directly or real
 * key presses on a shown window, and waits on the visual tree. Every test releases the launch
 * handle and deletes the folder in its finally block, so cleanup runs even when an assertion
 * fails.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Threading;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Localisation;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Tests;

/// <summary>The first run's finishing step on a fresh folder: the seeder the host composes, then the administrator signs in.</summary>
public sealed class FirstRunTests
{
    [AvaloniaFact]
    public async Task The_first_run_seeds_a_fresh_folder_and_its_administrator_signs_in()
    {
        // LaunchAsync yields the folder, a launch handle and the host; only the host is scoped by
        // using, while the other two are cleaned up in finally.
        var (folder, launch, bound) = await StartTests.LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            host.Prepare();
            CountryPreset country = CountryPresets.Shipped.Listed[0];
            // Checking this verdict before seeding makes a rejected password or PIN fail here
            // rather than inside the seeder.
            PreparedCredentialOutcome prepared = host.UserAdministration.PrepareFirstAdministratorCredentials("correct-horse-9", "2468");
            Assert.Equal(UserAdministrationVerdict.Accepted, prepared.Verdict);

            // The seed carries the prepared credentials, so the password and PIN checked below are
            // the ones accepted above.
            FirstRunSeedOutcome seeded = await host.FirstRunSeeder.SeedAsync(new FirstRunSeed(
                new AccessBusinessProfile("Corner Shop", "Amna Khan", "Lahore", "12 Mall Road", "+923001234567", null),
                country, country.PrimaryTimeZone, AccessBusinessType.GroceryGeneral,
                new FirstRunAdministrator("owner", "Amna Khan", prepared.Credentials)), () => true);
            // The message joins Verdict, StoppedAt and Detail so a failed seed reports which step
            // it stopped at.
            Assert.True(seeded.Seeded, seeded.Verdict + " at " + seeded.StoppedAt + " (" + seeded.Detail + ")");
            Assert.Equal("Corner Shop", host.BusinessProfiles.Read()?.TradingName);

            // A wrong password must be refused first, so the later success shows the check tells
            // passwords apart.
            Assert.Equal(AuthenticationVerdict.InvalidCredentials,
                (await host.Authentication.AuthenticateWithPasswordAsync("owner", "wrong-horse-1".AsMemory())).Verdict);
            Assert.Equal(AuthenticationVerdict.Authenticated,
                (await host.Authentication.AuthenticateWithPasswordAsync("owner", "correct-horse-9".AsMemory())).Verdict);
            // PIN switching works with the PIN prepared above, after the password sign-in.
            Assert.Equal(AuthenticationVerdict.Authenticated, (await host.Authentication.SwitchUserWithPinAsync("2468".AsMemory())).Verdict);

            // The first keys typed on the sign-in screen land in the chosen account's box.
            Window window = new() { Content = host.ComposeSignInScreen(_ => { }) };
            window.Show();
            // Running queued UI jobs lets the shown window lay out and take focus before keys are
            // typed.
            Dispatcher.UIThread.RunJobs();
            window.KeyTextInput("2468");
            var signIn = Assert.IsType<SignInViewModel>(((Control)window.Content!).DataContext);
            // The screen may open in either PIN or password mode; the typed text must land in
            // whichever box that mode uses.
            Assert.Equal("2468", signIn.IsPinMode ? signIn.Pin : signIn.Password);
            window.Close();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task Escape_on_the_browser_wait_cancels_it_as_its_Cancel_button_does()
    {
        // The variable is set before launch and cleared in finally, so later tests do not see it.
        Environment.SetEnvironmentVariable("CLIENT_SECRET", "standin");
        var (folder, launch, bound) = await StartTests.LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            host.Prepare();
            Window window = new() { Content = host.ComposeStartupScreen(_ => { }) };
            window.Show();
            await StartTests.Until(() => window.GetVisualDescendants().OfType<SignInWithGoogleView>().Any());
            ((SignInWithGoogleViewModel)window.GetVisualDescendants().OfType<SignInWithGoogleView>().Single().DataContext!).SignIn();
            await StartTests.Until(() => window.GetVisualDescendants().OfType<ContinueInBrowserView>().Any());
            // Escape on the browser wait must lead back to the Google sign-in view, which the next
            // line waits for.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await StartTests.Until(() => window.GetVisualDescendants().OfType<SignInWithGoogleView>().Any());
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CLIENT_SECRET", null);
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Signed out, the rail's foot leaves the sign-in form on screen, as the menu's Profile and Help do.</summary>
    [AvaloniaFact]
    public async Task Signed_out_the_rails_foot_leaves_the_sign_in_form_on_screen()
    {
        // Here the host is not under using; it is disposed explicitly after the window closes.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            ShellWindow window = new(shell);
            // Both screens report to window.ShowScreen, so sign-out can put the sign-in form back
            // in the shell's content region.
            host.ComposeStartupScreen(window.ShowScreen);
            Control start = host.ComposeSignInScreen(window.ShowScreen);
            window.ShowScreen(start);
            window.Show();
            var signIn = Assert.IsType<SignInViewModel>(start.DataContext);
            signIn.Pin = "2468";
            // A PIN sign-in must give the shell its session actions before sign-out can be
            // requested.
            Assert.Equal(AuthenticationVerdict.Authenticated, await signIn.SignInWithPinAsync());
            Assert.True(shell.HasSessionActions);
            shell.RequestSignOut();
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            await StartTests.Until(() => region.Current?.DataContext is SignInViewModel);
            // Selecting every foot item in turn must leave the sign-in form in place while signed
            // out.
            foreach (NavigationItemViewModel item in shell.Foot)
                shell.Selected = item;
            // Queued jobs run here so any navigation the selections triggered happens before the
            // check.
            Dispatcher.UIThread.RunJobs();
            Assert.IsType<SignInViewModel>(region.Current!.DataContext);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A new product's unit words follow the unit chosen on General, not the one the form opened on.</summary>
    [AvaloniaFact]
    public async Task A_new_products_unit_words_follow_the_unit_chosen()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            // The renderer is set before Prepare.
            host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
            host.Prepare();
            StartTests.SignInOwner(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.ProductsProducts));
            // The products page is the last control the shell reported showing.
            var model = Assert.IsType<ProductsPageViewModel>(shown.Last().DataContext);
            await StartTests.Until(() => model.IsLoaded);
            ProductsViewModel page = model.Page;
            page.BeginCreate();
            // The unit is set to piece before subscribing, so only notifications from the switch
            // to kilogram are recorded.
            page.UnitCode = "piece";
            List<string?> raised = [];
            page.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            page.UnitCode = "kilogram";
            Assert.Contains(nameof(ProductsViewModel.PricingCostLabel), raised);
            // After the switch, the packs text must no longer mention the unit the form opened on.
            Assert.DoesNotContain("piece", page.PacksStartText, StringComparison.Ordinal);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Enter on a step of "Your shop is ready" opens it, as a click does.</summary>
    [AvaloniaFact]
    public async Task Enter_on_a_ready_page_step_opens_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // The first run stopped on its Ready page, as it is stored after each step.
            host.AccessSetupStore.Save(new AccessSetupState
            {
                Page = AccessPage.Ready, Route = IdentifyRoute.NewBusiness, GoogleEmail = "amna@example.com", GoogleSubject = "amna",
                Ticket = new OnboardingTicket("ticket", DateTimeOffset.UtcNow.AddHours(1)),
            }, DateTimeOffset.UtcNow);
            // Every control the startup screen hands on is collected here; a non-empty list shows
            // a step was opened.
            List<Control> shown = [];
            Window window = new() { Content = host.ComposeStartupScreen(shown.Add) };
            window.Show();
            await StartTests.Until(() => window.GetVisualDescendants().OfType<TalroVia.Presentation.Access.Finishing.ReadyPageView>().Any());
            ListBox steps = window.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "Steps");
            // Focus starts on the first step; Down moves to the second, and Enter must open it as
            // a click would.
            steps.ContainerFromIndex(0)!.Focus();
            window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // Opening a step passes a control to shown.Add, which ends the wait.
            await StartTests.Until(() => shown.Count > 0);
            window.Close();
            host.Dispose();
        }
        finally
        {
            // As in each test, the launch handle is released before the folder is deleted.
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
