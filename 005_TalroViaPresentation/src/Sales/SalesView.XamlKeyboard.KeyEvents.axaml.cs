using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Avalonia.Internals;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView
{
    /// <summary>Builds one record row: an avatar glyph on the leading side, title and subtitle as
    /// content, and a keycap hint on the trailing side that shows only when the record has one.</summary>
    private static RecordRow BuildRecordRow()
    {
        var row = new RecordRow();
        // Screen readers get the row's name from the record's AccessibleName, not from the visible
        // title and subtitle.
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var glyph = new SymbolIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Classes.Add("action-glyph");
        glyph.Bind(SymbolIcon.SymbolProperty, new Binding("Glyph"));
        // The icon size follows the BrarivanIconControl resource, so a theme change resizes the
        // glyph without rebuilding the row.
        glyph.Bind(GenericIcon.FontSizeProperty, glyph.GetResourceObservable("BrarivanIconControl"));
        var avatar = new Border { Child = glyph };
        avatar.Classes.Add("record-avatar");
        row.Leading = avatar;

        var keycapText = new TextBlock { FontWeight = FontWeight.SemiBold };
        keycapText.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
        // The keycap foreground tracks the BrarivanText3Brush resource, so it follows theme
        // switches.
        keycapText.Bind(TextBlock.ForegroundProperty, keycapText.GetResourceObservable("BrarivanText3Brush"));
        var keycap = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = keycapText,
        };
        keycap.Classes.Add("keycap");
        // Without this binding, a record with no shortcut would still show an empty keycap frame.
        keycap.Bind(Visual.IsVisibleProperty, new Binding("HasShortcut"));
        row.Trailing = keycap;

        // The title never wraps; a long title ends in an ellipsis, which keeps every row one line
        // high.
        var title = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("record-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Classes.Add("record-subtitle");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(title);
        content.Children.Add(subtitle);
        row.Content = content;

        return row;
    }
}
