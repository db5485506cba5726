using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The wedge's three ends of the field: waiting, matched, and wrong.</summary>
/// <remarks>
/// Three stages rather than true, false and unknown -- "not needed" is no longer a destination, because every
/// device log becomes shown once it is taken and stays there.
/// </remarks>
[EditionFeature(Feature.ReturnWorkflow)]
internal enum ReturnDeviceCodeState { Waiting = 0, Matched = 1, Mismatch = 2 }
