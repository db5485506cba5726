/*
 * Builds the shell window's notice card in code: a grid with an auto-width icon column and a
 * stretching body column that holds wrapped message text and a link-styled button. Each element's
 * content and visibility come from bindings against the card's DataContext. Presses on the card go
 * to OnToastPressed and clicks on the link go to OnToastLinkClick.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation;

public sealed partial class ShellWindow : Window
{
    /// <summary>Builds the notice card: a status icon, the message and an optional link.</summary>
    private Control BuildToastCard()
    {
        var card = new Border();
        card.Classes.Add("toast");
        // Direct plus Bubble means presses that start on the icon or the message text also reach
        // this handler.
        card.AddHandler(PointerPressedEvent, OnToastPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
        };
        card.Child = layout;

        var iconHost = new Panel { VerticalAlignment = VerticalAlignment.Top };
        // All three icons share one cell; each shows only while its flag (IsInfo, IsWarning,
        // IsDanger) is true, so at most one should be set.
        iconHost.Children.Add(CreateToastIcon(Symbol.Info, "BrarivanInfoBrush", "IsInfo"));
        iconHost.Children.Add(CreateToastIcon(Symbol.Warning, "BrarivanWarningTextBrush", "IsWarning"));
        iconHost.Children.Add(CreateToastIcon(Symbol.ErrorCircle, "BrarivanDangerTextBrush", "IsDanger"));
        layout.Children.Add(iconHost);

        var body = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the "*" column, so the body takes the width left after the icon. That gives
        // the wrapping message a finite width to wrap against.
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        var message = new TextBlock();
        // Bindings take the card's DataContext, which must expose Text, HasLink and LinkText.
        message.Bind(TextBlock.TextProperty, new Binding("Text"));
        message.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(message);

        var link = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Focusable = false,
        };
        link.Classes.Add("link");
        link.Bind(IsVisibleProperty, new Binding("HasLink"));
        // Clicks are handled here rather than by OnToastPressed, because the button handles
        // pointer presses itself.
        link.AddHandler(Button.ClickEvent, OnToastLinkClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        body.Children.Add(link);

        var linkText = new TextBlock();
        linkText.Bind(TextBlock.TextProperty, new Binding("LinkText"));
        link.Content = linkText;

        return card;
    }

    private static SymbolIcon CreateToastIcon(Symbol symbol, string brushKey, string visibilityPath)
    {
        var icon = new SymbolIcon { Symbol = symbol };
        // Binding to a resource observable rather than a one-time lookup lets the icon colour
        // update when the resource changes, for example on a theme switch.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(brushKey));
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }
}
