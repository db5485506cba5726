using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// One page for every serial the shop has, because an item's entry is its whole story and that
/// story is what is read aloud when a returner insists the phone never came.
/// </remarks>
[EditionFeature(Feature.ReturnWorkflow)]
public enum SerialPageMode { List, Unit, Add }
