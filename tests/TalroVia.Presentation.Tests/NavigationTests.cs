/*
 * Drives the composed application end to end on the headless platform. Most tests launch a host in
 * a folder of their own with StartTests.LaunchAsync, call Prepare, seed a shop, compose the shell
 * and a window, then act through view models, key presses and the visual tree, and assert on what
 * the shell, the page or the host's stores then hold. The host is disposed before the finally
 * block, which disposes the launch handle and deletes the folder. Private helpers build the shared
 * setups: signing in at the window, a cashier's till, a sent transfer, a saved product form, shops
 * for no-receipt returns, and the till's no-receipt return flow up to its approval.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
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
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>Signed in as the shop's administrator, every destination the menu offers opens its own page, not the unavailable one.</summary>
public sealed class NavigationTests
{
    [AvaloniaFact]
    public async Task Every_destination_the_menu_offers_an_administrator_opens_its_page()
    {
        // The host is taken into a using declaration, so it is disposed at the end of the try
        // block, before the finally block disposes the launch and deletes the folder.
        var (folder, launch, bound) = await StartTests.LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            // The picture renderer is set before Prepare, so the host has an Avalonia renderer
            // when its pages are composed during the loop.
            host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
            host.Prepare();
            StartTests.SignInOwner(host);

            List<Control> shown = [];
            // Every screen the host composes is added to shown instead of going into a window, so
            // each move can be checked for exactly one composed page.
            host.ComposeStartupScreen(shown.Add);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            // A plain window of till size hosts each page in turn. The shell window is not used
            // here, so only the page itself is laid out.
            Window window = new() { Width = 1280, Height = 800 };
            window.Show();
            List<string> failures = [];
            int opened = 0;
            foreach (NavigationDestination destination in Enum.GetValues<NavigationDestination>())
            {
                // Destinations the administrator's permissions keep out of the menu are skipped,
                // so the count of opened pages covers only the offered ones.
                if (!shell.CanNavigateTo(destination))
                {
                    continue;
                }

                // The shell ignores a move to the screen already selected: step away first.
                if (shell.Selected?.Destination == destination)
                {
                    // The step away goes to the first menu item that is neither the target nor a
                    // group head as judged by NavigationGenerator.IsGroupHead.
                    shell.NavigateTo(shell.Navigation.First(item => item.Destination != destination && !NavigationGenerator.IsGroupHead(item.Destination)).Destination);
                }

                // The list is cleared after the step away, so the page composed by that move is
                // not taken for the target's page.
                shown.Clear();
                try
                {
                    shell.NavigateTo(destination);
                    // Assert.Single fails if the move composed no page or more than one; the
                    // exception is caught below and recorded against the destination.
                    Control page = Assert.Single(shown);
                    window.Content = page;
                    // The layout pass measures and arranges the page, so a missing style, resource
                    // or template in it surfaces here as an exception.
                    window.UpdateLayout();
                    // A destination the menu offers has its page composed, never the unavailable page in its place.
                    if (page is UnavailableScreenView || page.GetLogicalDescendants().OfType<UnavailableScreenView>().Any())
                    {
                        failures.Add(destination + ": shows the unavailable page");
                        continue;
                    }

                    opened++;
                }
                catch (Exception fault)
                {
                    // A failure at one destination is recorded and the loop goes on, so one run
                    // reports every broken page together.
                    failures.Add(destination + ": " + fault.GetType().Name + ": " + fault.Message);
                }
            }

            window.Close();
            // Pages that load in the background finish before the host is disposed.
            await Task.Delay(500);
            Dispatcher.UIThread.RunJobs();
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
            // More than ten opened pages shows that the menu really offered the administrator a
            // full set; a run where nearly every destination was skipped fails here.
            Assert.True(opened > 10, "pages opened: " + opened);
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
    /// <summary>A move the leave question holds back leaves the rail on the shown page after Keep editing, and the
    /// refused tile chosen again asks again.</summary>
    [AvaloniaFact]
    public async Task After_keep_editing_the_rail_shows_the_shown_page_and_the_refused_tile_asks_again()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // OpenShell gives the composed pages and the shell; a ShellWindow is then built over
            // that shell, so the rail and its RailList exist.
            var (shown, shell, _) = StartTests.OpenShell(host);
            ShellWindow window = new(shell);
            window.Show();
            shell.NavigateTo(NavigationDestination.CustomerList);
            // The customers page is the last screen composed, and its view model is taken from
            // that page.
            var customers = (CustomersViewModel)shown.Last().DataContext!;
            // Starting a new customer and typing a name leaves the form changed, so a move away
            // asks the leave question instead of leaving.
            customers.BeginCreate();
            customers.Form.NameField.Text = "Bilal Ahmed";
            ListBox rail = window.FindControl<ListBox>("RailList")!;
            NavigationCategoryViewModel products = shell.Categories.Single(category => category.Tile.Destination == NavigationDestination.Products);
            // Setting the rail's selection to the Products tile asks the shell to move; the
            // changed form holds the move and opens the leave question on the customers page.
            rail.SelectedItem = products;
            // Cancel on the leave dialog is the Keep editing answer; running the queued UI jobs
            // lets the rail take the shell's selection back.
            customers.LeaveQuestion.Dialog!.Cancel();
            Dispatcher.UIThread.RunJobs();
            // After Keep editing, the rail's selected item must be the shell's selected category,
            // not the refused Products tile.
            Assert.Same(shell.SelectedCategory, rail.SelectedItem);
            // Setting the same tile again is a new change only because the rail went back. The
            // leave question must then open a second time.
            rail.SelectedItem = products;
            Assert.True(customers.LeaveQuestion.IsOpen);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Business with a typed trading name holds a move to Help from the menu and asks first, keeping the typed name.</summary>
    [AvaloniaFact]
    public async Task A_changed_settings_page_holds_a_menu_move_and_asks_first()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.SetupBusiness);
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            var business = (TalroVia.Presentation.Setup.BusinessProfileSetupPageViewModel)region.Current!.DataContext!;
            // The profile is loaded before the name is typed, so the typed name is a change to
            // what was loaded and IsDirty reports it.
            await business.LoadAsync();
            business.Shop.Name.Text = "Corner Shop Mobiles";
            Assert.True(business.IsDirty);
            shell.NavigateTo(NavigationDestination.Help);
            // The question appears on the window's SettingsLeaveSurface. Then the region must
            // still hold the same view model, and the typed name must still be in its field.
            Assert.True(window.FindControl<ModalSurface>("SettingsLeaveSurface")?.IsOpen == true, "Help opened over the unsaved trading name, asking nothing");
            Assert.Same(business, region.Current!.DataContext);
            Assert.Equal("Corner Shop Mobiles", business.Shop.Name.Text);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>In Settings the shell shows the settings search; part of a setting's name lists it, choosing it opens its page,
    /// and leaving Settings hides the box.</summary>
    [AvaloniaFact]
    public async Task Settings_shows_the_search_box_and_a_found_setting_opens_its_page()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.SetupBusiness);
            window.UpdateLayout();
            // The search box is found by type in the window's logical tree; SingleOrDefault throws
            // if more than one is composed, and a missing one fails the visibility check.
            var box = window.GetLogicalDescendants().OfType<TalroVia.Presentation.Setup.SettingsSearchView>().SingleOrDefault();
            Assert.True(box?.IsEffectivelyVisible == true, "Settings shows no settings search box");
            // Typing part of a name, credit lim, into the box fills the search view model's
            // results; one of them must lead to the point-of-sale settings page.
            box.FindControl<TextBox>("SearchBox")!.Text = "credit lim";
            var search = (TalroVia.Presentation.Setup.SettingsSearchViewModel)box.DataContext!;
            // Opening that result must move the content region to the PointOfSale settings page,
            // checked by its view model's type.
            search.Open(search.Results.First(result => result.Hit.Entry.Destination == NavigationDestination.SetupPointOfSale));
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            Assert.IsType<TalroVia.Presentation.Setup.PointOfSalePageViewModel>(region.Current!.DataContext);
            shell.NavigateTo(NavigationDestination.Help);
            window.UpdateLayout();
            // Help is outside Settings, so after the move and a layout pass the same box must no
            // longer be effectively visible.
            Assert.False(box.IsEffectivelyVisible, "the settings search box stays on " + shell.Selected?.Destination);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Business's logo dialog, a Border of class "dialog" over the page's fields, draws on a background of its own.</summary>
    [AvaloniaFact]
    public async Task The_business_logo_dialog_draws_on_its_own_background()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.SetupBusiness);
            Control page = window.FindControl<PageHost>("ContentRegion")!.Current!;
            var business = (TalroVia.Presentation.Setup.BusinessProfileSetupPageViewModel)page.DataContext!;
            await business.LoadAsync();
            business.OpenLogo();
            // After OpenLogo, Single fails unless exactly one effectively visible Border of class
            // dialog is among the page's logical descendants.
            Border dialog = page.GetLogicalDescendants().OfType<Border>().Single(border => border.Classes.Contains("dialog") && border.IsEffectivelyVisible);
            Assert.True(dialog.Background is not null, "the logo dialog has no background: the page's fields show through");
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>After the owner's till, a supervisor signing in gets a till of his own without Change price; the owner signing in again finds hers.</summary>
    [AvaloniaFact]
    public async Task Another_person_signing_in_gets_a_till_of_their_own()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // The owner's uid is read while she is still the signed-in person after seeding, so it
            // can be chosen at the sign-in page later.
            Guid owner = host.Permissions.UserUid!.Value;
            var supervisor = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
                new NewUser { Username = "naveed", DisplayName = "Naveed" }, "5173".AsMemory());
            // Assigning the shipped Supervisor role to the new person is what takes Change price
            // off his till's toolbar.
            host.UserRoles.Assign(supervisor.UserUid!.Value, ShippedRoles.SupervisorUid);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.Sales);
            // Shown reads the content region's current page afresh on each call, because signing
            // out and in replaces what the region holds.
            Control Shown() => window.FindControl<PageHost>("ContentRegion")!.Current!;
            // SignInAs signs the current person out, which puts the sign-in page in the region,
            // then picks the person and PIN there and returns the page shown once sign-in
            // succeeds.
            async Task<Control> SignInAs(Guid person, string pin)
            {
                Assert.True(await host.SignOutAsync());
                var signIn = Assert.IsType<SignInViewModel>(Shown().DataContext);
                signIn.SelectedUser = signIn.Users.Single(row => row.Uid == person);
                signIn.Pin = pin;
                Assert.Equal(AuthenticationVerdict.Authenticated, await signIn.SignInWithPinAsync());
                return Shown();
            }
            // A till counts as offering Change price when any button on its view model's toolbar
            // is bound to the ChangePrice command.
            bool ChangesPrice(Control till) => ((SalesViewModel)till.DataContext!).Toolbar.Any(button => button.Command == TalroVia.Application.Sales.SalesCommand.ChangePrice);
            Control hers = Shown();
            Control his = await SignInAs(supervisor.UserUid.Value, "5173");
            // The supervisor gets a page of his own, not the owner's, and it has no Change price.
            Assert.NotSame(hers, his);
            Assert.False(ChangesPrice(his));
            Control hersAgain = await SignInAs(owner, "2468");
            Assert.NotSame(his, hersAgain);
            Assert.True(ChangesPrice(hersAgain));
            // The owner signing in straight after herself finds the very same till page object, so
            // a person's till is kept while no one else signs in between.
            Assert.Same(hersAgain, await SignInAs(owner, "2468"));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>On the owner's till with a cart line, Ctrl+L and then F12 (pressed at once after the unlock) each lock;
    /// the PIN typed at the lock goes to the lock and gives back the same till with its cart.</summary>
    [AvaloniaFact]
    public async Task The_lock_key_and_F12_lock_the_till_and_the_PIN_typed_at_the_lock_gives_back_the_same_cart()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // A non-stocked product with a barcode gives the till something to add by typing that
            // code into its entry.
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
            {
                Name = "Blue Widget", Price = TalroVia.Core.Monetary.Money.FromDecimal(250m, host.BaseCurrency), UnitCode = "piece",
                Barcode = "8964000123457", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
            });
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            Guid owner = host.Permissions.UserUid!.Value;
            // The owner signs out and back in with PIN 2468 at the window, so the till used below
            // is the one her sign-in put in the region.
            Assert.True(await host.SignOutAsync());
            var signIn = (SignInViewModel)window.FindControl<PageHost>("ContentRegion")!.Current!.DataContext!;
            signIn.SelectedUser = signIn.Users.Single(row => row.Uid == owner);
            signIn.Pin = "2468";
            Assert.Equal(AuthenticationVerdict.Authenticated, await signIn.SignInWithPinAsync());
            Control till = window.FindControl<PageHost>("ContentRegion")!.Current!;
            var counter = (SalesViewModel)till.DataContext!;
            // The code is typed into the entry and submitted; Submit must report Added, and the
            // cart line is waited for because it appears asynchronously.
            counter.EntryText = "8964000123457";
            Assert.Equal(TalroVia.Application.Sales.ProductEntryOutcome.Added, counter.Submit());
            await StartTests.Until(() => counter.Lines.Count == 1);
            // The PIN is typed wherever the keyboard sits.
            foreach (var (key, physical, modifiers) in new[] { (Avalonia.Input.Key.L, Avalonia.Input.PhysicalKey.L, Avalonia.Input.RawInputModifiers.Control),
                (Avalonia.Input.Key.F12, Avalonia.Input.PhysicalKey.F12, Avalonia.Input.RawInputModifiers.None) })
            {
                // Each pass locks with one key, types the PIN as plain text input with no box
                // focused first, then presses Enter. Queued UI jobs are run before each key so
                // earlier work, such as the previous unlock, has finished.
                Dispatcher.UIThread.RunJobs();
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, key, modifiers, physical, null);
                await StartTests.Until(() => shell.IsLocked, () => key + " did not lock");
                Dispatcher.UIThread.RunJobs();
                Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "2468");
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
                await StartTests.Until(() => !shell.IsLocked, () => "the PIN typed after " + key + " did not unlock; the till's entry reads '" + counter.EntryText + "'");
                // Unlocking must give back the very same page object, and its cart must still hold
                // the one Blue Widget line.
                Assert.Same(till, window.FindControl<PageHost>("ContentRegion")!.Current);
                Assert.Equal("Blue Widget", Assert.Single(counter.Lines).Name);
            }
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
    /// <summary>F1 shows the keyboard guide over the owner's till (with Change keys) and over Staff → Members with that page's
    /// keys; Escape closes each and gives back the page as it was.</summary>
    [AvaloniaFact]
    public async Task F1_shows_the_guide_over_the_till_and_over_another_page_and_Escape_closes_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            await SignInAtTheWindowAsync(host, region);
            var counter = (SalesViewModel)region.Current!.DataContext!;
            // Press runs the queued UI jobs before and after the key, so the key reaches a settled
            // window and its effects are in place before the next check.
            void Press(Avalonia.Input.Key key, Avalonia.Input.PhysicalKey physical)
            {
                Dispatcher.UIThread.RunJobs();
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, key, Avalonia.Input.RawInputModifiers.None, physical, null);
                Dispatcher.UIThread.RunJobs();
            }
            // A guide counts as shown when a visible ShortcutGuideView in the window is bound to
            // that very guide object. This tells the till's own guide apart from the shell's.
            bool GuideShown(object? guide) => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window)
                .OfType<TalroVia.Presentation.Keyboard.ShortcutGuideView>().Any(view => view.IsEffectivelyVisible && ReferenceEquals(view.DataContext, guide));

            Press(Avalonia.Input.Key.F1, Avalonia.Input.PhysicalKey.F1);
            await StartTests.Until(() => GuideShown(counter.Guide), () => "the till's guide is not on screen");
            // On the owner's till the guide must show the change keys, and Escape must close the
            // till's guide.
            Assert.True(counter.Guide.ShowsChangeKeys);
            Press(Avalonia.Input.Key.Escape, Avalonia.Input.PhysicalKey.Escape);
            Assert.False(counter.IsGuideOpen);

            shell.NavigateTo(NavigationDestination.StaffMembers);
            await StartTests.Until(() => region.Current?.DataContext is StaffMembersPageViewModel);
            Control members = region.Current!;
            Press(Avalonia.Input.Key.F1, Avalonia.Input.PhysicalKey.F1);
            await StartTests.Until(() => GuideShown(shell.Guide), () => "F1 on Members shows no guide");
            // On Members the guide is the shell's, and it must list that page's New key, the
            // PageNew command.
            Assert.Contains(shell.Guide!.Groups.SelectMany(group => group.Entries), entry => entry.Command == TalroVia.Application.Sales.SalesCommand.PageNew);
            Press(Avalonia.Input.Key.Escape, Avalonia.Input.PhysicalKey.Escape);
            Assert.False(shell.IsGuideOpen);
            // Escape must leave the same Members page object in the region, not a rebuilt one.
            Assert.Same(members, region.Current);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>At the lock Tab goes round the lock screen: the keyboard never reaches the header or the till behind it.</summary>
    [AvaloniaFact]
    public async Task Tab_at_the_lock_stays_within_the_lock_screen()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            await SignInAtTheWindowAsync(host, window.FindControl<PageHost>("ContentRegion")!);
            Dispatcher.UIThread.RunJobs();
            Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.L, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.L, null);
            await StartTests.Until(() => shell.IsLocked);
            ContentControl lockLayer = window.FindControl<ContentControl>("LockLayer")!;
            // After each of ten Tab presses, the focused element must lie inside LockLayer; a null
            // focus fails as well, and the message names the press that escaped.
            for (int tab = 1; tab <= 10; tab++)
            {
                Dispatcher.UIThread.RunJobs();
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Tab, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Tab, null);
                Dispatcher.UIThread.RunJobs();
                var focused = window.FocusManager!.GetFocusedElement() as Avalonia.Visual;
                Assert.True(focused is not null && Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(lockLayer, focused), "Tab " + tab + " left the lock screen for " + focused);
            }
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Signs the owner out and in again at the window's sign-in page, which then shows the till.</summary>
    private static async Task SignInAtTheWindowAsync(ApplicationHost host, PageHost region)
    {
        // The owner's uid is read before signing out. Sign-out puts the sign-in page in the
        // region, and its view model is driven directly with PIN 2468; the method returns once the
        // region shows a SalesViewModel page.
        Guid owner = host.Permissions.UserUid!.Value;
        Assert.True(await host.SignOutAsync());
        var signIn = (SignInViewModel)region.Current!.DataContext!;
        signIn.SelectedUser = signIn.Users.Single(row => row.Uid == owner);
        signIn.Pin = "2468";
        Assert.Equal(AuthenticationVerdict.Authenticated, await signIn.SignInWithPinAsync());
        await StartTests.Until(() => region.Current?.DataContext is SalesViewModel);
    }

    /// <summary>F1 on Categories and on Money → Accounts lists the keys those pages answer, and F1 with the guide open closes it,
    /// on a page and on the till.</summary>
    [AvaloniaFact]
    public async Task F1_on_categories_and_accounts_lists_their_keys_and_F1_again_closes_the_guide()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            await SignInAtTheWindowAsync(host, region);
            var counter = (SalesViewModel)region.Current!.DataContext!;
            void PressF1()
            {
                Dispatcher.UIThread.RunJobs();
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.F1, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.F1, null);
                Dispatcher.UIThread.RunJobs();
            }

            PressF1();
            await StartTests.Until(() => counter.IsGuideOpen);
            // A query that matches nothing is set first, so the second F1 must close the guide
            // even with a query in it and no entries listed.
            counter.Guide.Query = "zzz";
            PressF1();
            Assert.False(counter.IsGuideOpen);
            // Each pair is a destination and a page command that the shell's guide must list on
            // that page.
            foreach (var (destination, key) in new[] { (NavigationDestination.ProductsCategories, TalroVia.Application.Sales.SalesCommand.PageSaveAndAdd), (NavigationDestination.MoneyAccounts, TalroVia.Application.Sales.SalesCommand.PageNew) })
            {
                shell.NavigateTo(destination);
                // The wait lasts until the region's page is a keyboard screen with at least one
                // page key, so F1 is not pressed before the page's keys are known.
                await StartTests.Until(() => region.Current?.DataContext is TalroVia.Presentation.Keyboard.IKeyboardScreen { PageKeys.Uses.Count: > 0 });
                PressF1();
                await StartTests.Until(() => shell.IsGuideOpen, () => "F1 on " + destination + " shows no guide");
                Assert.Contains(shell.Guide!.Groups.SelectMany(group => group.Entries), entry => entry.Command == key);
                shell.Guide.Query = "zzz";
                PressF1();
                Assert.False(shell.IsGuideOpen);
            }
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Settings → Shortcuts: a row waiting for a key has its Cancel word, a screen's row names its place in the prompt,
    /// and a clash names the place of the command that holds the key.</summary>
    [AvaloniaFact]
    public async Task The_shortcuts_page_names_cancel_the_prompt_place_and_the_holders_place()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupPointOfSale);
            // The last composed page is put in the window so its tabs lay out; its view model must
            // be a settings page, and its shortcuts tab is selected.
            window.Content = shown[^1];
            Assert.IsAssignableFrom<TalroVia.Presentation.Setup.SettingsPageViewModel>(shown[^1].DataContext).SelectTab("shortcuts");
            await StartTests.Until(() => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(shown[^1]).OfType<ShortcutSettingsView>().Any(view => view.IsEffectivelyVisible));
            var shortcuts = (ShortcutSettingsViewModel)Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(shown[^1]).OfType<ShortcutSettingsView>().Single().DataContext!;
            // Capture for ReceiveScan puts exactly one line row into its waiting state. Its Cancel
            // label must not be empty, and no row's spoken text may contain an empty pair of
            // brackets.
            shortcuts.BeginCapture(TalroVia.Application.Sales.SalesCommand.ReceiveScan);
            ShortcutEditRowViewModel waiting = shortcuts.Rows.Single(row => row is { IsLine: true, IsCapturing: true });
            Assert.NotEmpty(waiting.CancelLabel);
            Assert.DoesNotContain(shortcuts.Rows, row => row.SayText.Contains("()", StringComparison.Ordinal));
            shortcuts.CancelCapture();
            // ToggleFullScreen is offered F4, a key already held by ResumeHeldSale. The clash
            // title must name that holder's place in brackets, as ShortcutPlaceText gives it.
            shortcuts.BeginCapture(TalroVia.Application.Sales.SalesCommand.ToggleFullScreen);
            shortcuts.TryCapture(TalroVia.Application.Sales.ShortcutChord.Of(TalroVia.Application.Sales.ShortcutKey.F4));
            string counterPlace = ShortcutPlaceText.OfCommand(shortcuts.Localiser, TalroVia.Application.Sales.SalesCommand.ResumeHeldSale);
            Assert.Contains(shortcuts.Rows, row => row.ClashTitle.Contains("(" + counterPlace + ")", StringComparison.Ordinal));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A person with the shipped Cashier role: Ctrl+R, which her rights refuse, is said in words, and Ctrl+Alt+C opens
    /// the Cash page from the till though Money is not in her menu.</summary>
    [AvaloniaFact]
    public async Task A_cashier_hears_a_refused_key_and_opens_the_cash_page_from_the_till()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (window, shell, region, counter) = await CashierAtTheWindowAsync(host);
            List<string> said = [];
            // Every toast the till raises is collected, so the test can check what the cashier is
            // told in words.
            counter.ToastRaised += (_, toast) => said.Add(toast.Text);
            PressAt(window, Avalonia.Input.Key.R, Avalonia.Input.PhysicalKey.R, Avalonia.Input.RawInputModifiers.Control);
            // Ctrl+R is answered as Start return; the cashier's rights refuse it, so a toast must
            // name the action and say it is not allowed.
            Assert.Contains(said, text => text.StartsWith("Start return", StringComparison.Ordinal) && text.Contains("not allowed", StringComparison.Ordinal));
            Assert.DoesNotContain(shell.Categories, category => category.Tile.Destination == NavigationDestination.Money);
            PressAt(window, Avalonia.Input.Key.C, Avalonia.Input.PhysicalKey.C, Avalonia.Input.RawInputModifiers.Control | Avalonia.Input.RawInputModifiers.Alt);
            await StartTests.Until(() => region.Current?.DataContext is CashManagementViewModel, () => "Ctrl+Alt+C did not open the Cash page");
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A cashier's 12 % off a Rs. 240 line asks for Rs. 28.80, not the line, and Enter in the approver's password approves it.</summary>
    [AvaloniaFact]
    public async Task A_line_discount_approval_names_the_discount_and_Enter_approves_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (window, _, _, counter) = await CashierAtTheWindowAsync(host, addProduct: true);
            counter.EntryText = "8964000333039";
            counter.Submit();
            await StartTests.Until(() => counter.Lines.Count == 1);
            // Ctrl+D opens the line's discount. MoveDiscountModeSelection moves to the mode in
            // which 12 is read as a percentage, as the figures checked below show.
            PressAt(window, Avalonia.Input.Key.D, Avalonia.Input.PhysicalKey.D, Avalonia.Input.RawInputModifiers.Control);
            counter.MoveDiscountModeSelection();
            counter.DiscountText = "12";
            // The confirmation is kept as a task because it waits on the approval prompt; it
            // completes only after Enter approves.
            Task confirm = counter.PerformHighlightedDiscountChoiceAsync();
            await StartTests.Until(() => counter.ApprovalPrompt is not null);
            ApprovalPromptViewModel prompt = counter.ApprovalPrompt!;
            // The prompt must name the discount itself: 12 % of the Rs. 240 line is 240 × 0.12 =
            // 28.80.
            Assert.Contains("28.80", prompt.Description, StringComparison.Ordinal);
            prompt.Continue();
            await StartTests.Until(() => prompt.IsApproverStep);
            prompt.Password = "correct-horse-9";
            Dispatcher.UIThread.RunJobs();
            // The visible text box bound to the prompt is given focus, so the Enter below goes to
            // the password field.
            Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<TextBox>().Single(box => box.IsEffectivelyVisible && ReferenceEquals(box.DataContext, prompt)).Focus();
            PressAt(window, Avalonia.Input.Key.Enter, Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
            await StartTests.Until(() => confirm.IsCompleted, () => "Enter did not approve");
            // Once approved, the line's total is 240 − 28.80 = 211.20.
            Assert.Contains("211.20", counter.Lines.Single().TotalText, StringComparison.Ordinal);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Staff → a person → Activity names who did each thing: "by" and the owner's name, not "by" alone.</summary>
    [AvaloniaFact]
    public async Task A_persons_activity_names_who_did_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // The cashier is created by the signed-in owner, so her activity includes at least one
            // event the owner did.
            var cashier = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
                new NewUser { Username = "rabia", DisplayName = "Rabia Khalid" }, "5391".AsMemory());
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.StaffMembers);
            var members = Assert.IsType<StaffMembersPageViewModel>(shown[^1].DataContext);
            // A person is opened from the list, which names the people an event mentions.
            await StartTests.Until(() => members.TotalRows > 1, () => "the staff list was still reading");
            // OpenPersonAsync must report that it opened the person; the activity rows then arrive
            // later, so the test waits for at least one.
            Assert.True(await members.OpenPersonAsync(cashier.UserUid!.Value));
            await StartTests.Until(() => members.Person!.Activity.Count > 0, () => "no activity rows");
            Assert.Contains(members.Person!.Activity, row => row.Detail.EndsWith("by Amna Khan", StringComparison.Ordinal));
            Assert.DoesNotContain(members.Person.Activity, row => row.Detail.EndsWith(" by", StringComparison.Ordinal));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>After a cash sale and its return on the owner's till, the return's result names its number as a return's.</summary>
    [AvaloniaFact]
    public async Task A_returns_result_names_the_return_number()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
            {
                Name = "Shan Biryani Masala", Price = TalroVia.Core.Monetary.Money.FromDecimal(180m, host.BaseCurrency), UnitCode = "piece",
                Barcode = "8964000111017", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
            });
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            await SignInAtTheWindowAsync(host, region);
            var counter = (SalesViewModel)region.Current!.DataContext!;
            counter.EntryText = "8964000111017";
            counter.Submit();
            await StartTests.Until(() => counter.Lines.Count == 1);
            // OpenPayment opens the payment on the till. ApplyEntered and TakePayment are then
            // called on the PaymentView itself, as its controls would do.
            counter.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => counter.Payment is not null);
            window.UpdateLayout();
            PaymentView paying = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => counter.IsCompletionOpen);
            Assert.StartsWith("Sale no.", counter.Completion!.SaleNumberText, StringComparison.Ordinal);
            // NewSale closes the sale's completion before the return is started from the same
            // till.
            counter.RequestCommand(TalroVia.Application.Sales.SalesCommand.NewSale);
            await StartTests.Until(() => !counter.IsCompletionOpen);
            counter.RequestCommand(TalroVia.Application.Sales.SalesCommand.StartReturn);
            await StartTests.Until(() => counter.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = counter.ReturnFlow!;
            // The first listed receipt is opened and its first line selected; a reason is chosen
            // only when the reason picker opens for it.
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            flow.ToggleLine(flow.Lines[0].Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            flow.Confirm();
            await StartTests.Until(() => counter.IsCompletionOpen);
            // The return's completion must name a return number: text that starts with Return no.
            // and carries an RTN- code ending in digits.
            Assert.Matches(@"^Return no\. .*RTN-\d+", counter.Completion!.SaleNumberText);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Seeds the shop (with a Rs. 240 product when asked), adds a person with the shipped Cashier role and PIN 5391,
    /// and signs her in at the window's sign-in page, which then shows her till.</summary>
    private static async Task<(ShellWindow Window, ShellViewModel Shell, PageHost Region, SalesViewModel Counter)> CashierAtTheWindowAsync(ApplicationHost host, bool addProduct = false)
    {
        // The cashier is created by the signed-in owner and given the shipped Cashier role before
        // the shell is composed. The owner is then signed out at the window, and the cashier is
        // signed in with PIN 5391.
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        if (addProduct)
        {
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
            {
                Name = "National Chaat Masala", Price = TalroVia.Core.Monetary.Money.FromDecimal(240m, host.BaseCurrency), UnitCode = "piece",
                Barcode = "8964000333039", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
            });
        }
        var cashier = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
            new NewUser { Username = "rabia", DisplayName = "Rabia Khalid" }, "5391".AsMemory());
        host.UserRoles.Assign(cashier.UserUid!.Value, ShippedRoles.CashierUid);
        ShellViewModel shell = host.ComposeShell();
        shell.ApplyPermissions(host.Permissions);
        ShellWindow window = new(shell);
        host.ComposeStartupScreen(window.ShowScreen);
        window.Show();
        PageHost region = window.FindControl<PageHost>("ContentRegion")!;
        Assert.True(await host.SignOutAsync());
        var signIn = (SignInViewModel)region.Current!.DataContext!;
        signIn.SelectedUser = signIn.Users.Single(row => row.Uid == cashier.UserUid);
        signIn.Pin = "5391";
        Assert.Equal(AuthenticationVerdict.Authenticated, await signIn.SignInWithPinAsync());
        await StartTests.Until(() => region.Current?.DataContext is SalesViewModel);
        // The till shown after her sign-in is returned together with the window, the shell and the
        // region.
        return (window, shell, region, (SalesViewModel)region.Current!.DataContext!);
    }

    /// <summary>
    /// Runs the queued UI jobs before and after the key, so the key reaches a settled window and
    /// its effects are applied before the caller checks them.
    /// </summary>
    private static void PressAt(Window window, Avalonia.Input.Key key, Avalonia.Input.PhysicalKey physical, Avalonia.Input.RawInputModifiers modifiers)
    {
        Dispatcher.UIThread.RunJobs();
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, key, modifiers, physical, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A cashier's line discount over her limit goes through the till's prompt on Enter alone: the prompt takes the keyboard from the discount box.</summary>
    [AvaloniaFact]
    public async Task Enter_goes_through_each_step_of_the_tills_approval_prompt()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (window, _, _, counter) = await CashierAtTheWindowAsync(host, addProduct: true);
            counter.EntryText = "8964000333039";
            counter.Submit();
            await StartTests.Until(() => counter.Lines.Count == 1);
            PressAt(window, Avalonia.Input.Key.D, Avalonia.Input.PhysicalKey.D, Avalonia.Input.RawInputModifiers.Control);
            counter.MoveDiscountModeSelection();
            counter.DiscountText = "12";
            // Enter in the discount box confirms it. Twelve percent is over the cashier's limit,
            // so the till opens an approval prompt rather than applying the discount.
            PressAt(window, Avalonia.Input.Key.Enter, Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
            await StartTests.Until(() => counter.ApprovalPrompt is not null);
            ApprovalPromptViewModel prompt = counter.ApprovalPrompt!;
            // This Enter must reach the prompt, not the discount box, and move it to the approver
            // step.
            PressAt(window, Avalonia.Input.Key.Enter, Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
            await StartTests.Until(() => prompt.IsApproverStep, () => "Enter did not continue");
            Dispatcher.UIThread.RunJobs();
            // The password is typed as text into whatever holds focus, so this passes only if the
            // prompt moved focus to its password box.
            Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "correct-horse-9");
            PressAt(window, Avalonia.Input.Key.Enter, Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
            // The line total of 211.20 appears only once the approval has gone through.
            await StartTests.Until(() => counter.Lines.Single().TotalText.Contains("211.20", StringComparison.Ordinal), () => "Enter did not approve");
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Sends four packs of tea from the shop's first place to a back storeroom and opens the sent transfer on the transfers page.</summary>
    private static async Task OnASentTransferAsync(Func<Window, TransferDocumentViewModel, Task> body)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // floor is the branch's first listed location. room is a new uid for a second place,
            // which is added next as the back storeroom.
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, room = Guid.NewGuid();
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = room, BranchUid = host.BranchUid, Name = "Back storeroom" });
            Guid tea = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Tapal Danedar 190g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(440m, host.BaseCurrency), CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(400m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            // Quantities are made in the product's base unit, which is read from the stocked
            // products.
            var piece = host.StockedProducts.Find(tea)!.Value.BaseUnit;
            // Ten pieces of opening stock at the floor cover the four pieces sent.
            await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock,
                string.Empty, [new TalroVia.Domain.Inventory.AdjustmentLineRequest(tea, TalroVia.Core.Quantities.Quantity.FromDecimal(10m, piece))]));
            var sent = await host.DispatchTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewTransfer(floor, room, null, null,
                [new TalroVia.Domain.Inventory.TransferLineRequest(tea, TalroVia.Core.Quantities.Quantity.FromDecimal(4m, piece))]));
            var (shown, shell, window) = StartTests.OpenShell(host);
            // NavigateTo must report the move. The last composed page is then put in the window,
            // and its view model drives the rest.
            Assert.True(shell.NavigateTo(NavigationDestination.StockTransfers));
            window.Content = shown.Last();
            window.UpdateLayout();
            var page = (TransfersPageViewModel)((Control)window.Content).DataContext!;
            await StartTests.Until(() => page.IsListShowing);
            // The sent transfer is opened by its uid, and the test body gets the window and the
            // opened document's view model.
            Assert.True(page.OpenTransfer(sent.Result.TransferUid));
            window.UpdateLayout();
            await body(window, page.Document!);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A sent transfer shows its places in its facts, not as empty place boxes marked as needed.</summary>
    [AvaloniaFact]
    public Task A_sent_transfer_shows_no_empty_place_boxes() => OnASentTransferAsync((window, document) =>
    {
        Assert.Contains(document.Facts, fact => fact.Value == "Back storeroom");
        // The combo boxes named From and To must not be effectively visible on a sent transfer.
        Assert.DoesNotContain(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<ComboBox>(), box => box.Name is "From" or "To" && box.IsEffectivelyVisible);
        return Task.CompletedTask;
    });

    /// <summary>A short receipt refused for want of a reason keeps the write-off the user chose.</summary>
    [AvaloniaFact]
    public Task A_refused_short_transfer_receipt_keeps_its_write_off_choice() => OnASentTransferAsync(async (window, document) =>
    {
        // Receiving 3 of the 4 sent makes the receipt short; DispositionIndex 1 is the write-off
        // choice, as the WriteOff check below shows.
        document.BeginReceive();
        document.Lines[0].ArrivedText = "3";
        window.UpdateLayout();
        document.DispositionIndex = 1;
        // With no discrepancy reason given, ReceiveAsync must refuse, and after a layout pass
        // WriteOff must still be set.
        Assert.Equal(TalroVia.Domain.Inventory.TransferVerdict.RefusedNoDiscrepancyReason, await document.ReceiveAsync());
        window.UpdateLayout();
        Assert.True(document.WriteOff);
    });

    /// <summary>The promotion's product finder shows its brand choice, and a brand picked there narrows the finder to that brand's products.</summary>
    [AvaloniaFact]
    public async Task A_brand_picked_in_a_promotions_finder_narrows_it_to_that_brand()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid nestle = Guid.NewGuid();
            host.Brands.Add(new TalroVia.Domain.Catalog.Brand(nestle, "Nestle", string.Empty));
            // Three products at 290: one of the Nestle brand, one with no brand, and a serialised
            // phone, which makes this a shop that sells devices.
            foreach (var (name, brand, serials) in new[] { ("Milkpak 1L", (Guid?)nestle, TalroVia.Domain.Catalog.SerialCaptureMode.Off), ("Olpers 1L", null, TalroVia.Domain.Catalog.SerialCaptureMode.Off), ("Zenphone X5 128GB", null, TalroVia.Domain.Catalog.SerialCaptureMode.OneCode) })
                await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
                    { Name = name, Price = TalroVia.Core.Monetary.Money.FromDecimal(290m, host.BaseCurrency), UnitCode = "piece", BrandUid = brand, SerialCaptureMode = serials });
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.ProductsPromotions));
            window.Content = shown.Last();
            var promotions = (Features.Promotions.PromotionsPageViewModel)((Control)window.Content).DataContext!;
            await promotions.LoadAsync();
            promotions.StartNew();
            promotions.NameText = "Milk Week";
            promotions.ValueText = "10";
            // Next must move the wizard on to the product step. SelectedStock is cleared so that
            // stock does not limit the finder.
            Assert.True(promotions.Wizard.Next());
            promotions.SelectedStock = null;
            window.UpdateLayout();
            var brands = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<MultiPickerBox>().Single(box => box.BoxName == "Brand" && box.IsEffectivelyVisible);
            // Picking Nestle in the visible Brand picker must leave only Milkpak 1L among the
            // found rows; the failure message lists what was found instead.
            brands.SelectedOptions = [brands.Options.Single(option => option.Title == "Nestle")];
            await StartTests.Until(() => promotions.FoundRows.Select(row => row.Name).SequenceEqual(["Milkpak 1L"]), () => string.Join(", ", promotions.FoundRows.Select(row => row.Name)));
            // The picked product's old and new prices show whole in the picked list.
            promotions.FoundRows[0].IsPicked = true;
            // Marking the found row as picked adds it to the held list, which updates
            // asynchronously.
            await StartTests.Until(() => promotions.HeldRows.Page.Count == 1);
            window.UpdateLayout();
            var picked = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<ItemsControl>().Single(list => ReferenceEquals(list.ItemsSource, promotions.HeldRows.Page));
            TextBlock price = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(picked).OfType<TextBlock>().Single(block => block.Text == promotions.HeldRows.Page[0].Price);
            // A separate TextBlock with the same text, measured without limit, gives the width the
            // whole price needs; the shown block must be at least that wide.
            TextBlock whole = new() { Text = price.Text };
            whole.Measure(Avalonia.Size.Infinity);
            Assert.True(price.Bounds.Width >= whole.DesiredSize.Width, price.Text + " cut to " + price.Bounds.Width);
            // A shop that sells devices may limit the promotion to a condition from the finder.
            var conditions = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<MultiPickerBox>().Single(box => box.BoxName == "Condition" && box.IsEffectivelyVisible);
            // Choosing Used in the visible Condition picker must raise the conditions note on the
            // promotion.
            conditions.SelectedOptions = [conditions.Options.Single(option => option.Title == "Used")];
            Assert.True(promotions.HasConditionsNote);
            // The condition re-reads the held products in the background; that read ends before the host does.
            await Task.Delay(500, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Opens a saved tea product with barcode 8964000123457 on the product form.</summary>
    private static async Task OnASavedProductFormAsync(Func<ApplicationHost, ProductsPageViewModel, ProductPageView, Task> body)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Guid tea = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Tapal Danedar Tea 190g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(520m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457" })).Result.ProductUid;
            shell.NavigateTo(NavigationDestination.ProductsProducts);
            var model = Assert.IsType<ProductsPageViewModel>(shown[^1].DataContext);
            await StartTests.Until(() => model.IsLoaded);
            // BeginEdit opens the saved product on the page's form. The form fills asynchronously,
            // so the test waits until the page's ProductUid is the tea's.
            model.Page.BeginEdit(tea);
            window.Content = shown[^1];
            await StartTests.Until(() => model.Page.ProductUid == tea);
            window.UpdateLayout();
            // The body receives the host, the page view model and the single ProductPageView in
            // the window.
            await body(host, model, Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<ProductPageView>().Single());
            window.Close();
        }
        finally
        {
            // Queued UI jobs are run before the host is disposed, so work the form left queued
            // runs while the host still exists.
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>On a price with 18 % tax in it, a typed cost gives the markup over the price without tax, and a typed markup gives the cost from it.</summary>
    [AvaloniaFact]
    public Task A_markup_on_a_price_with_tax_in_it_counts_on_the_price_without_tax() => OnASavedProductFormAsync((_, model, _) =>
    {
        // A price of 520 with 18 % tax in it is 520 ÷ 1.18 ≈ 440.68 without tax. A cost of 430
        // then gives a markup of (440.68 − 430) ÷ 430 ≈ 2.48 %, shown as 2.5.
        model.Page.TaxRate = "18";
        model.Page.PriceIncludesTax = true;
        model.Page.Cost = "430";
        Assert.Equal("2.5", model.Page.Markup);
        // Going the other way, a 10 % markup gives a cost of 440.68 ÷ 1.10 ≈ 400.62.
        model.Page.Markup = "10";
        Assert.Equal("400.62", model.Page.Cost);
        return Task.CompletedTask;
    });

    /// <summary>A saved barcode's row on the product form has its remove control, and the code it takes off stays off the product.</summary>
    [AvaloniaFact]
    public Task A_saved_barcode_is_taken_off_by_its_rows_remove_control() => OnASavedProductFormAsync(async (host, model, form) =>
    {
        var rows = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(form).OfType<ItemsControl>().Single(list => list.Name == "BarcodeRowList");
        // The saved code's row holds exactly one visible button, its remove control; a click event
        // raised on it removes the code.
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(rows).OfType<Button>().Single(button => button.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => model.Page.BarcodeRows.Count == 0, () => model.Page.Status);
        // The host's barcode store, not just the form's rows, must hold no code for the product
        // afterwards.
        Assert.Empty(host.Barcodes.ForProduct(model.Page.ProductUid!.Value));
    });

    /// <summary>A sent line past what its one batch holds, while the place holds enough of the product, is refused naming the batch.</summary>
    [AvaloniaFact]
    public async Task A_transfer_past_its_batch_is_refused_naming_the_batch()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, room = Guid.NewGuid(), lot = Guid.NewGuid(), other = Guid.NewGuid();
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = room, BranchUid = host.BranchUid, Name = "Back storeroom" });
            Guid syrup = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Calpol Syrup 60ml",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(180m, host.BaseCurrency), UnitCode = "piece", BatchTracked = true })).Result.ProductUid;
            // Two batches of the syrup, CP-311 and CP-312, are written straight into the batch
            // store.
            foreach (var (uid, number) in new[] { (lot, "CP-311"), (other, "CP-312") })
                ((TalroVia.Application.Inventory.IBatchWriter)host.BatchRecords).Add(new TalroVia.Domain.Inventory.Batch(uid, syrup, number, null, null, null, null, null, null, TalroVia.Domain.Inventory.BatchState.Active));
            var piece = host.StockedProducts.Find(syrup)!.Value.BaseUnit;
            // Opening stock puts 4 pieces in CP-311 and 7 in CP-312 at the floor, 11 in all.
            await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
                [new(syrup, TalroVia.Core.Quantities.Quantity.FromDecimal(4m, piece), lot), new(syrup, TalroVia.Core.Quantities.Quantity.FromDecimal(7m, piece), other)]));
            // The draft sends 6 from CP-311. The place holds enough of the product (11), but that
            // one batch holds only 4, so dispatch is refused as stock short.
            var draft = await host.CreateTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewTransferDocument(floor, room,
                TalroVia.Domain.Inventory.TransferOrigin.Source, null, null, [new TalroVia.Domain.Inventory.TransferLineRequest(syrup, TalroVia.Core.Quantities.Quantity.FromDecimal(6m, piece), lot)]));
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockTransfers));
            window.Content = shown.Last();
            window.UpdateLayout();
            var page = (TransfersPageViewModel)((Control)window.Content).DataContext!;
            await StartTests.Until(() => page.IsListShowing);
            Assert.True(page.OpenTransfer(draft.Result.TransferUid));
            Assert.Equal(TalroVia.Domain.Inventory.TransferVerdict.RefusedStockShort, await page.Document!.DispatchAsync());
            Assert.Equal("Batch CP-311 of Calpol Syrup 60ml holds only 4 piece at this place. Send less, or send the rest on a line from another batch.", page.Document.Refusal);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A prepared line carrying one phone's unit, sent at two pieces, is refused rather than moving two pieces under one unit.</summary>
    [AvaloniaFact]
    public async Task A_prepared_serialised_line_sent_at_more_than_one_piece_is_refused()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, room = Guid.NewGuid();
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = room, BranchUid = host.BranchUid, Name = "Back storeroom" });
            Guid phone = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Zentel Z9 128GB",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(54000m, host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode })).Result.ProductUid;
            // Two phones are registered at the floor by serial number, so the place holds two
            // units of the product.
            await host.Serials.Register.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Inventory.SerialIntake(Guid.NewGuid(), floor,
                [.. new[] { "ZT9A0001", "ZT9A0002" }.Select(code => new TalroVia.Application.Inventory.DeviceIntakeRow(phone, [new TalroVia.Domain.Inventory.DeviceCode(code, TalroVia.Domain.Inventory.DeviceCodeKind.SerialNumber)]))],
                Reason: TalroVia.Domain.Inventory.MovementReason.OpeningStock));
            var piece = host.StockedProducts.Find(phone)!.Value.BaseUnit;
            // The draft line carries the serial record of ZT9A0001 at a quantity of one piece.
            var draft = await host.CreateTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewTransferDocument(floor, room,
                TalroVia.Domain.Inventory.TransferOrigin.Source, null, null, [new TalroVia.Domain.Inventory.TransferLineRequest(phone, TalroVia.Core.Quantities.Quantity.FromDecimal(1m, piece), null, [host.SerialRecords.FindByCode("ZT9A0001")!.Uid])]));
            var line = Assert.Single(host.Transfers!.Find(draft.Result.TransferUid)!.Lines);
            // The prepared line is dispatched at two pieces while it carries one unit, so the
            // verdict must be RefusedSerial.
            var sent = await host.DispatchPreparedTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Inventory.PreparedDispatch(
                new TalroVia.Domain.Inventory.DispatchPreparedTransfer(draft.Result.TransferUid, [new(line.Uid, TalroVia.Core.Quantities.Quantity.FromDecimal(2m, piece))]), null, null));
            Assert.Equal(TalroVia.Domain.Inventory.TransferVerdict.RefusedSerial, sent.Result.Verdict);
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A refurbished tablet's intake row offers no battery or cycles boxes: a tablet's type holds only its cover dates.</summary>
    [AvaloniaFact]
    public async Task A_refurbished_tablets_intake_row_offers_no_battery_boxes()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            // The owner is signed in without seeding a shop, so a location is added by hand for
            // the intake to use.
            StartTests.SignInOwner(host);
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = Guid.NewGuid(), BranchUid = host.BranchUid, Name = "Shop floor" });
            Guid tablet = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Lenovo Tab M9 64GB",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(38000m, host.BaseCurrency), UnitCode = "piece",
                SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode, DeviceType = TalroVia.Core.Devices.DeviceType.Tablet })).Result.ProductUid;
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.ProductsDevices));
            window.Content = shown.Last();
            window.UpdateLayout();
            var page = (SerialNumbersPageViewModel)((Control)window.Content).DataContext!;
            page.BeginAdd(tablet);
            await StartTests.Until(() => page.Add.AllGroups.Count == 1);
            var group = page.Add.AllGroups[0];
            group.SelectedCondition = group.Conditions.First(choice => choice.Value == TalroVia.Domain.Inventory.DeviceCondition.Refurbished);
            // With Refurbished chosen on the tablet's intake group, ShowsConditionFacts must stay
            // false.
            Assert.False(group.ShowsConditionFacts);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A storekeeper's loss or theft asks the second person, is posted with the approver named, and is refused in words when nobody approves.</summary>
    [AvaloniaFact]
    public async Task A_loss_or_theft_is_posted_once_a_second_person_approves_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // While the owner is signed in, BeginActionAs gives her uid, which is used later to
            // pick her as the approver.
            Guid owner = host.Permissions.BeginActionAs().UserUid, floor = host.Locations.ListOf(host.BranchUid).First().Uid;
            Guid soap = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Lifebuoy Soap 98g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(120m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
                [new(soap, TalroVia.Core.Quantities.Quantity.FromDecimal(9m, host.StockedProducts.Find(soap)!.Value.BaseUnit))]));
            var keeper = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(), new NewUser { Username = "tariq", DisplayName = "Tariq Mehmood" }, "6152".AsMemory());
            host.UserRoles.Assign(keeper.UserUid!.Value, ShippedRoles.StorekeeperUid);
            // The storekeeper is signed in directly on the permissions, so the shell opened next
            // is hers.
            host.Permissions.SignIn(keeper.UserUid.Value);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockAdjustments));
            window.Content = shown.Last();
            window.UpdateLayout();
            var page = (AdjustmentsPageViewModel)((Control)window.Content).DataContext!;
            var editor = page.BeginNew();
            editor.Reason = editor.Reasons.First(choice => choice.Reason == TalroVia.Domain.Inventory.MovementReason.LossOrTheft);
            (await editor.AddProductAsync(soap))!.QuantityText = "2";
            // The first pass cancels the approval and the second approves as the owner with her
            // password. Only the second posts its 2 pieces, so stock goes from 9 to 7.
            foreach (bool approve in new[] { false, true })
            {
                Task<AdjustmentPostResult> posting = editor.PostAsync();
                // The wait ends when the approval gate opens or posting finishes without asking.
                // The IsType check then fails if no prompt was raised.
                await StartTests.Until(() => page.Approvals.Gate.IsOpen || posting.IsCompleted, () => editor.Refusal);
                var prompt = Assert.IsType<ApprovalPromptViewModel>(page.Approvals.Gate.Prompt);
                if (approve)
                {
                    prompt.Continue();
                    prompt.SelectedUser = prompt.Users.Single(user => user.Uid == owner);
                    prompt.Password = "correct-horse-9";
                    prompt.Approve();
                }
                else prompt.Cancel();
                await StartTests.Until(() => posting.IsCompleted);
                Assert.Equal(approve ? AdjustmentPostResult.Posted : AdjustmentPostResult.Refused, await posting);
                if (!approve) Assert.Equal("A second person must approve this adjustment.", editor.Refusal);
            }
            Assert.Equal(7m, host.StockPositions.At(soap, floor, host.StockedProducts.Find(soap)!.Value.BaseUnit).TotalQuantity.ToDecimal());
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A storekeeper's open count, which has no way into the bulk-edit grid, shows no blank button for it.</summary>
    [AvaloniaFact]
    public async Task A_storekeepers_open_count_shows_no_blank_button()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Shan Biryani Masala 50g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(150m, host.BaseCurrency), UnitCode = "piece" });
            var keeper = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(), new NewUser { Username = "nadeem", DisplayName = "Nadeem Abbas" }, "7243".AsMemory());
            host.UserRoles.Assign(keeper.UserUid!.Value, ShippedRoles.StorekeeperUid);
            host.Permissions.SignIn(keeper.UserUid.Value);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockCounts));
            window.Content = shown.Last();
            var page = (StockCountsPageViewModel)((Control)window.Content).DataContext!;
            page.BeginNew();
            // A full count that includes zero stock puts the one product on the sheet even though
            // it has no stock.
            page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)TalroVia.Application.Inventory.CountScopeKind.Full);
            page.IncludeZeroStock = true;
            await page.OpenAsync();
            await StartTests.Until(() => page.Lines.Count == 1, () => page.NewRefusal);
            window.UpdateLayout();
            // The import button must show its label, and no visible button may have empty text as
            // its content.
            Assert.Contains(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<Button>(), button => button.IsEffectivelyVisible && Equals(button.Content, page.ImportLabel));
            Assert.DoesNotContain(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<Button>(), button => button.IsEffectivelyVisible && Equals(button.Content, string.Empty));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The counts list keeps its columns after coming back from a count: a fit while the list is hidden measures nothing true.</summary>
    [AvaloniaFact]
    public async Task The_counts_list_keeps_its_columns_after_coming_back_from_a_count()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "National Karahi Masala 100g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(170m, host.BaseCurrency), UnitCode = "piece" });
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockCounts));
            window.Content = shown.Last();
            var page = (StockCountsPageViewModel)((Control)window.Content).DataContext!;
            List<double> widths = [];
            // SettleAsync gives background work ten rounds of a short delay, the queued UI jobs
            // and a layout pass, so column fitting has finished before widths are read.
            async Task SettleAsync()
            {
                for (int pass = 0; pass < 10; pass++)
                {
                    await Task.Delay(50);
                    Dispatcher.UIThread.RunJobs();
                    window.UpdateLayout();
                }
            }
            // The test opens a count and goes back twice, recording the leading column width of
            // the first table after each time; both widths must match.
            for (int count = 0; count < 2; count++)
            {
                page.BeginNew();
                page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)TalroVia.Application.Inventory.CountScopeKind.Full);
                page.IncludeZeroStock = true;
                await page.OpenAsync();
                await SettleAsync();
                page.Back();
                await SettleAsync();
                // The width is read from the column widths the table's row panel holds for the
                // first BrarivanTable in the window.
                widths.Add(BrarivanTableRowPanel.GetColumnWidths(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<BrarivanTable>().First())!.Leading(0));
            }
            Assert.Equal(widths[0], widths[1]);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A draft transfer's value follows a line's changed quantity, as its left-at-the-source figure does.</summary>
    [AvaloniaFact]
    public async Task A_draft_transfers_value_follows_a_lines_changed_quantity()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, room = Guid.NewGuid();
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = room, BranchUid = host.BranchUid, Name = "Gulberg Branch" });
            // Cost 70 a piece is the figure the transfer's value is counted from.
            Guid tea = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Tapal Danedar 190g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(95m, host.BaseCurrency), CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(70m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            var piece = host.StockedProducts.Find(tea)!.Value.BaseUnit;
            await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
                [new(tea, TalroVia.Core.Quantities.Quantity.FromDecimal(20m, piece))]));
            var draft = await host.CreateTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewTransferDocument(floor, room,
                TalroVia.Domain.Inventory.TransferOrigin.Source, null, null, [new TalroVia.Domain.Inventory.TransferLineRequest(tea, TalroVia.Core.Quantities.Quantity.FromDecimal(5m, piece))]));
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockTransfers));
            window.Content = shown.Last();
            window.UpdateLayout();
            var page = (TransfersPageViewModel)((Control)window.Content).DataContext!;
            await StartTests.Until(() => page.IsListShowing);
            Assert.True(page.OpenTransfer(draft.Result.TransferUid));
            // 5 pieces at cost 70 give 350.00; changing the line to 12 must give 12 × 70 = 840.00.
            Assert.Contains("350.00", page.Document!.SummaryValue);
            page.Document.Lines[0].QuantityText = "12";
            Assert.Contains("840.00", page.Document.SummaryValue);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A finished count sits in Review alone: the Counting tab holds only the counts still being counted.</summary>
    [AvaloniaFact]
    public async Task A_finished_count_sits_in_one_tab()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Olpers Milk 1L",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(290m, host.BaseCurrency), UnitCode = "piece" });
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockCounts));
            window.Content = shown.Last();
            var page = (StockCountsPageViewModel)((Control)window.Content).DataContext!;
            for (int count = 0; count < 2; count++)
            {
                page.BeginNew();
                page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)TalroVia.Application.Inventory.CountScopeKind.Full);
                page.IncludeZeroStock = true;
                await page.OpenAsync();
                await StartTests.Until(() => page.Lines.Count == 1, () => page.NewRefusal);
                // Only the second count is finished: its one line is entered as 4, recorded and
                // finished. The first count is left open.
                if (count == 1)
                {
                    page.Lines[0].Entry = "4";
                    Assert.True(page.Record(page.Lines[0]));
                    await page.FinishAsync();
                }
                page.Back();
            }
            await page.LoadAsync();
            // The chip figures read 2, 1, 1, 0, 0: the two counts in all, and one count on each of
            // two other chips.
            Assert.Equal(["2", "1", "1", "0", "0"], page.Chips.Select(chip => chip.Count));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A count typed on the page's last line, a serial product's, is kept when Tab leaves it.</summary>
    [AvaloniaFact]
    public async Task A_count_typed_on_the_last_line_is_kept_when_Tab_leaves_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Lipton Yellow Label 95g",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(260m, host.BaseCurrency), UnitCode = "piece" });
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Nokia 105 Phone",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(6500m, host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode });
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.StockCounts));
            window.Content = shown.Last();
            var page = (StockCountsPageViewModel)((Control)window.Content).DataContext!;
            page.BeginNew();
            page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)TalroVia.Application.Inventory.CountScopeKind.Full);
            page.IncludeZeroStock = true;
            await page.OpenAsync();
            // Two products give two lines on the page; the serial phone's line is the second and
            // last.
            await StartTests.Until(() => page.PageLines.Count == 2, () => page.NewRefusal);
            window.UpdateLayout();
            var last = page.PageLines[1];
            var box = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<ValidatedTextBox>().Single(each => ReferenceEquals(each.DataContext, last));
            last.Entry = "1";
            // A Tab KeyDown is raised straight on that line's box, with no focus change. The typed
            // count must reach the stored sheet through that alone.
            box.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Tab, Source = box });
            Assert.Equal(1m, host.StockCounts.Find(page.OpenSheetUid)!.Sheet.Single(line => line.ProductUid == last.ProductUid).Counted?.ToDecimal());
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The "already in stock" card on Add units closes on its × and on Escape, and leaves the line to be corrected.</summary>
    [AvaloniaFact]
    public async Task The_already_in_stock_card_closes_on_its_close_and_on_Escape_and_leaves_the_line()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid phone = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Zentel Z9 128GB",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(54000m, host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode })).Result.ProductUid;
            // ZT9A0001 is registered first, so pasting the same code on Add units finds it already
            // in stock, and that line needs a decision.
            var intake = await host.Serials.Register.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Inventory.SerialIntake(Guid.NewGuid(), host.Locations.ListOf(host.BranchUid).First().Uid,
                [new TalroVia.Application.Inventory.DeviceIntakeRow(phone, [new TalroVia.Domain.Inventory.DeviceCode("ZT9A0001", TalroVia.Domain.Inventory.DeviceCodeKind.SerialNumber)])],
                Reason: TalroVia.Domain.Inventory.MovementReason.OpeningStock));
            Assert.True(intake.Result!.Registered);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.ProductsDevices));
            window.Content = shown.Last();
            window.UpdateLayout();
            var page = (SerialNumbersPageViewModel)((Control)window.Content).DataContext!;
            page.BeginAdd(phone);
            await StartTests.Until(() => page.Add.AllGroups.Count == 1);
            var group = page.Add.AllGroups[0];
            // Modes[1] is the mode that gives the group its Paste box, which is used next.
            page.Add.SelectedMode = page.Add.Modes[1];
            group.Paste!.Text = "ZT9A0001";
            await group.Paste.CheckAsync();
            await StartTests.Until(() => group.Paste.Lines.Count == 1 && group.Paste.Lines[0].NeedsDecision);
            // The first pass closes the card with its ✕ button and the second with Escape from
            // inside it. Either way the card must close, and the line must still need a decision.
            foreach (bool escape in new[] { false, true })
            {
                page.Add.DecideLine(group.Paste.Lines[0], group.Paste);
                window.UpdateLayout();
                var card = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<DeviceConflictPanel>().Single(panel => panel.IsEffectivelyVisible);
                var close = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(card).OfType<Button>().First(button => Equals(button.Content, "✕"));
                if (escape)
                {
                    // Escape is raised on the focused element, so the test first waits until the
                    // card holds focus.
                    await StartTests.Until(() => window.FocusManager?.GetFocusedElement() is Avalonia.Visual focused && Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(card, focused));
                    ((Control)window.FocusManager!.GetFocusedElement()!).RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Escape });
                }
                else close.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                Assert.False(page.Add.IsConflictOpen);
                Assert.True(group.Paste.Lines[0].NeedsDecision);
            }
            // The card's key 1 removes the line, as its Remove row says.
            page.Add.DecideLine(group.Paste.Lines[0], group.Paste);
            window.UpdateLayout();
            // The wait ends when focus is inside the card, so the D1 key raised on the focused
            // element reaches the card.
            await StartTests.Until(() => window.FocusManager?.GetFocusedElement() is Avalonia.Visual focused
                && Avalonia.VisualTree.VisualExtensions.GetVisualAncestors(focused).OfType<DeviceConflictPanel>().Any());
            ((Control)window.FocusManager!.GetFocusedElement()!).RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.D1 });
            await StartTests.Until(() => !page.Add.IsConflictOpen && group.Paste.Lines.Count == 0);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Orders → Returns opens a return taken without a receipt as store credit, one line damaged, with its lines, refund and customer.</summary>
    [AvaloniaFact]
    public async Task A_return_without_a_receipt_opens_on_the_returns_page()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var actor = host.Permissions.BeginActionAs();
            // Three business settings: money back without a receipt, store credit allowed, and no
            // check that the goods were sold here.
            foreach (var (setting, value) in new[] { (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptMode.Id, TalroVia.Application.Settings.SettingValue.FromText("money_back")),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsAllowStoreCredit.Id, TalroVia.Application.Settings.SettingValue.FromFlag(true)),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptSoldCheck.Id, TalroVia.Application.Settings.SettingValue.FromFlag(false)) })
                await host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(setting, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
            var lines = new List<TalroVia.Application.Sales.NoReceiptLine>();
            foreach (var (name, price, reason) in new[] { ("Zr Mango Nectar 1L", 340m, "Changed mind"), ("Zr Dish Liquid 500ml", 185m, "Damaged or leaking") })
            {
                var price4 = TalroVia.Core.Monetary.Money.FromDecimal(price, host.BaseCurrency);
                // Each product's cost is half its price.
                Guid product = (await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct { Name = name, Price = price4, CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(price / 2, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
                lines.Add(new(product, TalroVia.Core.Quantities.Quantity.FromDecimal(1m, host.StockedProducts.Find(product)!.Value.BaseUnit), price4, reason));
            }
            Guid omar = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Omar Sheikh", Phone = "03218700444" })).Result.Uid;
            // The return is taken straight through the host's returns service with a new
            // idempotency key, not through the till.
            var taken = await host.Returns.TakeWithoutInvoice.InvokeAsync(actor, new TalroVia.Application.Sales.NoInvoiceReturn(lines, omar, null) { IdempotencyKey = Guid.NewGuid() }, TestContext.Current.CancellationToken);
            Assert.Equal(TalroVia.Application.Sales.ReturnVerdict.Recorded, taken.Result.Verdict);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.Returns));
            var returns = Assert.IsType<ReturnsHistoryViewModel>(shown[^1].DataContext);
            await returns.LoadAsync();
            await returns.OpenAsync(taken.Result.Document!.Uid);
            Assert.Equal(string.Empty, returns.Notice);
            Assert.True(returns.Detail!.IsWithoutReceipt);
            Assert.Equal(2, returns.Detail.Lines.Count);
            // The two lines come to 340 + 185 = 525.00.
            Assert.Contains("525.00", returns.Detail.Total, StringComparison.Ordinal);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Escape on the till's "Return / Find the sale", with the cursor in its search box, goes back to the cart as Back to cart does.</summary>
    [AvaloniaFact]
    public async Task Escape_on_the_tills_return_goes_back_to_the_cart()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            await SignInAtTheWindowAsync(host, region);
            var counter = (SalesViewModel)region.Current!.DataContext!;
            counter.RequestCommand(TalroVia.Application.Sales.SalesCommand.StartReturn);
            await StartTests.Until(() => counter.IsReturnFlowOpen);
            window.UpdateLayout();
            // The wait lasts until focus is inside the ReturnSearchBox scan field and the till no
            // longer discards keystrokes, so Escape is handled rather than dropped.
            await StartTests.Until(() => window.FocusManager?.GetFocusedElement() is Avalonia.Visual focused
                && Avalonia.VisualTree.VisualExtensions.GetVisualAncestors(focused).OfType<ScanField>().Any(box => box.Name == "ReturnSearchBox") && !counter.ShouldDiscardKeystroke());
            PressAt(window, Avalonia.Input.Key.Escape, Avalonia.Input.PhysicalKey.Escape, Avalonia.Input.RawInputModifiers.None);
            Assert.False(counter.IsReturnFlowOpen);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
    /// <summary>A no-receipt return to store credit, sent twice with one key, records one return and replays it.</summary>
    [AvaloniaFact]
    public async Task A_no_receipt_return_sent_twice_with_one_key_is_replayed()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (actor, ask) = await NoReceiptStoreCreditAsync(host);
            // The very same request, with its one idempotency key, is sent twice; the second call
            // must report Replayed and the first call's document.
            var first = await host.Returns.TakeWithoutInvoice.InvokeAsync(actor, ask, TestContext.Current.CancellationToken);
            var again = await host.Returns.TakeWithoutInvoice.InvokeAsync(actor, ask, TestContext.Current.CancellationToken);
            Assert.True(again.Result.Replayed);
            Assert.Equal(first.Result.Document!.Uid, again.Result.Document!.Uid);
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A no-receipt return to store credit leaves no interrupted return behind it at the next start.</summary>
    [AvaloniaFact]
    public async Task A_no_receipt_return_to_store_credit_is_not_interrupted_at_the_next_start()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (actor, ask) = await NoReceiptStoreCreditAsync(host);
            Assert.Equal(TalroVia.Application.Sales.ReturnVerdict.Recorded, (await host.Returns.TakeWithoutInvoice.InvokeAsync(actor, ask, TestContext.Current.CancellationToken)).Result.Verdict);
            // The host and launch are disposed and the same folder is launched again, so the
            // second start reads what the first left behind.
            host.Dispose();
            launch.Dispose();
            (_, launch, host) = await StartTests.LaunchAsync(folder);
            // RecoverySummary lists the sales the new start found interrupted, and the
            // store-credit return must not be among them.
            Assert.Empty(launch.RecoverySummary!.InterruptedSales);
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Seeds a shop that gives money back without a receipt, allows store credit and skips the
    /// sold-here check. It adds a tea at 260 and a customer, then returns the owner's actor with a
    /// one-line store-credit return that carries a new idempotency key. The return itself is not
    /// sent.
    /// </summary>
    private static async Task<(UserActor, TalroVia.Application.Sales.NoInvoiceReturn)> NoReceiptStoreCreditAsync(ApplicationHost host)
    {
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var actor = host.Permissions.BeginActionAs();
        foreach (var (setting, value) in new[] { (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptMode.Id, TalroVia.Application.Settings.SettingValue.FromText("money_back")),
            (TalroVia.Application.Settings.SettingsCatalog.ReturnsAllowStoreCredit.Id, TalroVia.Application.Settings.SettingValue.FromFlag(true)),
            (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptSoldCheck.Id, TalroVia.Application.Settings.SettingValue.FromFlag(false)) })
            await host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(setting, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
        var price = TalroVia.Core.Monetary.Money.FromDecimal(260m, host.BaseCurrency);
        Guid tea = (await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct { Name = "Zq Green Tea 250g", Price = price, CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(150m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
        Guid noor = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Noor Ali", Phone = "03005551212" })).Result.Uid;
        return (actor, new([new(tea, TalroVia.Core.Quantities.Quantity.FromDecimal(1m, host.StockedProducts.Find(tea)!.Value.BaseUnit), price, "Changed mind")],
            noor, null, TalroVia.Application.Sales.RefundMode.StoreCredit) { IdempotencyKey = Guid.NewGuid() });
    }

    /// <summary>A return without a receipt whose approval is cancelled says once, not twice, that it was not taken.</summary>
    [AvaloniaFact]
    public async Task A_refused_return_without_a_receipt_says_so_once()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var actor = host.Permissions.BeginActionAs();
            foreach (var (setting, value) in new[] { (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptMode.Id, TalroVia.Application.Settings.SettingValue.FromText("money_back")),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptLimitPerReturn.Id, TalroVia.Application.Settings.SettingValue.FromNumber(2_000_000)),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptSoldCheck.Id, TalroVia.Application.Settings.SettingValue.FromFlag(false)) })
                await host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(setting, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
            await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct { Name = "Zn Rose Petal Jam 450g", Price = TalroVia.Core.Monetary.Money.FromDecimal(650m, host.BaseCurrency),
                CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(410m, host.BaseCurrency), UnitCode = "piece" });
            await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Hina Durrani", Phone = "03457702219" });
            // 650 is over the 200 limit, so the return needs approval; cancelled, it is not taken.
            var (window, counter, flow, _) = await ReviewWithoutReceiptAsync(host, "Rose", null, "Hina");
            // The helper stops at the approval prompt that this return needs; cancelling it must
            // make the flow show its notice and stop being busy.
            counter.ApprovalPrompt!.Cancel();
            await StartTests.Until(() => flow.HasNotice && !flow.IsBusy);
            window.UpdateLayout();
            // Assert.Single over the visible text blocks fails if the refusal shows twice or not
            // at all.
            Assert.Single(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<TextBlock>(),
                text => text.IsEffectivelyVisible && text.Text == "The return was not taken: it needs approval, and none was given.");
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A no-receipt return after one written off is judged on what is really left of the sale.</summary>
    [AvaloniaFact]
    public async Task A_return_without_a_receipt_counts_one_written_off_against_what_was_sold()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var actor = host.Permissions.BeginActionAs();
            foreach (var (setting, value) in new[] { (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptMode.Id, TalroVia.Application.Settings.SettingValue.FromText("money_back")),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsAllowStoreCredit.Id, TalroVia.Application.Settings.SettingValue.FromFlag(true)),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptLimitPerReturn.Id, TalroVia.Application.Settings.SettingValue.FromNumber(200_000_000)),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptSoldCheck.Id, TalroVia.Application.Settings.SettingValue.FromFlag(true)) })
                await host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(setting, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
            // Gram and kilogram are seeded so the daal can be sold and returned by the kilogram.
            new TalroVia.Application.Catalog.UnitSeeder(host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("gram")!, TalroVia.Domain.Catalog.ShippedUnits.ByCode("kilogram")!]);
            var price = TalroVia.Core.Monetary.Money.FromDecimal(310m, host.BaseCurrency);
            Guid daal = (await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct { Name = "Loose Masoor Daal", Price = price,
                CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(255m, host.BaseCurrency), UnitCode = "kilogram" })).Result.ProductUid;
            Guid rubina = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Rubina Shafiq", Phone = "03127776543" })).Result.Uid;
            var kilogram = host.StockedProducts.Find(daal)!.Value.ProductUnit!;
            // Of makes a quantity in the daal's kilogram unit.
            TalroVia.Core.Quantities.Quantity Of(decimal count) => TalroVia.Core.Quantities.Quantity.FromDecimal(count, kilogram);
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid;
            await host.Adjustments.InvokeAsync(actor, new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
                [new TalroVia.Domain.Inventory.AdjustmentLineRequest(daal, Of(5m))]));
            // Three kilograms are sold; one comes back without a receipt, written off, and one with its receipt, back on the shelf: one is left.
            TalroVia.Domain.Sales.CartLineInput line = new() { Id = 1L, ProductUid = daal, ProductName = "Loose Masoor Daal", UnitPrice = price, Quantity = Of(3m) };
            // The cart is calculated without round-off, paid in full and finalised at the floor.
            // This gives the sale that the receipted return below refers to.
            var cart = TalroVia.Domain.Sales.CartCalculator.Recalculate([line], host.BaseCurrency, default, TalroVia.Core.Monetary.RoundOffPolicy.None, default, default);
            var payment = (await host.PaymentOpen.InvokeAsync(actor, new TalroVia.Application.Payments.OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            Guid sale = (await host.SaleFinalisation.FinaliseAsync(new TalroVia.Application.Sales.SaleDraft
            {
                Lines = [new TalroVia.Application.Sales.SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = floor, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value)).DocumentUid;
            // One kilogram comes back without a receipt as store credit, and one with the receipt
            // against the sale's first line; both must be recorded.
            Assert.Equal(TalroVia.Application.Sales.ReturnVerdict.Recorded, (await host.Returns.TakeWithoutInvoice.InvokeAsync(actor, new TalroVia.Application.Sales.NoInvoiceReturn(
                [new(daal, Of(1m), price, "Expired")], rubina, null, TalroVia.Application.Sales.RefundMode.StoreCredit) { IdempotencyKey = Guid.NewGuid() })).Result.Verdict);
            var sold = host.SaleHistory.Find(sale)!.Lines[0];
            Assert.Equal(TalroVia.Application.Sales.ReturnVerdict.Recorded, (await host.Returns.Take.InvokeAsync(actor, new TalroVia.Application.Sales.NewReturn(sale,
                [new TalroVia.Application.Sales.ReturnedLine(sold.Uid, Of(1m)) { Reason = "Changed mind" }], string.Empty, string.Empty, null))).Result.Verdict);
            // The helper asks for 3 kilograms without a receipt, more than is left, and the
            // warning is read from its items view model.
            var (window, _, _, items) = await ReviewWithoutReceiptAsync(host, "Masoor", "3", "Rubina");
            // Counted in grams, the base unit: 3 kg asked for, 1 kg left.
            Assert.Contains("3000 coming back, but only 1000 sold", items.WarningText);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A carton returned without a receipt to the shelf is taken, and stock goes up by its 24 pieces at their cost.</summary>
    [AvaloniaFact]
    public async Task A_pack_returned_without_a_receipt_to_the_shelf_comes_back_as_its_pieces_at_their_cost()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            // The shop starts with 48 pieces of opening stock and the sold-here check turned off.
            var (slanty, _, floor) = await PackWithoutReceiptShopAsync(host, false, 48m);
            // hit 1 picks the second form found, the carton, with the reason Changed mind.
            var (window, counter, flow, _) = await ReviewWithoutReceiptAsync(host, "Slanty", null, "Rukhsana", "Changed mind", 1);
            flow.ChooseMethod(flow.Methods.Single(method => method.Name == "Store credit").Index);
            flow.Confirm();
            await StartTests.Until(() => counter.IsCompletionOpen || flow.HasNotice, () => flow.Notice);
            var held = host.StockPositions.At(slanty, floor, host.StockedProducts.Find(slanty)!.Value.BaseUnit);
            // 48 pieces plus the carton's 24 make 72, valued at cost 32: 72 × 32 = 2,304.
            Assert.Equal((72m, 72m * 32m), (held.TotalQuantity.ToDecimal(), held.TotalValue.ToDecimal()));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A carton written off without a receipt counts as its 24 pieces in the check that it was sold here.</summary>
    [AvaloniaFact]
    public async Task The_sold_here_check_counts_a_pack_written_off_without_a_receipt_as_its_pieces()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (slanty, rukhsana, floor) = await PackWithoutReceiptShopAsync(host, true, 48m);
            var actor = host.Permissions.BeginActionAs();
            var piece = host.StockedProducts.Find(slanty)!.Value.BaseUnit;
            var price = TalroVia.Core.Monetary.Money.FromDecimal(45m, host.BaseCurrency);
            // Thirty pieces at 45 are sold and paid in full at the floor.
            TalroVia.Domain.Sales.CartLineInput line = new() { Id = 1L, ProductUid = slanty, ProductName = "Zk Slanty Salted 22g", UnitPrice = price,
                Quantity = TalroVia.Core.Quantities.Quantity.FromDecimal(30m, piece) };
            var cart = TalroVia.Domain.Sales.CartCalculator.Recalculate([line], host.BaseCurrency, default, TalroVia.Core.Monetary.RoundOffPolicy.None, default, default);
            var payment = (await host.PaymentOpen.InvokeAsync(actor, new TalroVia.Application.Payments.OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            await host.SaleFinalisation.FinaliseAsync(new TalroVia.Application.Sales.SaleDraft
            {
                Lines = [new TalroVia.Application.Sales.SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = floor, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            // Thirty pieces are sold and a carton of them is written off at the till without a receipt: six are left.
            var (window, counter, flow, _) = await ReviewWithoutReceiptAsync(host, "Slanty", null, "Rukhsana", "Expired", 1);
            flow.ChooseMethod(flow.Methods.Single(method => method.Name == "Store credit").Index);
            flow.Confirm();
            await StartTests.Until(() => counter.IsCompletionOpen || flow.HasNotice, () => flow.Notice);
            // The review asks for 7 pieces, one more than the 6 left, and must report one
            // over-sold fact.
            var review = await host.Returns.ReviewWithoutReceipt.InvokeAsync(actor, new TalroVia.Application.Sales.NoInvoiceReturn(
                [new(slanty, TalroVia.Core.Quantities.Quantity.FromDecimal(7m, piece), price, "Changed mind")], rukhsana, null, TalroVia.Application.Sales.RefundMode.StoreCredit));
            var over = Assert.Single(review.Result.Facts!.OverSold);
            // Base quantities here count a piece as 1,000,000, so 7 pieces read 7,000,000 and 6
            // read 6,000,000.
            Assert.Equal((7_000_000L, 6_000_000L), (over.RequestedBase, over.AvailableBase));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A seeded shop that gives money back without a receipt (checking it was sold here when <paramref name="soldCheck"/>), with Zk Slanty
    /// Salted 22g sold by the piece at 45 (cost 32) in a carton of 24 at 1,020, <paramref name="opening"/> pieces of it on the shop floor, and Rukhsana Malik.</summary>
    private static async Task<(Guid Product, Guid Customer, Guid Floor)> PackWithoutReceiptShopAsync(ApplicationHost host, bool soldCheck, decimal opening)
    {
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var actor = host.Permissions.BeginActionAs();
        foreach (var (setting, value) in new[] { (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptMode.Id, TalroVia.Application.Settings.SettingValue.FromText("money_back")),
            (TalroVia.Application.Settings.SettingsCatalog.ReturnsAllowStoreCredit.Id, TalroVia.Application.Settings.SettingValue.FromFlag(true)),
            (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptLimitPerReturn.Id, TalroVia.Application.Settings.SettingValue.FromNumber(200_000_000)),
            (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptSoldCheck.Id, TalroVia.Application.Settings.SettingValue.FromFlag(soldCheck)) })
            await host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(setting, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
        new TalroVia.Application.Catalog.UnitSeeder(host.Units).Seed();
        Guid slanty = (await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct { Name = "Zk Slanty Salted 22g", Price = TalroVia.Core.Monetary.Money.FromDecimal(45m, host.BaseCurrency),
            CostPrice = TalroVia.Core.Monetary.Money.FromDecimal(32m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
        // One pack level ties a carton of 24 pieces to the product at 1,020.
        host.PackLevels.Save([new TalroVia.Domain.Catalog.PackLevel(Guid.NewGuid(), slanty, "carton", 24, TalroVia.Core.Monetary.Money.FromDecimal(1020m, host.BaseCurrency), null, true, true, false, false, false, 1)]);
        Guid rukhsana = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Rukhsana Malik", Phone = "03451237795" })).Result.Uid;
        Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid;
        await host.Adjustments.InvokeAsync(actor, new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
            [new TalroVia.Domain.Inventory.AdjustmentLineRequest(slanty, TalroVia.Core.Quantities.Quantity.FromDecimal(opening, host.StockedProducts.Find(slanty)!.Value.BaseUnit))]));
        return (slanty, rukhsana, floor);
    }

    /// <summary>Signs in at the composed window and asks at the till for a return without a receipt of the product found by
    /// <paramref name="search"/> (its form at <paramref name="hit"/>), in the quantity given (one if none), for the reason given (the first if none), for the customer found by
    /// <paramref name="customer"/>, up to its approval, or its refund when none is needed.</summary>
    private static async Task<(ShellWindow, SalesViewModel, ReturnFlowViewModel, NoReceiptItemsViewModel)> ReviewWithoutReceiptAsync(
        ApplicationHost host, string search, string? quantity, string customer, string? reason = null, int hit = 0)
    {
        ShellViewModel shell = host.ComposeShell();
        shell.ApplyPermissions(host.Permissions);
        ShellWindow window = new(shell);
        host.ComposeStartupScreen(window.ShowScreen);
        window.Show();
        PageHost region = window.FindControl<PageHost>("ContentRegion")!;
        await SignInAtTheWindowAsync(host, region);
        var counter = (SalesViewModel)region.Current!.DataContext!;
        counter.RequestCommand(TalroVia.Application.Sales.SalesCommand.StartReturn);
        await StartTests.Until(() => counter.IsReturnFlowOpen);
        ReturnFlowViewModel flow = counter.ReturnFlow!;
        flow.BeginNoReceipt();
        NoReceiptItemsViewModel items = flow.NoReceipt!;
        items.SearchTerm = search;
        items.SearchNow();
        // The wait needs more hits than the index, so hit is a valid position when AddAt is
        // called.
        await StartTests.Until(() => items.Hits.Count > hit);
        items.AddAt(hit);
        await StartTests.Until(() => items.Rows.Count == 1);
        // When the reason picker opens, the first reason is chosen if none is named; otherwise the
        // reason is looked up by name in the offered options.
        if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(reason is null ? 0 : flow.ReasonOptions.ToList().FindIndex(option => option.Name == reason));
        if (quantity is not null)
        {
            // The quantity is edited only once the added row can be edited, and ApplyEdit must
            // accept the text.
            await StartTests.Until(() => items.CanEditFocused);
            items.EditQuantity();
            items.EditText = quantity;
            Assert.True(items.ApplyEdit());
        }

        items.ChooseCustomer();
        await StartTests.Until(() => counter.IsCustomerPickerOpen);
        counter.CustomerSearchTerm = customer;
        // The customer search must match exactly one customer, who is then chosen.
        await StartTests.Until(() => counter.CustomerMatches.Count == 1);
        counter.ChooseCustomer(counter.CustomerMatches[0]);
        await StartTests.Until(() => items.CanReview);
        items.Review();
        // Returns at the approval prompt when one is needed; otherwise it returns at the settle
        // step, where the refund is chosen.
        await StartTests.Until(() => counter.IsApprovalOpen || flow.IsSettleStep);
        return (window, counter, flow, items);
    }

    /// <summary>A Categories page kept by the page cache and shown again still saves a new category.</summary>
    [AvaloniaFact]
    public async Task A_categories_page_shown_again_from_the_cache_still_saves_a_category()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // Only Categories is allowed in the page cache, so a later visit can give back the
            // same page object.
            host.PageCaching = PageCachePolicy.Allowing(NavigationDestination.ProductsCategories);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            PageHost region = window.FindControl<PageHost>("ContentRegion")!;
            await SignInAtTheWindowAsync(host, region);
            shell.NavigateTo(NavigationDestination.ProductsCategories);
            await StartTests.Until(() => region.Current is Categories.CategoriesPageView);
            Control page = region.Current!;
            var categories = (Categories.CategoriesPageViewModel)page.DataContext!;
            await StartTests.Until(() => !categories.IsBusy);
            shell.NavigateTo(NavigationDestination.MoneyAccounts);
            // A page other than Categories in the region shows that the move to Accounts took
            // place.
            await StartTests.Until(() => region.Current is not null && region.Current != page);
            shell.NavigateTo(NavigationDestination.ProductsCategories);
            // region.Current == page proves the cached page came back, not a new one, before a
            // category is added through it.
            await StartTests.Until(() => region.Current == page && !categories.IsBusy);
            categories.BeginNewCategory();
            categories.EditName = "Spices";
            await categories.SaveCategoryAsync();
            Assert.Contains(categories.Categories, row => row.Name == "Spices");
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A scanned code whose other digit forms name a product's piece and its carton lists both, the carton as a pack the cashier can pick.</summary>
    [AvaloniaFact]
    public async Task A_code_whose_other_forms_name_a_piece_and_its_carton_lists_both()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (slanty, _, _) = await PackWithoutReceiptShopAsync(host, false, 48m);
            Guid carton = host.PackLevels.ForProduct(slanty, false).Single().Uid;
            // The piece's code is stored with one leading zero before the 12 digits looked up, and
            // the carton's code with two.
            host.Barcodes.Add(new TalroVia.Domain.Catalog.BarcodeAssignment("0036000291452", slanty, TalroVia.Domain.Catalog.BarcodeSymbology.Ean13));
            host.Barcodes.Add(new TalroVia.Domain.Catalog.BarcodeAssignment("00036000291452", slanty, TalroVia.Domain.Catalog.BarcodeSymbology.Other, 1, carton));
            // Looking up the 12-digit form finds both stored forms, so the outcome must be
            // Several.
            var found = await host.GtinFormLookup.InvokeAsync(host.Permissions.BeginActionAs(), "036000291452");
            Assert.Equal(TalroVia.Application.Catalog.GtinFormOutcome.Several, found.Result.Outcome);
            // The hits' pack level uids, in order, must be null for the piece and then the
            // carton's uid.
            Assert.Equal(new Guid?[] { null, carton }, found.Result.Products!.Select(hit => hit.Pack?.LevelUid).Order().ToArray());
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
