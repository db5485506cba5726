using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Localisation;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The sales counter as the host composes it, signed in as the administrator, over a fresh shop with one product.</summary>
public sealed class SalesCounterTests
{
    private const string Barcode = "8964000123457";

    private static async Task<(SalesView View, SalesViewModel Screen, Window Window, Action Close)> OpenCounterAsync()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        // The shop the first run sets up, with its administrator signed in.
        await StartTests.SeedShopAsync(host);
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = Barcode, Type = ProductType.NonStocked });
        var (shown, shell, window) = StartTests.OpenShell(host);
        // The shell ignores a move to the screen already selected: step away first.
        shell.NavigateTo(NavigationDestination.Customers);
        shown.Clear();
        Assert.True(shell.NavigateTo(NavigationDestination.Sales));
        SalesView view = Assert.IsType<SalesView>(Assert.Single(shown));
        window.Content = view;
        window.UpdateLayout();
        view.OnPageShown(true);
        Dispatcher.UIThread.RunJobs();
        return (view, Assert.IsType<SalesViewModel>(view.DataContext), window, () =>
        {
            window.Close();
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        });
    }


    /// <summary>Types <paramref name="code"/> into the counter's product entry and presses Enter, as a cashier or scanner does.</summary>
    private static void Enter(SalesView view, Window window, string code)
    {
        TextBox box = view.GetVisualDescendants().OfType<ProductSearchField>().Single()
            .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box");
        box.Focus();
        window.KeyTextInput(code);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_barcode_typed_into_the_product_entry_and_Enter_adds_the_line()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            Assert.Equal("Blue Widget", screen.Lines[0].Name);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Holding_a_cart_asks_on_the_confirm_card_and_parks_the_sale_once_confirmed()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.HoldSale);
            await StartTests.Until(() => screen.Confirm.IsOpen);
            window.UpdateLayout();
            Button confirm = view.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "ConfirmCardButton");
            Assert.True(confirm.IsEffectivelyVisible);
            confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => !screen.Confirm.IsOpen && screen.Lines.Count == 0);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_return_shortcut_pressed_in_the_product_entry_opens_the_return_flow()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyPress(Key.R, RawInputModifiers.Control, PhysicalKey.R, null);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Return_opens_the_return_flow_in_place_of_the_cart()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
            window.UpdateLayout();
            ReturnFlowView flow = view.GetVisualDescendants().OfType<ReturnFlowView>().Single();
            Assert.True(flow.IsEffectivelyVisible);
            Assert.False(view.FindControl<Control>("CartLayer")!.IsVisible);
            Assert.True(flow.GetVisualDescendants().OfType<ScanField>().Single(each => each.Name == "ReturnSearchBox").IsEffectivelyVisible);
        }
        finally
        {
            close();
        }
    }
    [AvaloniaFact]
    public async Task A_typed_invoice_discount_is_taken_off_and_a_cash_sale_ends_on_its_completion_until_New_sale()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
            screen.DiscountField.Text = "10";
            await screen.PerformHighlightedDiscountChoiceAsync();
            await StartTests.Until(() => !screen.TenderBillDiscountPromptOpen);
            Assert.Contains("90", screen.DominantTotals.Single().AmountText);

            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            window.UpdateLayout();
            PaymentView payment = view.GetVisualDescendants().OfType<PaymentView>().Single();
            payment.ApplyEntered();
            payment.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            window.UpdateLayout();
            Button next = view.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "NewSaleButton");
            next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => !screen.IsCompletionOpen && screen.Lines.Count == 0);
        }
        finally
        {
            close();
        }
    }
}
