using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The Products and Inventory pages as the host composes them, signed in as the administrator, over a fresh shop.</summary>
public sealed class ProductsStockTests
{
    private sealed record Shop(string Folder, LaunchResult Launch, ApplicationHost Host, ShellViewModel Shell, List<Control> Shown, Window Window) : IDisposable
    {
        public T Open<T>(NavigationDestination destination) where T : Control
        {
            Shown.Clear();
            Assert.True(Shell.NavigateTo(destination), destination.ToString());
            Window.Content = Assert.Single(Shown);
            Window.UpdateLayout();
            return Assert.IsType<T>(Shown[0]);
        }

        public async Task<Guid> AddProductAsync(string name)
        {
            var created = await Host.Catalog.Create.InvokeAsync(Host.Permissions.BeginActionAs(),
                new NewProduct { Name = name, Price = Money.FromDecimal(100m, Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457" });
            return created.Result.ProductUid;
        }

        public void Dispose()
        {
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            Launch.Dispose();
            Directory.Delete(Folder, recursive: true);
        }
    }

    private static async Task<Shop> OpenShopAsync()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
        host.Prepare();
        Assert.Equal(UsernameVerdict.Valid, Username.TryCreate("owner", out Username name));
        Guid owner = Guid.NewGuid();
        host.Users.Add(new User { Uid = owner, Username = name, BranchUid = host.BranchUid, IsAdministrator = true, Status = UserStatus.Active, DisplayName = "Owner" });
        host.UserRoles.Assign(owner, ShippedRoles.AdministratorUid);
        host.Permissions.SignIn(owner);
        // The shop's first stock location, as its location settings would add it.
        host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = Guid.NewGuid(), BranchUid = host.BranchUid, Name = "Shop floor" });
        List<Control> shown = [];
        host.ComposeStartupScreen(shown.Add);
        ShellViewModel shell = host.ComposeShell();
        shell.ApplyPermissions(host.Permissions);
        Window window = new() { Width = 1400, Height = 900 };
        window.Show();
        return new Shop(folder, launch, host, shell, shown, window);
    }

    private static async Task Until(Func<bool> done, Func<string>? why = null)
    {
        for (int wait = 0; wait < 100 && !done(); wait++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(done(), why?.Invoke());
    }

    [AvaloniaFact]
    public async Task The_products_entry_of_the_menu_opens_the_product_list()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Basmati Rice 5kg");

        var page = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(page.DataContext);
        await Until(() => model.List.Rows.Any(row => row.ProductUid == product), () => model.List.Refusal + "|" + model.List.Rows.Count);
    }

    [AvaloniaFact]
    public async Task A_damage_adjustment_lowers_the_stock_and_its_void_restores_it()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Cooking Oil 1L");
        // The adjustments' numbering, as Setup → Numbering keeps it.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockAdjustment, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "ADJ-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        var page = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        await Until(() => page.ShowsTable || page.IsEmptyShop);

        async Task<decimal> OnHandAsync()
        {
            var line = Assert.IsType<AdjustmentLineViewModel>(await page.BeginNew().AddProductAsync(product));
            await page.BackToListAsync();
            return line.Facts.OnHand.ToDecimal();
        }

        async Task PostAsync(MovementReason reason, string quantity, string note)
        {
            var editor = page.BeginNew();
            editor.Reason = editor.Reasons.First(choice => choice.Reason == reason);
            editor.Note = note;
            var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
            line.QuantityText = quantity;
            Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
            Assert.True(page.IsDocument);
        }

        await PostAsync(MovementReason.OpeningStock, "10", "First count");
        await PostAsync(MovementReason.Damage, "2", "Dropped from the shelf");
        Assert.Equal(8m, await OnHandAsync());
        Assert.True(await page.OpenDocumentAsync(page.Rows[0].Uid));
        page.BeginVoid();
        page.VoidNote = "Entered by mistake";
        Assert.True(page.ContinueVoid());
        Assert.Equal(AdjustmentVoidVerdict.Applied, await page.ConfirmVoidAsync());
        Assert.True(page.HasReversedBy);
        Assert.Equal(10m, await OnHandAsync());
    }
    [AvaloniaFact]
    public async Task A_product_given_a_reorder_level_above_its_stock_is_listed_for_reorder()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Sugar 1kg");
        var page = Assert.IsType<ReorderPageViewModel>(shop.Open<ReorderPageView>(NavigationDestination.StockReorder).DataContext);
        await Until(() => page.IsNoLevels || page.HasList, () => page.Refusal);

        page.OpenLevels();
        page.Levels.AddText = "Sugar";
        await page.Levels.SearchAsync();
        page.Levels.Add(Assert.Single(page.Levels.Found));
        var row = Assert.Single(page.Levels.Rows);
        row.Minimum = "5";
        row.ReorderPoint = "10";
        row.ReorderQuantity = "20";
        Assert.True(await page.Levels.SaveAsync());

        await Until(() => page.Rows.Any(listed => listed.ProductUid == product));
        Assert.True(page.CanCreateOrders);
    }

    [AvaloniaFact]
    public async Task A_price_list_price_is_saved_with_the_bar_save_button()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Tea 950g");
        var saved = await shop.Host.CustomerAdmin.SaveGroup.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Domain.Customers.CustomerGroup(Guid.Empty, "Trade counter", string.Empty, null));
        Guid group = saved.Result.Uid;
        var view = shop.Open<TalroVia.Presentation.Features.PriceLists.PriceListsPageView>(NavigationDestination.ProductsPriceLists);
        var page = Assert.IsType<TalroVia.Presentation.Features.PriceLists.PriceListsPageViewModel>(view.DataContext);

        await page.OpenGroupAsync(group);
        await Until(() => page.Rows.Any(row => row.ProductUid == product), () => page.GridRefusal + "|" + page.Refusal + "|" + page.Notice + "|" + page.Groups.Count);
        page.Rows.First(row => row.ProductUid == product).Cell.Field.Text = "90";
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();

        var bar = view.GetVisualDescendants().OfType<PendingChangesBar>().Single();
        Assert.True(bar.IsVisible);
        var save = bar.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Save");
        Assert.True(save.IsEnabled);
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !page.HasPending);

        await page.OpenGroupAsync(group);
        await Until(() => page.Rows.Any(row => row.ProductUid == product && row.Source.SetPrice == Money.FromDecimal(90m, shop.Host.BaseCurrency)));
    }
}
