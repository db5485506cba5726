/*
 * Carries one activity timeline row's text and tone for display, and derives two flags from the
 * tone.
 */
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One staff activity timeline row.</summary>
[EditionFeature(Feature.MultiUserStaff)]
public sealed record StaffActivityRowViewModel(string When, string What, string Detail, StatusTone Tone)
{
    /// <summary>
    /// The two flags never both hold; any other tone leaves both false.
    /// </summary>
    public bool IsDanger => Tone == StatusTone.Danger;
    public bool IsWarning => Tone == StatusTone.Warn;
}
