using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

/// <summary>A pill announcing what per-unit tracking a line must settle, or that the line needs a
/// serial-capable plan.</summary>
public sealed partial class TrackingBadge : Border
{
    /// <summary>What kind of tracking the line must settle.</summary>
    public static readonly StyledProperty<TrackingKind> KindProperty =
        AvaloniaProperty.Register<TrackingBadge, TrackingKind>(nameof(Kind), TrackingKind.None);

    /// <summary>The engine's own reason, written in the shell's language.</summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<TrackingBadge, string?>(nameof(Text));

    private SymbolIcon? glyph;
    private TextBlock? word;

    /// <summary>Creates the badge with its own pill tokens.</summary>
    public TrackingBadge()
    {
        // These classes pick up the shared pill and tracking styles.
        this.Classes.Add("pill");
        this.Classes.Add("tracking");
        // Run once here so a new badge, with kind None, starts hidden.
        this.Apply();
    }

    /// <summary>What kind of tracking the line must settle.</summary>
    public TrackingKind Kind
    {
        get => this.GetValue(KindProperty);
        set => this.SetValue(KindProperty, value);
    }

    /// <summary>The engine's own reason, written in the shell's language.</summary>
    public string? Text
    {
        get => this.GetValue(TextProperty);
        set => this.SetValue(TextProperty, value);
    }

    /// <summary>The glyph for a kind; exposed for tests, so the drawing asserted in the
    /// tree is the drawing that ships.</summary>
    public static Symbol GlyphFor(TrackingKind kind) => kind switch
    {
        TrackingKind.Expiry => Symbol.Calendar,
        TrackingKind.Batch => Symbol.CubeMultiple,
        TrackingKind.Serial => Symbol.Barcode,
        _ => Symbol.AlertUrgent
    };

    /// <inheritdoc />
    protected override Type StyleKeyOverride => typeof(Border);

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Either property alone can show or hide the badge, so both re-apply.
        if (change.Property == KindProperty || change.Property == TextProperty)
        {
            this.Apply();
        }
    }

    private void Apply()
    {
        // Shown only with a kind and a non-empty reason; a kind with no text stays hidden.
        bool shown = this.Kind != TrackingKind.None && !string.IsNullOrEmpty(this.Text);

        if (shown)
        {
            // the glyph and its word are built only once the badge has something to show
            this.Build();
            // Build is relied on to have made the glyph and word, hence the null-forgiving reads.
            this.glyph!.Symbol = GlyphFor(this.Kind);
            this.word!.Text = this.Text;
        }

        // The name follows the text even when the badge is hidden.
        AutomationProperties.SetName(this, this.Text);
        this.IsVisible = shown;
    }
}
