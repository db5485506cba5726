/*
 * Builds, in code, two reusable item controls for the sales view: a toolbar action button and a
 * selectable phone choice row. Neither control holds data of its own; text, enabled state,
 * CSS-like classes and Tag all come from bindings, so each control takes its values from whatever
 * item becomes its DataContext. Button clicks go to OnToolbarCommand and row presses go to
 * OnSharePhoneSelected. Font sizes and brushes are resource observables, so they follow the
 * resource values found from the control's position in the tree.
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
using FluentIcons.Common;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Sales
{
    public sealed partial class SalesView : UserControl, IPageViewLifecycle
    {
        /// <summary>
        /// Play icon used as the leading marker of each choice row.
        /// </summary>
        private const Symbol ChoiceArrowSymbol = Symbol.Play;

        /// <summary>
        /// Returns a button whose label and shortcut keycap are bound to the item's Label and
        /// Keystroke properties.
        /// </summary>
        private Control CreateToolbarActionButton()
        {
            var button = new Button
            {
                MinHeight = 38,
                Padding = new Thickness(11, 0, 11, 0)
            };
            button.Classes.Add("action");
            // The danger-ghost class follows IsDestructive from each item's DataContext, so the same
            // template serves both normal and dangerous actions.
            button.BindClass("danger-ghost", new Binding("IsDestructive"), null);
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            // The handler is added without handledEventsToo, so a Click already marked handled
            // does not reach OnToolbarCommand.
            button.AddHandler(Button.ClickEvent, OnToolbarCommand, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Screen readers get AccessibleName, which is bound separately from the visible label
            // and keycap text.
            button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };

            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // A resource observable rather than a one-time lookup keeps the size in step if the
            // resource changes later.
            label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("BrarivanFontBody"));
            content.Children.Add(label);

            // The keycap border holds the shortcut text next to the label inside the same
            // horizontal panel.
            var keycap = new Border();
            keycap.Classes.Add("keycap");
            var shortcut = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            shortcut.Bind(TextBlock.TextProperty, new Binding("Keystroke"));
            shortcut.Bind(TextBlock.ForegroundProperty, shortcut.GetResourceObservable("BrarivanText3Brush"));
            keycap.Child = shortcut;
            content.Children.Add(keycap);

            button.Content = content;
            return button;
        }

        /// <summary>
        /// Returns a row showing the item's Phone and CustomerName, with the selected class
        /// following IsSelected.
        /// </summary>
        private Control CreateSharePhoneRow()
        {
            var row = new Border
            {
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            row.Classes.Add("choice-row");
            row.BindClass("selected", new Binding("IsSelected"), null);
            // The row's index travels on Tag, so the pointer handler can read it from the row
            // without reaching into the DataContext.
            row.Bind(Control.TagProperty, new Binding("Index"));
            // Presses on the arrow or either text bubble up to this row, so the whole row is
            // clickable.
            row.AddHandler(InputElement.PointerPressedEvent, OnSharePhoneSelected, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Arrow and customer name take their natural width; the phone label gets the remaining
            // space in the middle.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 14
            };

            var arrow = new SymbolIcon
            {
                Symbol = ChoiceArrowSymbol,
                IconVariant = IconVariant.Filled,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(arrow, 0);
            arrow.Classes.Add("choice-arrow");
            arrow.Bind(SymbolIcon.FontSizeProperty, arrow.GetResourceObservable("BrarivanIconInline"));
            grid.Children.Add(arrow);

            var label = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Phone"));
            label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("BrarivanFontBodyLarge"));
            grid.Children.Add(label);

            var detail = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(detail, 2);
            detail.Bind(TextBlock.TextProperty, new Binding("CustomerName"));
            detail.Bind(TextBlock.FontSizeProperty, detail.GetResourceObservable("BrarivanFontCaption"));
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("BrarivanText3Brush"));
            grid.Children.Add(detail);

            row.Child = grid;
            return row;
        }
    }
}
