using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>The step the bulk-create page is on.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkCreateStep
{
    /// <summary>Sheet.</summary>
    Sheet,

    /// <summary>Review.</summary>
    Review,

    /// <summary>Creating.</summary>
    Creating,

    /// <summary>Result.</summary>
    Result,
}
