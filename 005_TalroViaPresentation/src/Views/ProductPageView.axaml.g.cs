#pragma warning disable 1591

namespace TalroVia.Presentation.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;
    
    
    /// <summary>
    /// ProductPageView
    /// </summary>
    public sealed partial class ProductPageView : UserControl {
        
        private partial class ItemTemplates {
            
            private static BindingBase CreateBinding(IServiceProvider serviceProvider, IPropertyInfo property) {
                var path = new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
            }
            
            public static object BuildLiveRow(IServiceProvider serviceProvider) {
                var row = new Border();
                row.Classes.Add("live-row");
                StyledElementExtensions.BindClass(row, "live-rule", CreateBinding(serviceProvider, XamlIlHelpers.IsRuleLine()), null);
                
                var grid = new Grid();
                row.Child = grid;
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                };
                grid.ColumnSpacing = 12d;
                
                var label = new TextBlock();
                grid.Children.Add(label);
                label.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.LineLabel()));
                label.Classes.Add("live-label");
                StyledElementExtensions.BindClass(label, "live-strong", CreateBinding(serviceProvider, XamlIlHelpers.IsStrongLine()), null);
                label.TextWrapping = TextWrapping.Wrap;
                label.VerticalAlignment = VerticalAlignment.Center;
                
                var value = new TextBlock();
                grid.Children.Add(value);
                Grid.SetColumn(value, 1);
                value.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.LineValue()));
                value.Classes.Add("live-value");
                value.Classes.Add("figure");
                StyledElementExtensions.BindClass(value, "live-strong", CreateBinding(serviceProvider, XamlIlHelpers.IsStrongLine()), null);
                value.VerticalAlignment = VerticalAlignment.Center;
                
                return row;
            }
            
            public static object BuildSpacedHorizontalPanel(IServiceProvider serviceProvider) {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
                return panel;
            }
            
            public static object BuildStatusPill(IServiceProvider serviceProvider) {
                var pill = new StatusPill();
                pill.Bind(StatusPill.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.StatusText()));
                pill.Bind(StatusPill.ToneProperty, CreateBinding(serviceProvider, XamlIlHelpers.StatusToneValue()));
                pill.VerticalAlignment = VerticalAlignment.Center;
                return pill;
            }
            
            public static object BuildErrorLink(IServiceProvider serviceProvider) {
                var root = (ProductPageView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
                var button = new Button();
                button.Classes.Add("link");
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.Bind(ContentControl.ContentProperty, CreateBinding(serviceProvider, XamlIlHelpers.ErrorText()));
                button.Bind(Control.TagProperty, CreateBinding(serviceProvider, XamlIlHelpers.ErrorTag()));
                button.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.OnErrorLine), RoutingStrategies.Bubble | RoutingStrategies.Direct, false);
                return button;
            }
            
            public static object BuildNameWithHint(IServiceProvider serviceProvider) {
                var panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 8d;
                
                var name = new TextBlock();
                panel.Children.Add(name);
                name.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.ItemName()));
                name.FontWeight = FontWeight.SemiBold;
                
                var hint = new TextBlock();
                panel.Children.Add(hint);
                hint.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.ItemHint()));
                hint.Classes.Add("hint");
                
                return panel;
            }
            
            public static object BuildNameText(IServiceProvider serviceProvider) {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.ItemName()));
                return text;
            }
            
            public static object BuildHorizontalPanel(IServiceProvider serviceProvider) {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }
            
            public static object BuildItemText(IServiceProvider serviceProvider) {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, XamlIlHelpers.ItemText()));
                return text;
            }
            
            public static object BuildVerticalPanel(IServiceProvider serviceProvider) {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);
                return panel;
            }
        }
    }
}

#pragma warning restore 1591
