using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A notice about where a returned device goes; Lead and Text are its notice
/// words.
/// </summary>
/// <param name="Lead">The bold opening stating the situation</param>
/// <param name="Text">What this means or what to do about it</param>
/// <param name="IsCaution">Whether this notice should read as a caution</param>
[EditionFeature(Feature.Purchases)]
public sealed record ReturnDeviceDestinationViewModel(string Lead, string Text, bool IsCaution)
{
	/// <summary>
	/// The notice colour, in one place: caution reads louder than an
	/// informational notice.
	/// </summary>
	public InlineNoticeTone Tone => IsCaution ? InlineNoticeTone.Warning : InlineNoticeTone.Info;
}
