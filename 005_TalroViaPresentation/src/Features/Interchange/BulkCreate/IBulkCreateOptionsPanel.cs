using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The options panel the bulk-create page opens over a product family: it learns the option names
/// and values on offer, opens on one family and hands its change to the grid.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public interface IBulkCreateOptionsPanel : INotifyPropertyChanged
{
    /// <summary>Whether the panel is open.</summary>
    bool IsOpen { get; }

    /// <summary>Takes the option names and values on offer.</summary>
    void Prepare(BulkCreateOptionVocabulary vocabulary);

    /// <summary>Opens the panel on a family; the grid takes the change it makes.</summary>
    void Open(BulkCreateOptionsTarget target, IBulkCreateOptionsHost host);

    /// <summary>Closes the panel, keeping nothing.</summary>
    void Close();

    /// <summary>Closes the panel the way the escape key does.</summary>
    void Dismiss();

    /// <summary>Re-reads the panel's words.</summary>
    void Refresh();
}
