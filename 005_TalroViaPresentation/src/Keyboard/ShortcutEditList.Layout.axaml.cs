/*
 * Builds this control's whole look in code: a set of class-based styles for row borders, clash
 * cards, radio markers and text blocks, five deferred resources, and a single ItemsControl bound
 * to "Rows" that becomes the control's content. Theme-dependent values such as brushes, radii and
 * font sizes all go through DynamicResource, so they follow the keyed resources rather than fixing
 * a value at build time. The root is built between BeginInit and EndInit. The name scope holding
 * "EditRows" is attached and completed after EndInit.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;

namespace TalroVia.Presentation.Keyboard;

public sealed partial class ShortcutEditList : UserControl
{
    /// <summary>
    /// The services provider is used for two things: resolving every dynamic resource, and creating
    /// the deferred templates and resources, which capture it for later construction.
    /// </summary>
    private static void BuildLayout(IServiceProvider services, ShortcutEditList root)
    {
        // This init bracket is closed at the end, after the nested ItemsControl has finished its
        // own BeginInit/EndInit pair.
        root.BeginInit();

        // Focusable with IsTabStop false lets the control hold keyboard focus when it is given
        // focus directly, while Tab navigation passes over it.
        root.Focusable = true;
        root.IsTabStop = false;

        // A base row draws only a 1-pixel bottom border, so stacked rows show a separator line
        // between them.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("edit-row"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(4, 0, 4, 0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(Border.BorderBrushProperty, DynamicResource(services, "BrarivanSurface3Brush")),
            }
        });

        // A row with both "edit-row" and "live" matches this style and the base one. Because this
        // style is added later, its zero border thickness and tinted background override the
        // separator from the base style.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("edit-row").Class("live"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, DynamicResource(services, "BrarivanBrandTintBrush")),
                new Setter(Border.CornerRadiusProperty, DynamicResource(services, "BrarivanRadiusControl")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
            }
        });

        // This has the same shape as the "live" style but uses the danger tint. If a row carries
        // both classes, this later style's background is the one that applies.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("edit-row").Class("other"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, DynamicResource(services, "BrarivanDangerTintBrush")),
                new Setter(Border.CornerRadiusProperty, DynamicResource(services, "BrarivanRadiusControl")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
            }
        });

        root.Styles.Add(new Style(x => x.OfType<Border>().Class("clash-card"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(4, 4, 4, 10)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)),
                new Setter(Border.BorderBrushProperty, DynamicResource(services, "BrarivanWarningBrush")),
                new Setter(Border.BackgroundProperty, DynamicResource(services, "BrarivanWarningTintBrush")),
                new Setter(Border.CornerRadiusProperty, DynamicResource(services, "BrarivanRadiusControl")),
            }
        });

        // MinHeight 44 keeps each option a reasonable click target even with short text, and the
        // hand cursor marks it as clickable.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("clash-option"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 6, 12, 6)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)),
                new Setter(Border.BorderBrushProperty, DynamicResource(services, "BrarivanBorderBrush")),
                new Setter(Border.BackgroundProperty, DynamicResource(services, "BrarivanSurface1Brush")),
                new Setter(Border.CornerRadiusProperty, DynamicResource(services, "BrarivanRadiusControl")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        // Selection changes only the border brush and the background. Size and padding stay as in
        // the base option style, so selecting an option does not shift the layout.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("clash-option").Class("sel"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, DynamicResource(services, "BrarivanBrandBrush")),
                new Setter(Border.BackgroundProperty, DynamicResource(services, "BrarivanBrandTintBrush")),
            }
        });

        // An 18 by 18 box with corner radius 9 on every corner renders as a circle, drawn as a
        // 2-pixel ring.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("clash-radio"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)),
                new Setter(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2)),
                new Setter(Border.BorderBrushProperty, DynamicResource(services, "BrarivanBorderStrongBrush")),
                new Setter(Border.BackgroundProperty, DynamicResource(services, "BrarivanSurface1Brush")),
            }
        });

        // Thickening the border to 5 on each side leaves an 8-pixel centre (18 - 5 - 5) showing
        // the Surface1 background. The selected marker therefore reads as a thick brand-coloured
        // ring around a small dot.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("clash-radio").Class("sel"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(5, 5, 5, 5)),
                new Setter(Border.BorderBrushProperty, DynamicResource(services, "BrarivanBrandBrush")),
            }
        });

        // Every ItemsControl with the "edit-list" class gets this replacement template. Its
        // content is built lazily by the deferred factory for each control that applies it, not
        // once here.
        root.Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("edit-list"))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(XamlClosure_179.Build_1, services)
                }),
            }
        });

        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("edit-text"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, DynamicResource(services, "BrarivanFontBodyLarge")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });

        // "dense" is added on top of "edit-text" and overrides only the font size and weight.
        // Alignment and ellipsis trimming still come from the base style.
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("edit-text").Class("dense"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, DynamicResource(services, "BrarivanFontBody")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("edit-note"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, DynamicResource(services, "BrarivanFontCaption")),
                new Setter(TextBlock.ForegroundProperty, DynamicResource(services, "BrarivanText3Brush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("edit-say"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, DynamicResource(services, "BrarivanFontBody")),
                new Setter(TextBlock.ForegroundProperty, DynamicResource(services, "BrarivanText2Brush")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });

        // The "bad" variant changes only the foreground colour, so wrapping and font size stay the
        // same as normal "edit-say" text.
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("edit-say").Class("bad"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, DynamicResource(services, "BrarivanDangerTextBrush")),
            }
        });

        // The cast throws if Resources is anything other than a ResourceDictionary. AddDeferred is
        // available only through this concrete type.
        var resources = (ResourceDictionary)root.Resources;
        // Deferred entries are not built here; each value is created when its key is first looked
        // up.
        resources.AddDeferred("GuideHeading", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_179.Build_2, services));
        resources.AddDeferred("GuideLine", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_179.Build_4, services));
        resources.AddDeferred("TableHeading", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_179.Build_6, services));
        resources.AddDeferred("TableLine", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_179.Build_8, services));
        resources.AddDeferred("EditDetail", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_179.Build_10, services));

        var nameScope = new NameScope();

        var editRows = new ItemsControl();
        // BeginInit is called before the name, classes, binding and panel are set, and EndInit
        // after them, so the list is initialised once with all of them in place.
        editRows.BeginInit();
        root.Content = editRows;
        editRows.Name = "EditRows";
        nameScope.Register("EditRows", editRows);
        editRows.Classes.Add("edit-list");
        // The path "Rows" is resolved against the DataContext the list inherits from this control,
        // so the items appear only once a context with that property is set.
        editRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // With the list itself unfocusable, focus that would land on the list stays with the root
        // control, which is the focusable element here.
        editRows.Focusable = false;
        editRows.ItemsPanel = new ItemsPanelTemplate
        {
            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(XamlClosure_179.Build_14, services)
        };
        editRows.EndInit();

        // The root's EndInit comes after editRows.EndInit, so the nested initialisation is
        // complete before the outer one closes.
        root.EndInit();

        // Attaching the scope to the root is what makes "EditRows" findable by name from this
        // control. Complete then marks the scope as finished, after which no more names can be
        // registered.
        NameScope.SetNameScope(root, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// DynamicResourceExtension.ProvideValue returns a binding that tracks the resource key, not
    /// the resource's current value. Each setter therefore updates whenever the resource found for
    /// that key changes.
    /// </summary>
    private static object DynamicResource(IServiceProvider services, string key) =>
        new DynamicResourceExtension(key).ProvideValue(services);
}
