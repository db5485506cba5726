using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>What the page did with a key, and what the view should do next.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditKeyResult
{
    /// <summary>NotHandled.</summary>
    NotHandled,

    /// <summary>Handled.</summary>
    Handled,

    /// <summary>HandledCloseEditor.</summary>
    HandledCloseEditor,

    /// <summary>HandledFocusFind.</summary>
    HandledFocusFind,
}
