using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace TalroVia.Presentation.Setup;

/// <summary>Setup-shell page host for the returns list &amp; return screen.</summary>
public sealed partial class ReturnsPageView : UserControl
{
    /// <summary>Card shown for one offer: highlighted when on, with a title and a sub line.</summary>
    private static readonly FuncDataTemplate<object> OfferTemplate =
        new FuncDataTemplate<object>((_, _) => BuildOfferCard());

    private static Control BuildOfferCard()
    {
        // The bindings here name no source, so Title, Subtitle and IsSelected are read from the
        // card's inherited DataContext, the offer item.
        var card = new Border();
        card.Classes.Add("offer");
        // The "on" class is added and removed as IsSelected changes, which drives the selected
        // highlight.
        card.BindClass("on", new Binding("IsSelected"), null);

        var stack = new StackPanel
        {
            Spacing = 1d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        card.Child = stack;

        var title = new TextBlock();
        title.Classes.Add("offer-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        stack.Children.Add(title);

        var sub = new TextBlock();
        sub.Classes.Add("offer-sub");
        sub.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        stack.Children.Add(sub);

        return card;
    }
}
