/*
 * Builds one clickable row for a paste line, binding its visuals to properties of whatever data
 * context the row receives. Pressing a row passes its line object to the view model as the
 * selected paste line. A status column overlays three icons whose visibility follows the IsOk,
 * IsWrong and NeedsDecision flags. A middle text column and a right-aligned detail column complete
 * the row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Avalonia.Internals;
using FluentIcons.Common;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class DeviceGroupView : UserControl
{
    private void OnPasteLinePressed(object? sender, PointerPressedEventArgs e)
    {
        // Pressing a row does nothing unless the view's context is an ECRViewModel and the pressed
        // border carries an ECRPasteLine.
        if (DataContext is not ECRViewModel vm || sender is not Border { DataContext: ECRPasteLine line }) return;
        vm.SelectedPasteLine = line;
    }

    private Control BuildPasteLineRow()
    {
        var row = new Border
        {
            Padding = new Thickness(12, 0, 12, 0),
            MinHeight = 36,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        row.BindClass("paste-wrong", new Binding("IsWrong"), null);
        row.BindClass("paste-decide", new Binding("NeedsDecision"), null);
        // The brush comes from a resource observable, so it updates when the resource changes
        // instead of being read once.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtleBrush"));
        // Direct plus Bubble lets presses that land on the child text blocks bubble up to this
        // border, which then arrives as the sender.
        row.AddHandler(PointerPressedEvent, OnPasteLinePressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        // Status and detail columns size to their content, and the middle text takes the remaining
        // width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        row.Child = grid;

        // A Panel stacks its children in the same spot, so which icon shows depends only on the
        // bound flags.
        var status = new Panel
        {
            Width = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 0);
        status.Children.Add(CreateStatusIcon(Symbol.CheckmarkCircle, "IsOk"));
        status.Children.Add(CreateStatusIcon(Symbol.DismissCircle, "IsWrong"));
        status.Children.Add(CreateStatusIcon(Symbol.QuestionCircle, "NeedsDecision"));
        grid.Children.Add(status);

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            FontFeatures = new FontFeatureCollection { FontFeature.Parse("+tnum") },
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        grid.Children.Add(text);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("device-small");
        grid.Children.Add(detail);

        return row;
    }

    private static SymbolIcon CreateStatusIcon(Symbol symbol, string visibleWhen)
    {
        var icon = new SymbolIcon { Symbol = symbol };
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        icon.Bind(GenericIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        return icon;
    }
}
