using System.Threading.Channels;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One opening option shown by the entry screen.
/// </summary>
[EditionFeature(Feature.PosNetwork)]
public sealed record OpeningChoiceViewModel(int Kind, string Name);
