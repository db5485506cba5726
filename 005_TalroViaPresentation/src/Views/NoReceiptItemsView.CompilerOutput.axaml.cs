/*
 * Builds one clickable, selectable entry as a tree of controls. The outer Border carries state
 * classes, a Tag, an accessible name and a pointer-press handler, and it wraps a two-column Grid
 * with two stacked text lines on the left and one text on the right. CreateContext runs first to
 * make the shared context, pulling the hosting NoReceiptItemsView out of the service provider.
 * Build_1 then passes that context through every step, using its parent stack for resource lookup
 * and its target-property slot for each markup extension. Each element is opened with BeginInit,
 * attached to its parent, configured, and closed with EndInit in reverse order of opening.
 */
namespace TalroVia.Presentation.Views
{
    using System;
    using System.ComponentModel;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Markup.Xaml;
    using CompiledAvaloniaXaml;
    
    
    public sealed partial class NoReceiptItemsView : Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_278
        {
            /// <summary>
            /// Returns the finished Border. The root provider goes to CreateContext, and whatever
            /// root view it resolves there is the instance the press handler below is bound to.
            /// </summary>
            public static object Build_1(System.IServiceProvider root)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> context = TalroVia.Presentation.Views.NoReceiptItemsView.XamlClosure_278.CreateContext(root);
                // The Border is both the intermediate root held by the context and the object
                // returned at the end. Extensions resolved further down can therefore reach the
                // top of the tree while it is still being built.
                context.IntermediateRoot = new Avalonia.Controls.Border();
                object instance0_0inst = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(instance0_0inst)).BeginInit();
                Avalonia.Controls.Border instance0_0inst_cast = ((Avalonia.Controls.Border)(instance0_0inst));
                // This push is the first on the parent stack and is popped last, just before the
                // Border's EndInit. Every nested element therefore has the Border beneath it on
                // the stack while its extensions are resolved.
                context.PushParent(instance0_0inst_cast);
                object parent0_0inst = instance0_0inst;
                Avalonia.Controls.Border instance1_0inst = instance0_0inst_cast;
                ((Avalonia.StyledElement)(instance1_0inst)).Classes.Add("nr-hit");
                Avalonia.Controls.Border instance1_0inst_cast = instance1_0inst;
                // The selected class follows a data-context property reached through dhrg. When
                // the bound value is true the Border gains the "selected" class, and when it is
                // false the class is removed, so styles keyed on that class switch with the data.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value0_1inst = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.dhrg(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> controlBindingContext0_1inst = context;
                // A class binding has no AvaloniaProperty to name, so the target is given in the
                // string form "class:selected". Like every target set below, it is cleared to null
                // right after ProvideValue so it cannot carry over into the next extension.
                context.ProvideTargetProperty = "class:selected";
                Avalonia.Data.CompiledBinding controlValue0_1inst = value0_1inst.ProvideValue(((System.IServiceProvider)(controlBindingContext0_1inst)));
                context.ProvideTargetProperty = null;
                Avalonia.Data.BindingBase bindingValue0_1inst = controlValue0_1inst;
                Avalonia.StyledElementExtensions.BindClass(((Avalonia.StyledElement)(instance1_0inst_cast)), "selected", bindingValue0_1inst, null);
                Avalonia.Controls.Border instance2_0inst = instance1_0inst_cast;
                // Tag gets its own binding through dhrj, a different path from the selected class,
                // the accessible name and the text lines.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value0_2inst = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.dhrj(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> controlBindingContext0_2inst = context;
                context.ProvideTargetProperty = ((Avalonia.StyledProperty<object>)(Avalonia.Controls.Control.TagProperty));
                Avalonia.Data.CompiledBinding controlValue0_2inst = value0_2inst.ProvideValue(((System.IServiceProvider)(controlBindingContext0_2inst)));
                context.ProvideTargetProperty = null;
                // The binding built for Tag is handed to dpdh together with the Border, after the
                // target property has already been reset.
                CompiledAvaloniaXaml.XamlDynamicSetters.dpdh(instance2_0inst, controlValue0_2inst);
                ((Avalonia.Interactivity.Interactive)(instance2_0inst)).AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, new System.EventHandler<Avalonia.Input.PointerPressedEventArgs>(context.RootObject.OnHitPressed), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
                // The press handler was added to the Border just above with Direct and Bubble
                // routing and handledEventsToo false. A press on either text line bubbles up to
                // OnHitPressed on the root view unless a child has already marked the event
                // handled. That handler is taken from context.RootObject, so CreateContext must
                // have found the root view.
                Avalonia.Controls.Border instance3_0inst = instance2_0inst;
                Avalonia.AttachedProperty<string> property0_3inst = Avalonia.Automation.AutomationProperties.NameProperty;
                // The accessible name uses the same dhrm path as the top text line below.
                // Assistive technologies therefore read the same string that the entry shows on
                // its first line.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value0_3inst = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.dhrm(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext0_3inst = context;
                context.ProvideTargetProperty = Avalonia.Automation.AutomationProperties.NameProperty;
                Avalonia.Data.CompiledBinding value0_3inst_cast = value0_3inst.ProvideValue(((System.IServiceProvider)(bindingContext0_3inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance3_0inst)).Bind(property0_3inst, value0_3inst_cast);
                Avalonia.Controls.Border instance40_0inst = instance3_0inst;
                // The Grid becomes the Border's single Child. A Decorator holds only one child, so
                // this is the whole content of the entry.
                Avalonia.Controls.Grid instance4_0inst = new Avalonia.Controls.Grid();
                Avalonia.Controls.Grid instance0_4inst = instance4_0inst;
                ((System.ComponentModel.ISupportInitialize)(instance4_0inst)).BeginInit();
                ((Avalonia.Controls.Decorator)(instance40_0inst)).Child = instance4_0inst;
                Avalonia.Controls.Grid instance5_0inst = instance0_4inst;
                Avalonia.Controls.Grid instance0_5inst = instance5_0inst;
                // Pushed so that the StackPanel and the right-hand text resolve their extensions
                // with the Grid as the nearest parent. It is popped just before the Grid's
                // EndInit.
                context.PushParent(instance0_5inst);
                Avalonia.Controls.Grid instance1_5inst = instance0_5inst;
                Avalonia.Controls.Grid instance2_5inst = instance0_5inst;
                // Two columns: the star column takes the remaining width, and the auto column is
                // sized to its content. Example: with a Border 300 wide and right text measuring
                // 60, ColumnSpacing 16 leaves the left column 300 − 60 − 16 = 224, and the
                // trimming on the left texts cuts whatever does not fit.
                Avalonia.Controls.ColumnDefinitions value0_5inst = new Avalonia.Controls.ColumnDefinitions();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(value0_5inst)).Capacity = 2;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(value0_5inst)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(value0_5inst)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(0, Avalonia.Controls.GridUnitType.Auto)));
                instance2_5inst.ColumnDefinitions = value0_5inst;
                instance1_5inst.ColumnSpacing = 16;
                Avalonia.Controls.Controls panel0_5inst = ((Avalonia.Controls.Panel)(instance1_5inst)).Children;
                // The left column holds a vertical StackPanel. Spacing 1 leaves one unit between
                // its two lines.
                Avalonia.Controls.StackPanel instance6_0inst = new Avalonia.Controls.StackPanel();
                Avalonia.Controls.StackPanel instance0_6inst = instance6_0inst;
                ((System.ComponentModel.ISupportInitialize)(instance6_0inst)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(panel0_5inst)).Add(instance6_0inst);
                Avalonia.Controls.StackPanel instance7_0inst = instance0_6inst;
                Avalonia.Controls.StackPanel instance0_7inst = instance7_0inst;
                context.PushParent(instance0_7inst);
                Avalonia.Controls.Grid.SetColumn(instance0_7inst, 0);
                instance0_7inst.Orientation = Avalonia.Layout.Orientation.Vertical;
                instance0_7inst.Spacing = 1;
                Avalonia.Controls.StackPanel instance1_7inst = instance0_7inst;
                Avalonia.Controls.StackPanel instance2_7inst = instance0_7inst;
                Avalonia.Controls.Controls panel0_7inst = ((Avalonia.Controls.Panel)(instance0_7inst)).Children;
                // Each child is added to its panel right after BeginInit and before any of its
                // properties are set. It is therefore already in the tree when its bindings and
                // dynamic resources are attached.
                Avalonia.Controls.TextBlock instance8_0inst = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock instance0_8inst = instance8_0inst;
                ((System.ComponentModel.ISupportInitialize)(instance8_0inst)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(panel0_7inst)).Add(instance8_0inst);
                Avalonia.Controls.TextBlock instance0_8inst_cast = instance0_8inst;
                Avalonia.Controls.TextBlock instance1_8inst = instance0_8inst_cast;
                context.PushParent(instance1_8inst);
                Avalonia.Controls.TextBlock instance8_8inst = instance1_8inst;
                Avalonia.StyledProperty<string> property0_8inst = Avalonia.Controls.TextBlock.TextProperty;
                // The top line's text comes from the dhrm path, the same one that feeds the
                // Border's accessible name.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value0_8inst = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.dhrm(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext0_8inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding value0_8inst_cast = value0_8inst.ProvideValue(((System.IServiceProvider)(bindingContext0_8inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance8_8inst)).Bind(property0_8inst, value0_8inst_cast);
                Avalonia.Controls.TextBlock instance9_8inst = instance1_8inst;
                Avalonia.StyledProperty<double> property1_9inst = Avalonia.Controls.TextBlock.FontSizeProperty;
                // The font size comes from the resource key BrarivanFontBodyLarge as a dynamic
                // resource, so the size follows that resource if it changes at run time. The
                // lookup starts from the parent stack pushed above.
                Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension value1_9inst = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BrarivanFontBodyLarge");
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext1_9inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.FontSizeProperty;
                Avalonia.Data.BindingBase value1_9inst_cast = value1_9inst.ProvideValue(((System.IServiceProvider)(bindingContext1_9inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance9_8inst)).Bind(property1_9inst, value1_9inst_cast);
                // SemiBold with CharacterEllipsis trimming means an overlong value ends in an
                // ellipsis inside the star column instead of running into the right-hand text.
                instance1_8inst.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                instance1_8inst.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
                // This pop matches the push for the first TextBlock and comes before its EndInit.
                // Unbalanced pushes would leave later elements resolving against the wrong parent.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance0_8inst_cast)).EndInit();
                Avalonia.Controls.Controls panel10_7inst = ((Avalonia.Controls.Panel)(instance2_7inst)).Children;
                Avalonia.Controls.TextBlock instance80_7inst = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock instance9_7inst = instance80_7inst;
                ((System.ComponentModel.ISupportInitialize)(instance80_7inst)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(panel10_7inst)).Add(instance80_7inst);
                Avalonia.Controls.TextBlock instance10_7inst = instance9_7inst;
                // The local instance1_8inst is reused, first for the second text line and later
                // for the right-hand text. From here on it refers to the new TextBlock, not the
                // first one.
                instance1_8inst = instance10_7inst;
                context.PushParent(instance1_8inst);
                Avalonia.Controls.TextBlock instance100_7inst = instance1_8inst;
                Avalonia.StyledProperty<string> property2_10inst = Avalonia.Controls.TextBlock.TextProperty;
                // The second line binds to the dhrp path. Its caption-sized font and its
                // BrarivanText2Brush foreground are both dynamic resources, and it is trimmed with
                // an ellipsis like the first line.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value2_10inst = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.dhrp(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext2_10inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding value2_10inst_cast = value2_10inst.ProvideValue(((System.IServiceProvider)(bindingContext2_10inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance100_7inst)).Bind(property2_10inst, value2_10inst_cast);
                Avalonia.Controls.TextBlock instance11_10inst = instance1_8inst;
                Avalonia.StyledProperty<double> property3_11inst = Avalonia.Controls.TextBlock.FontSizeProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension value3_11inst = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BrarivanFontCaption");
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext3_11inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.FontSizeProperty;
                Avalonia.Data.BindingBase value3_11inst_cast = value3_11inst.ProvideValue(((System.IServiceProvider)(bindingContext3_11inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance11_10inst)).Bind(property3_11inst, value3_11inst_cast);
                Avalonia.Controls.TextBlock instance12_10inst = instance1_8inst;
                Avalonia.StyledProperty<Avalonia.Media.IBrush> property4_12inst = Avalonia.Controls.TextBlock.ForegroundProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension value4_12inst = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BrarivanText2Brush");
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext4_12inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                Avalonia.Data.BindingBase value4_12inst_cast = value4_12inst.ProvideValue(((System.IServiceProvider)(bindingContext4_12inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance12_10inst)).Bind(property4_12inst, value4_12inst_cast);
                instance1_8inst.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance10_7inst)).EndInit();
                // Closes the StackPanel, only after both of its text lines have finished their own
                // EndInit.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance7_0inst)).EndInit();
                Avalonia.Controls.Controls panel20_5inst = ((Avalonia.Controls.Panel)(instance1_5inst)).Children;
                // The right-hand text is a direct child of the Grid, not of the StackPanel.
                Avalonia.Controls.TextBlock instance13_5inst = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock instance10_5inst = instance13_5inst;
                ((System.ComponentModel.ISupportInitialize)(instance13_5inst)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(panel20_5inst)).Add(instance13_5inst);
                Avalonia.Controls.TextBlock instance20_5inst = instance10_5inst;
                instance1_8inst = instance20_5inst;
                context.PushParent(instance1_8inst);
                // Column 1 is the auto column, so this text is measured at full width first and
                // the left stack gets what remains.
                Avalonia.Controls.Grid.SetColumn(instance1_8inst, 1);
                Avalonia.Controls.TextBlock instance13_8inst = instance1_8inst;
                Avalonia.StyledProperty<string> property5_13inst = Avalonia.Controls.TextBlock.TextProperty;
                // Binds to the dhrs path, with the same body-large size and SemiBold weight as the
                // top line.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value5_13inst = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.dhrs(), new System.Func<System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext5_13inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding value5_13inst_cast = value5_13inst.ProvideValue(((System.IServiceProvider)(bindingContext5_13inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance13_8inst)).Bind(property5_13inst, value5_13inst_cast);
                Avalonia.Controls.TextBlock instance14_13inst = instance1_8inst;
                Avalonia.StyledProperty<double> property6_14inst = Avalonia.Controls.TextBlock.FontSizeProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension value6_14inst = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BrarivanFontBodyLarge");
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> bindingContext6_14inst = context;
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.FontSizeProperty;
                Avalonia.Data.BindingBase value6_14inst_cast = value6_14inst.ProvideValue(((System.IServiceProvider)(bindingContext6_14inst)));
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(instance14_13inst)).Bind(property6_14inst, value6_14inst_cast);
                instance1_8inst.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                // A fixed LeftToRight FlowDirection keeps this text's characters in left-to-right
                // order even if an ancestor sets right-to-left. Center alignment places it
                // vertically against the two-line stack.
                instance1_8inst.FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
                instance1_8inst.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance20_5inst)).EndInit();
                // Closes the Grid, after both the StackPanel and the right-hand text have ended
                // initialization.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance5_0inst)).EndInit();
                // Closes the Border last, which balances every PushParent made above, before the
                // Border is returned.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(parent0_0inst)).EndInit();
                return instance0_0inst;
            }
            
            /// <summary>
            /// Creates the context Build_1 uses. It holds the parent provider, an object array with
            /// the ejl Singleton, and the resource path of the view's markup file as the base for
            /// resource lookups.
            /// </summary>
            public static CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> CreateContext(System.IServiceProvider parentServiceProvider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView> newContext = new CompiledAvaloniaXaml.XamlIlContext.Context<TalroVia.Presentation.Views.NoReceiptItemsView>(parentServiceProvider, new object[] {
                            CompiledAvaloniaXaml.dxm.ejl.Singleton}, "avares://TalroVia.Presentation/Views/NoReceiptItemsView.axaml");
                // Build_1 binds its press handler to RootObject, so the provider must yield an
                // IRootObjectProvider whose root is the view. A null provider, or one without that
                // service, leaves RootObject unassigned.
                if ((parentServiceProvider != null))
                {
                    object rootObjectProvider = parentServiceProvider.GetService(typeof(Avalonia.Markup.Xaml.IRootObjectProvider));
                    if ((rootObjectProvider != null))
                    {
                        object rootObject = ((Avalonia.Markup.Xaml.IRootObjectProvider)(rootObjectProvider)).RootObject;
                        // The hard cast throws InvalidCastException if the root is any other type.
                        // A null root passes the cast and is stored as null.
                        newContext.RootObject = ((TalroVia.Presentation.Views.NoReceiptItemsView)(rootObject));
                    }
                }
                // The context is returned as built, with RootObject set only when a root provider
                // was found.
                return newContext;
            }
        }
    }
}
