using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// One pre-print readability note: the producing tool's tone (<see cref="DesignNoteTone"/>)
/// plus its text — the exact pair the design-canvas issues panel indicts a mark with. The label
/// designer renders the SAME plan-derived notes inline in its toolbar, so the two surfaces agree.
/// <para>
/// The tone drives the row's badge colour/glyph: <see cref="DesignNoteTone.Ok"/> = met (green
/// check), <see cref="DesignNoteTone.Warning"/> = risk (amber triangle),
/// <see cref="DesignNoteTone.Info"/> = neutral note (blue dot).
/// </para>
/// </summary>
/// <param name="Tone">How the row is badged (Ok / Warning / Info).</param>
/// <param name="Text">The note's text (the violated rule + values, or the preserve note).</param>
[EditionFeature(Feature.LabelDesignReadabilityNotes)]
public sealed record DesignNoteRow(DesignNoteTone Tone, string Text)
{
    /// <summary>True when the tool reports the rule met (badge/text use the good/green hue).</summary>
    public bool IsOk => Tone == DesignNoteTone.Ok;

    /// <summary>True when the tool reports a real risk (amber warning).</summary>
    public bool IsWarning => Tone == DesignNoteTone.Warning;

    /// <summary>True for a neutral, context-only note (no pass/fail badge).</summary>
    public bool IsInfo => Tone == DesignNoteTone.Info;
}
