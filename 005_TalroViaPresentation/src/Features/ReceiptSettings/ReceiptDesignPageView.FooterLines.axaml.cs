using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings
{
    /// <summary>
    /// The receipt designer page: how the printed sale slip looks.
    /// </summary>
    public sealed partial class ReceiptDesignPageView : UserControl
    {
        private const Symbol RemoveFooterSymbol = Symbol.Dismiss;

        /// <summary>
        /// One footer line row: the line's text, its hint, its alignment and a
        /// button that removes it.
        /// </summary>
        private Control BuildFooterLineRow()
        {
            // The text box takes the star column and gets all leftover width; hint, alignment and
            // remove size to their content.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var text = new TextBox();
            Grid.SetColumn(text, 0);
            text.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
            // The box has no visible label, so screen readers rely on this name.
            text.Bind(AutomationProperties.NameProperty, FromPage("Labels.FooterLineName"));
            row.Children.Add(text);

            var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(hint, 1);
            hint.Classes.Add("hint");
            hint.Bind(TextBlock.TextProperty, new Binding("LengthHint"));
            row.Children.Add(hint);

            var alignment = new ComboBox { MinWidth = 132 };
            Grid.SetColumn(alignment, 2);
            alignment.Bind(ItemsControl.ItemsSourceProperty, new Binding("AlignmentOptions"));
            // Selection is by position, so AlignmentIndex only means something while
            // AlignmentOptions keeps the same order.
            alignment.Bind(ComboBox.SelectedIndexProperty, new Binding("AlignmentIndex") { Mode = BindingMode.TwoWay });
            // Enablement comes from the page, not the line, so switching alignment off affects
            // every row at once while each row keeps its own AlignmentIndex.
            alignment.Bind(IsEnabledProperty, FromPage("CanAlignFooter"));
            alignment.Bind(AutomationProperties.NameProperty, FromPage("Labels.FooterAlignmentName"));
            row.Children.Add(alignment);

            var remove = new Button
            {
                Content = new SymbolIcon { Symbol = RemoveFooterSymbol }
            };
            Grid.SetColumn(remove, 3);
            remove.Classes.Add("quiet");
            // One shared handler serves every row.
            remove.Click += OnRemoveFooter;
            remove.Bind(AutomationProperties.NameProperty, FromPage("Labels.RemoveFooterName"));
            row.Children.Add(remove);

            return row;
        }

        /// <summary>
        /// Row controls inherit the footer line as their DataContext, so page-level values are
        /// reached through the nearest UserControl ancestor's DataContext. If the row ever sits
        /// inside another UserControl, that nearer control is the one found.
        /// </summary>
        private static Binding FromPage(string path) => new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }

    /// <summary>
    /// One selectable option as the combos see it: Value for the save, Name
    /// for the row, Line/IsYours for what the card previews. Records give
    /// value equality, which the combos need to select by it.
    /// </summary>
    [EditionFeature(Feature.Facilities)]
    public sealed record ReceiptOptionChoice(
        int Value,
        string Name,
        string Line = "",
        bool IsYours = false)
    {
        public bool ShowsYours => IsYours;
    }

    /// <summary>One font the dropdown offers.</summary>
    [EditionFeature(Feature.Facilities)]
    public sealed record ReceiptFontChoice(int Value, string Name, FontFamily Face);
}
