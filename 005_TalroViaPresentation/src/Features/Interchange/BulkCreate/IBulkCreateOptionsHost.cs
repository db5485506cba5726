using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The grid that the bulk-create options panel hands its finished change to: the options panel works
/// out which option values to make, and the grid adds or removes the family's rows to match.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public interface IBulkCreateOptionsHost
{
    /// <summary>Applies the options change to the family whose head row has this key.</summary>
    BulkCreateOptionsApplyResult Apply(int headRowKey, BulkCreateOptionsChange change);

    /// <summary>Raised when the options of a row's family are asked for.</summary>
    event EventHandler<BulkCreateOptionsRequestedEventArgs>? OptionsRequested;

    /// <summary>Asks for the options of the active row's family.</summary>
    void RequestOptions();
}
