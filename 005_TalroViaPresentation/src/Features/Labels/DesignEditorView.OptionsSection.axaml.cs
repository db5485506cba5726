/*
 * Builds the design editor's options section in code: a header with a group title and a help line,
 * a row of tick cards, and a segmented mode selector. Every binding is a bare path with no source,
 * so all values come from the DataContext the returned panel inherits where it is placed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace TalroVia.Presentation.Features.Labels
{
    public sealed partial class DesignEditorView : UserControl
    {
        /// <summary>
        /// Returns a new, unattached tree on each call, so each caller gets its own controls.
        /// </summary>
        private static StackPanel BuildOptionsSection()
        {
            var root = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var header = new StackPanel();
            root.Children.Add(header);
            header.Orientation = Orientation.Horizontal;
            header.Spacing = 8;

            var groupTitle = new TextBlock();
            header.Children.Add(groupTitle);
            groupTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            groupTitle.Classes.Add("dz-group");

            var requiredHelp = new TextBlock();
            header.Children.Add(requiredHelp);
            requiredHelp.Bind(TextBlock.TextProperty, new Binding("RequiredHelp"));
            requiredHelp.Classes.Add("dz-line");
            // The help line shows only while RequiredInTemplate is true.
            requiredHelp.Bind(Visual.IsVisibleProperty, new Binding("RequiredInTemplate"));
            requiredHelp.VerticalAlignment = VerticalAlignment.Center;

            var ticks = new ItemsControl();
            root.Children.Add(ticks);
            ticks.Bind(ItemsControl.ItemsSourceProperty, new Binding("Ticks"));
            ticks.ItemsPanel = new FuncTemplate<Panel?>(BuildTicksPanel);
            // The template lambda discards its parameters, so each card gets its values from the
            // TickRowViewModel it receives as DataContext.
            ticks.ItemTemplate = new FuncDataTemplate<TickRowViewModel>((_, _) => BuildTickCard());

            var modeList = new ListBox();
            root.Children.Add(modeList);
            modeList.Classes.Add("segmented");
            modeList.Classes.Add("dz-seg");
            modeList.Margin = new Thickness(0, 6, 0, 0);
            modeList.Bind(Visual.IsVisibleProperty, new Binding("ShowModeToggle"));
            modeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options.Items"));
            // TwoWay binding means picking a segment writes the choice back to
            // Options.SelectedItem.
            modeList.Bind(ListBox.SelectedItemProperty, new Binding("Options.SelectedItem") { Mode = BindingMode.TwoWay });
            modeList.Bind(InputElement.IsEnabledProperty, new Binding("Options.IsEnabled"));
            modeList.Bind(AutomationProperties.NameProperty, new Binding("Options.ListLabel"));
            // Each DesignChoice row likewise binds through its DataContext.
            modeList.ItemTemplate = new FuncDataTemplate<DesignChoice>((_, _) => BuildChoiceItem());

            return root;
        }
    }
}
