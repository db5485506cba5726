using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The side column of the list, split and tiles layouts: the chosen customer, the item just added (when the layout shows it
/// there), the ladder of figures and the total, read from the display's <see cref="CustomerDisplayViewModel"/>.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class CdSide : UserControl
{
    /// <summary>A real customer TV: the just-added card steps its sizes up.</summary>
    public static readonly StyledProperty<bool> RoomyProperty =
        AvaloniaProperty.Register<CdSide, bool>(nameof(Roomy));

    public CdSide()
    {
        var just = new CdJustCard();
        just.Bind(IsVisibleProperty, new Binding(nameof(CustomerDisplayViewModel.ShowJustInSide)));
        just.Bind(CdJustCard.RoomyProperty, new Binding(nameof(Roomy)) { Source = this });

        // The chosen customer's name, when the settings show it.
        var customer = new TextBlock { Classes = { "cd-body2" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        customer.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayViewModel.CustomerText)));
        customer.Bind(IsVisibleProperty, new Binding(nameof(CustomerDisplayViewModel.HasCustomer)));

        var ladder = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CustomerDisplayFigure>((_, _) =>
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var label = new TextBlock { Classes = { "cd-body2" } };
                label.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayFigure.Label)));
                var value = new TextBlock { Classes = { "cd-body", "cd-right" } };
                value.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayFigure.Value)));
                Grid.SetColumn(value, 1);
                row.Children.Add(label);
                row.Children.Add(value);
                return row;
            }),
        };
        ladder.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(CustomerDisplayViewModel.SideLadder)));

        var totalLabel = new TextBlock { Classes = { "cd-cap" } };
        totalLabel.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayViewModel.TotalLabel)));
        var total = new CdAmountText { Classes = { "cd-heavy" }, HorizontalAlignment = HorizontalAlignment.Right };
        total.Bind(CdAmountText.AmountProperty, new Binding(nameof(CustomerDisplayViewModel.TotalAmount)));
        total.Bind(TextBlock.FontSizeProperty, this.GetResourceObservable("CdItem"));

        Content = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(16, 0, 0, 0),
            Children = { customer, just, ladder, totalLabel, total },
        };
    }

    public bool Roomy { get => GetValue(RoomyProperty); set => SetValue(RoomyProperty, value); }
}
