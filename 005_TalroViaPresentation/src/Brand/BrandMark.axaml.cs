/*
 * Avalonia user control that loads its XAML markup when constructed and exposes one styled brush
 * property, Channel, which styles and bindings set.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalroVia.Presentation.Brand;

public partial class BrandMark : UserControl
{
    [SuppressMessage(
        "ReSharper",
        "MemberCanBePrivate.Global",
        Justification = "Avalonia styles bind to this property by name.")]
    public static readonly StyledProperty<IBrush?> ChannelProperty =
        AvaloniaProperty.Register<BrandMark, IBrush?>(nameof(Channel));

    public BrandMark()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public IBrush? Channel
    {
        // Reads through the Avalonia property system, so a value set by a style or binding is
        // returned.
        get => GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }
}
