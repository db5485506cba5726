/*
 * Builds in code the item control for one colour swatch, showing either a fill or a prohibited
 * icon by HasColor, with a checkmark layer on top, and labelling it by Name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.Theme;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{

    // ----- Colour swatch item: filled swatch, "no colour" swatch and selection tick -----

    private static Control BuildColourSwatch()
    {
        // Panel children overlap in the order they are added, so the tick, added last, draws above
        // whichever swatch is showing.
        var panel = new Panel();
        panel.Bind(ToolTip.TipProperty, new Binding("Name"));
        panel.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var swatch = new Border();
        panel.Children.Add(swatch);
        swatch.Classes.Add("swatch");
        swatch.Bind(Visual.IsVisibleProperty, new Binding("HasColor"));
        // BrushKey passes through the ThemeBrushLookup converter before it becomes the background.
        swatch.Bind(Border.BackgroundProperty, new Binding("BrushKey") { Converter = ThemeBrushLookup.Instance });

        var noColour = new Border();
        panel.Children.Add(noColour);
        noColour.Classes.Add("swatch");
        noColour.Classes.Add("none");
        // Bound to the negation of HasColor, so this border and the filled one show in turn, never
        // together.
        noColour.Bind(Visual.IsVisibleProperty, new Binding("!HasColor"));

        var noColourIcon = new SymbolIcon();
        noColour.Child = noColourIcon;
        noColourIcon.Symbol = Symbol.Prohibited;
        // The resource observable keeps the icon size following BrarivanIconInline if that
        // resource changes.
        noColourIcon.Bind(FluentIcons.Avalonia.Internals.GenericIcon.FontSizeProperty,
            noColourIcon.GetResourceObservable("BrarivanIconInline"));
        noColourIcon.HorizontalAlignment = HorizontalAlignment.Center;
        noColourIcon.VerticalAlignment = VerticalAlignment.Center;

        var tick = new Border();
        panel.Children.Add(tick);
        // Nothing here binds the tick to selection; its look rests on styles for the swatch-tick
        // class.
        tick.Classes.Add("swatch-tick");

        var tickIcon = new SymbolIcon();
        tick.Child = tickIcon;
        tickIcon.Symbol = Symbol.Checkmark;
        tickIcon.HorizontalAlignment = HorizontalAlignment.Center;
        tickIcon.VerticalAlignment = VerticalAlignment.Center;

        return panel;
    }
}
