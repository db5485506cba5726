using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The product's one tracking signal for an item's expiry, batch or
/// serial tracking wherever it reads in a dense run. The glyph-plus-word
/// rendering keeps a tracked kind from being shown by color alone.
/// </summary>
/// <remarks>
/// A None kind, or an empty Text, hides the badge so it reserves no space
/// at all. The text is also the badge's automation name.
/// </remarks>
public sealed class TrackingBadge : Border
{
    public static readonly StyledProperty<TrackingKind> KindProperty =
        AvaloniaProperty.Register<TrackingBadge, TrackingKind>(nameof(Kind));

    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<TrackingBadge, string?>(nameof(Text));

    private SymbolIcon? glyph;
    private TextBlock? word;

    public TrackingBadge()
    {
        // These classes carry the badge's look; the glyph and word classes set in Build depend on
        // them.
        Classes.Add("pill");
        Classes.Add("tracking");
        // Text starts null, so a new badge is hidden until both Kind and Text are given.
        Apply();
    }

    public TrackingKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Every kind without its own glyph, None included, maps to Warning. Apply never asks for None,
    /// because None hides the badge.
    /// </summary>
    public static Symbol GlyphFor(TrackingKind kind) => kind switch
    {
        TrackingKind.Expiry => Symbol.Calendar,
        TrackingKind.Batch => Symbol.QrCode,
        TrackingKind.Serial => Symbol.BarcodeScanner,
        _ => Symbol.Warning,
    };

    /// <summary>
    /// Styles are looked up as for a plain Border rather than under this type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == KindProperty ||
            change.Property == TextProperty)
            Apply();
    }

    private void Apply()
    {
        var show = Kind != TrackingKind.None &&
                   !string.IsNullOrEmpty(Text);

        if (show)
        {
            // Children are created on first show only, so badges that never show build nothing.
            Build();
            glyph!.Symbol = GlyphFor(Kind);
            word!.Text = Text;
        }

        // The automation name follows Text even while hidden, and becomes null when Text is null.
        AutomationProperties.SetName(this, Text);
        IsVisible = show;
    }

    // Builds the glyph and the word once; their look comes from the
    // tracking style classes.
    private void Build()
    {
        if (Child != null)
            return;

        // Pointer input passes through the icon to the badge.
        glyph = new SymbolIcon
        {
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Classes.Add("tracking-glyph");

        word = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        word.Classes.Add("tracking-text");

        // 4 pixels of space separate the glyph from the word.
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { glyph, word },
        };
    }
}
