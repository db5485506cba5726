using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The orders dashboard as the shell opens it: it loads the day, and its sales figure drills into the sales history.</summary>
public sealed class OrdersDashboardTests
{
    [AvaloniaFact]
    public async Task The_loaded_dashboard_shows_the_day_and_its_sales_figure_opens_the_sales_history()
    {
        var (folder, launch, bound) = await StartTests.LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            host.Prepare();
            StartTests.SignInOwner(host);

            List<Control> shown = [];
            host.ComposeStartupScreen(shown.Add);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            shown.Clear();
            shell.NavigateTo(NavigationDestination.OrdersDashboard);
            OrdersDashboardView page = Assert.IsType<OrdersDashboardView>(Assert.Single(shown));
            OrdersDashboardViewModel dashboard = (OrdersDashboardViewModel)page.DataContext!;
            Window window = new() { Width = 1280, Height = 800, Content = page };
            window.Show();
            for (int wait = 0; wait < 100 && !dashboard.ShowFigures; wait++)
            {
                await Task.Delay(50);
                Dispatcher.UIThread.RunJobs();
            }

            Assert.True(dashboard.ShowFigures);
            StatTile count = page.FindControl<StatTile>("CountTile")!;
            Assert.Equal((dashboard.Words["count"], dashboard.CountText), (count.Label, count.Text));
            page.FindControl<StatTile>("SalesTile")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.IsType<SalesHistoryView>(shown.Last());
            window.Close();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
