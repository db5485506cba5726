/*
 * Builds the designer's preview and font-picker controls in code, with no per-item data: every
 * value arrives through bindings to the DataContext Avalonia assigns. BuildPaperLine makes one
 * receipt-paper line that can show either text or an image, and BuildFontChoiceTemplate wraps
 * BuildFontChoiceItem so a dropdown can render font choices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>
/// The visual receipt designer — the preview is a faithful emulation of the receipt paper,
/// not sample rows in a table.
/// </summary>
public sealed partial class ReceiptDesignPageView : UserControl
{
    private static Control BuildPaperLine()
    {
        // A Panel stacks its children in the same cell, so the text host and the image overlap;
        // IsText and IsImage decide which one shows.
        var panel = new Panel();

        var textHost = new LayoutTransformControl();
        panel.Children.Add(textHost);
        // The tall and scale classes go on the transform host rather than the text.
        textHost.BindClass("tall", new Binding("IsTall"), null);
        textHost.BindClass("scale2", new Binding("IsScale2"), null);
        textHost.BindClass("scale3", new Binding("IsScale3"), null);
        textHost.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        textHost.HorizontalAlignment = HorizontalAlignment.Left;

        var text = new ReceiptPaperText();
        textHost.Child = text;
        text.Bind(ReceiptPaperText.IsBoldProperty, new Binding("IsBold"));
        text.Bind(ReceiptPaperText.TextProperty, new Binding("Text"));

        var image = new Image();
        panel.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Bind(Layoutable.WidthProperty, new Binding("ImageWidth"));
        image.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("ImageAlignment"));
        image.Stretch = Stretch.Uniform;
        // Uniform stretch to a bound width rescales the bitmap, and high-quality interpolation
        // smooths that resampling.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        image.Bind(Visual.IsVisibleProperty, new Binding("IsImage"));

        return panel;
    }

    /// <summary>One font in the dropdown: its name, drawn in the face it stands for.</summary>
    private static Control BuildFontChoiceItem()
    {
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.FontFamilyProperty, new Binding("Face"));
        return name;
    }

    private static IDataTemplate BuildFontChoiceTemplate()
    {
        // The template only matches ReceiptFontChoice items. It ignores both lambda arguments
        // because each new item gets its data from bindings.
        return new FuncDataTemplate<ReceiptFontChoice>((_, _) => BuildFontChoiceItem());
    }
}
