/*
 * Builds a status chip in code, with a separator and a button whose styling, tooltip, accessible
 * name, icon, spinner and label all come from bindings. The bindings name no source, so they
 * resolve against whatever DataContext the returned root inherits. Clicks are routed to
 * OnChipActivate.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using FluentIcons.Avalonia;
using TalroVia.Presentation.Brand;

namespace TalroVia.Presentation;

public sealed partial class ShellWindow : Window
{
    // Status chip shown in the status area: a separator followed by a clickable chip.
    private Control BuildStatusChipItem()
    {
        var root = new StackPanel { Orientation = Orientation.Horizontal };
        // The root panel's visibility hides the separator and the chip together.
        root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var pipe = new Border
        {
            Margin = new Thickness(12, 0, 12, 0)
        };
        pipe.Classes.Add("pipe");
        root.Children.Add(pipe);

        var chip = new Button();
        root.Children.Add(chip);
        chip.Classes.Add("status");
        chip.Classes.Add("chip");
        // Each flag toggles its own class on its own, so several can be present at once and the
        // styles decide which wins.
        chip.BindClass("ok", new Binding("IsGood"), null);
        chip.BindClass("dim", new Binding("IsNeutral"), null);
        chip.BindClass("info", new Binding("IsWorking"), null);
        chip.BindClass("warn", new Binding("IsWarning"), null);
        chip.BindClass("fail", new Binding("IsProblem"), null);
        // The "!" negates the binding, so the chip gets the inert class whenever CanActivate is
        // false.
        chip.BindClass("inert", new Binding("!CanActivate"), null);
        // Clearing MinHeight lets the fixed 28 height take effect even if a theme sets a larger
        // minimum.
        chip.MinHeight = 0;
        chip.Height = 28;
        chip.AddHandler(Button.ClickEvent, OnChipActivate, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        chip.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        chip.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        chip.Content = content;

        var glyph = new SymbolIcon();
        content.Children.Add(glyph);
        glyph.Classes.Add("status-glyph");
        // The glyph and the loader use separate flags, so both, one or neither may show.
        glyph.Bind(Visual.IsVisibleProperty, new Binding("IsStill"));
        glyph.Bind(SymbolIcon.SymbolProperty, new Binding("Glyph"));

        var loader = new BrandLoader
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        content.Children.Add(loader);
        loader.Bind(Visual.IsVisibleProperty, new Binding("IsSpinning"));

        var reading = new TextBlock();
        content.Children.Add(reading);
        reading.Bind(TextBlock.TextProperty, new Binding("Text"));
        // HasText controls visibility separately from Text.
        reading.Bind(Visual.IsVisibleProperty, new Binding("HasText"));
        reading.Classes.Add("status-reading");

        return root;
    }
}
