/*
 * Builds the cash management view's item templates in code as static, shared data templates for
 * balance rows, account names and history rows. Each template makes fresh controls per item and
 * binds them by property name, so it works with any item exposing those names. When the data
 * context changes, the view detaches its handlers from the previous view model, attaches them to a
 * new CashManagementViewModel and then loads it. A transfer request opens a CashTransferDialog,
 * and a print request prints this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

public sealed partial class CashManagementView : UserControl
{
    /// <summary>
    /// Two-column row: the label fills the star column, while the value sits in the Auto column,
    /// right-aligned with a 120 minimum width so values line up across rows.
    /// </summary>
    private static readonly FuncDataTemplate<object> BalanceRowTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
            MinHeight = 28
        };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        // LeftToRight keeps numbers reading left to right even when the surrounding layout flows
        // right to left.
        var value = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            MinWidth = 120,
            VerticalAlignment = VerticalAlignment.Center
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        return grid;
    });

    private static readonly FuncDataTemplate<object> AccountNameTemplate = TextTemplate("Name");

    /// <summary>
    /// Source and target templates bind the same DisplayName path but are separate instances built
    /// by TextTemplate.
    /// </summary>
    private static readonly FuncDataTemplate<object> SourceAccountTemplate = TextTemplate("DisplayName");

    private static readonly FuncDataTemplate<object> TargetAccountTemplate = TextTemplate("DisplayName");

    /// <summary>
    /// Four columns: time, description, amount and running balance, with 12 units of spacing
    /// between them.
    /// </summary>
    private static readonly FuncDataTemplate<object> HistoryRowTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 3, 0, 3),
            MinHeight = 28
        };

        var time = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 70
        };
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        Grid.SetColumn(time, 0);
        grid.Children.Add(time);

        // The description takes the only star column and wraps, so long text makes the row taller
        // instead of pushing the amount columns out.
        var description = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        Grid.SetColumn(description, 1);
        grid.Children.Add(description);

        var amount = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            MinWidth = 100,
            VerticalAlignment = VerticalAlignment.Center
        };
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        Grid.SetColumn(amount, 2);
        grid.Children.Add(amount);

        var balance = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            MinWidth = 100,
            VerticalAlignment = VerticalAlignment.Center
        };
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceAfter"));
        Grid.SetColumn(balance, 3);
        grid.Children.Add(balance);

        return grid;
    });

    /// <summary>
    /// Remembers the view model whose events were attached, so the handlers can be removed from
    /// that same instance after DataContext has already changed.
    /// </summary>
    private CashManagementViewModel? _subscribedVm;

    public CashManagementView() { AvaloniaXamlLoader.Load(this); }

    protected override async void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first stops an old view model from still opening dialogs or printing through
        // this view.
        if (_subscribedVm != null)
        {
            _subscribedVm.RequestTransfer -= OnRequestTransferAsync;
            _subscribedVm.PrintRequested -= OnPrintRequested;
            _subscribedVm = null;
        }
        if (DataContext is CashManagementViewModel vm)
        {
            vm.RequestTransfer += OnRequestTransferAsync;
            _subscribedVm = vm;
            // Only a CashManagementViewModel gets the print handler, and it prints this view.
            vm.PrintRequested += OnPrintRequested;
            // Loading starts only after both handlers are attached, so events raised while loading
            // already reach this view.
            await vm.LoadAsync();
        }
    }

    private void OnPrintRequested(object? sender, System.EventArgs e) => PrintHelper.Print(this);

    private async Task OnRequestTransferAsync()
    {
        // Reads the current DataContext when the request arrives and does nothing if it is not a
        // CashManagementViewModel.
        if (DataContext is not CashManagementViewModel vm) return;
        var dlg = new CashTransferDialog();
        // The dialog is initialized from the view model and awaited before it is shown.
        await dlg.InitAsync(vm);
        Presentation.Services.DialogService.ShowDialog(this, dlg);
    }

    /// <summary>
    /// Each call returns a new template whose lambda creates a fresh TextBlock bound to the given
    /// path for every item.
    /// </summary>
    private static FuncDataTemplate<object> TextTemplate(string path) => new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    });
}
