using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Single-statement cross-reference note. Sits above title/subtitle, separated by
/// dashed lines, never box-wrapped: it reports provenance, it is not an alert.
/// </summary>
public sealed class ProvenanceNote : TemplatedControl
{
    /// <summary>
    /// Null or empty text leaves the note with nothing to say.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ProvenanceNote, string?>(nameof(Text));

    /// <summary>
    /// Defaults to Complete, so a note that sets no tone reads as complete provenance.
    /// </summary>
    public static readonly StyledProperty<ProvenanceTone> ToneProperty =
        AvaloniaProperty.Register<ProvenanceNote, ProvenanceTone>(nameof(Tone), ProvenanceTone.Complete);

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ProvenanceTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }
}
