/*
 * Builds, in code rather than markup, the controls that show one sales record row, binding each
 * visual piece by property name to whatever object becomes the row's data context. The static
 * template calls the builder for every item it is asked to display, so rows never share controls,
 * and all values reach the row only through these named bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Item template for a record row: avatar initials, title with an optional
    /// pill, two subtitle lines and a balance flagged as owed or credit.
    /// </summary>
    private static readonly FuncDataTemplate<object> RecordRowTemplate =
        new((_, _) => BuildRecordRow());

    /// <summary>
    /// Places the avatar as the row's leading part, the balance as trailing, and a vertical stack
    /// of title line, subtitle and meta as the content.
    /// </summary>
    private static RecordRow BuildRecordRow()
    {
        var avatarText = new TextBlock();
        avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));

        var avatar = new Border { Child = avatarText };
        avatar.Classes.Add("record-avatar");

        // Left-to-right flow keeps the balance text in that order even inside a right-to-left
        // parent.
        var balance = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        balance.Classes.Add("record-balance");
        // With a null anchor, each class is switched on this control by its own boolean, so a row
        // can carry "owed", "credit", both or neither.
        balance.BindClass("owed", new Binding("Owed"), null);
        balance.BindClass("credit", new Binding("Credit"), null);
        // HasBalance hides the whole text block, so the owed or credit styling shows only while it
        // is true.
        balance.Bind(Visual.IsVisibleProperty, new Binding("HasBalance"));
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceText"));

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("record-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var pillText = new TextBlock();
        pillText.Classes.Add("pill-text");
        pillText.Bind(TextBlock.TextProperty, new Binding("Pill"));
        pillText.Bind(TextBlock.ForegroundProperty, new Binding("PillForeground"));

        var pill = new Border { Child = pillText };
        pill.Classes.Add("pill");
        pill.Bind(Visual.IsVisibleProperty, new Binding("HasPill"));
        pill.Bind(Border.BackgroundProperty, new Binding("PillBackground"));
        // One foreground brush colours both the pill text and the pill's border.
        pill.Bind(Border.BorderBrushProperty, new Binding("PillForeground"));

        var titleLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        titleLine.Children.Add(title);
        titleLine.Children.Add(pill);

        var subtitle = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        subtitle.Classes.Add("record-subtitle");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // A resource observable rather than a fixed brush lets the subtitle colour follow later
        // changes to that resource, such as a theme switch.
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("BrarivanText2Brush"));

        var meta = new TextBlock();
        meta.Classes.Add("record-subtitle");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
        // Meta is hidden when it is null or empty, so an item without meta text gets no extra
        // line.
        meta.Bind(Visual.IsVisibleProperty, new Binding("Meta") { Converter = StringConverters.IsNotNullOrEmpty });

        var body = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 1,
        };
        body.Children.Add(titleLine);
        body.Children.Add(subtitle);
        body.Children.Add(meta);

        return new RecordRow
        {
            Leading = avatar,
            Trailing = balance,
            Content = body,
        };
    }
}
