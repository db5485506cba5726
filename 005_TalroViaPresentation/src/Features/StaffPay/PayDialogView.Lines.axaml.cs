/*
 * Builds in code the visual for one pay line in the dialog's list: a bordered grid with a label
 * box, a currency amount box, a remove button and a deduction check box. Each value binds two-way
 * to the line item's own Label, Amount and IsDeduction, while captions and accessible names come
 * from the list's DataContext through ListBinding. Finished edits go to OnLineLostFocus and
 * removal to OnRemoveLine.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Avalonia.Internals;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

public sealed partial class PayDialogView : UserControl
{
    /// <summary>
    /// An item's DataContext is the line itself, so shared text is reached from the nearest
    /// ItemsControl ancestor; "Text.RemoveLine" becomes "DataContext.Text.RemoveLine" read on that
    /// list.
    /// </summary>
    private static Binding ListBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };

    /// <summary>
    /// The label and amount boxes are registered in the given scope so they can be found by name
    /// within each built line.
    /// </summary>
    private Control BuildLine(INameScope scope)
    {
        var border = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Resource observables re-apply the radius and brushes whenever those resources change,
        // such as on a theme switch.
        border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("BrarivanRadiusControl"));
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceMutedBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtleBrush"));
        border.BorderThickness = new Thickness(1);

        // The label takes the remaining width, the amount a fixed 140, and the button its own
        // size. The second row holds the deduction box spanning all three columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        border.Child = grid;

        var labelBox = new TextBox { Name = "LineLabelBox" };
        grid.Children.Add(labelBox);
        scope.Register("LineLabelBox", labelBox);
        Grid.SetColumn(labelBox, 0);
        labelBox.Bind(TextBox.TextProperty, new Binding("Label") { Mode = BindingMode.TwoWay });
        Capitalise.SetWords(labelBox, true);
        labelBox.Bind(TextBox.PlaceholderTextProperty, ListBinding("Text.LinePlaceholder"));
        labelBox.Bind(AutomationProperties.NameProperty, ListBinding("Text.LineLabelName"));
        labelBox.LostFocus += OnLineLostFocus;

        var amountBox = new AffixBox { Name = "LineAmountBox" };
        grid.Children.Add(amountBox);
        scope.Register("LineAmountBox", amountBox);
        Grid.SetColumn(amountBox, 1);
        amountBox.Kind = InputKind.Currency;
        amountBox.Bind(AffixBox.TextProperty, new Binding("Amount") { Mode = BindingMode.TwoWay });
        amountBox.Bind(AffixBox.BoxNameProperty, ListBinding("Text.LineAmountName"));
        // Fixed left-to-right so the digits and currency affixes keep their order in a
        // right-to-left layout.
        amountBox.FlowDirection = FlowDirection.LeftToRight;
        amountBox.LostFocus += OnLineLostFocus;

        var removeButton = new Button();
        grid.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("icon");
        removeButton.Click += OnRemoveLine;
        removeButton.Bind(AutomationProperties.NameProperty, ListBinding("Text.RemoveLine"));
        removeButton.Bind(ToolTip.TipProperty, ListBinding("Text.RemoveLine"));
        var removeIcon = new SymbolIcon { Symbol = Symbol.Delete };
        removeButton.Content = removeIcon;
        removeIcon.Bind(GenericIcon.FontSizeProperty, removeIcon.GetResourceObservable("BrarivanIconInline"));

        var deductionBox = new CheckBox();
        grid.Children.Add(deductionBox);
        Grid.SetRow(deductionBox, 1);
        Grid.SetColumnSpan(deductionBox, 3);
        deductionBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDeduction") { Mode = BindingMode.TwoWay });
        deductionBox.Bind(ContentControl.ContentProperty, ListBinding("Text.DeductionLabel"));
        // Toggling the check box goes through the same handler as leaving a text box, so it counts
        // as a finished edit.
        deductionBox.IsCheckedChanged += OnLineLostFocus;

        return border;
    }
}
