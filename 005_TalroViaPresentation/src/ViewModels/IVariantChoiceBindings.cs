using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The Sales Orders dialog's view of itself.</summary>
[EditionFeature(Feature.VariantChoice)]
public interface IVariantChoiceBindings : INotifyPropertyChanged
{
    /// <summary>
    /// The typed filter. Changing it reshapes VariantShown in place rather than replacing the
    /// collection.
    /// </summary>
    string VariantFilter { get; set; }
    string VariantFilterPlaceholder { get; }
    ObservableCollection<VariantChoiceViewModel> VariantShown { get; }
    /// <summary>
    /// An index into VariantShown, so it has to be read against the collection's current contents.
    /// </summary>
    int SelectedVariantIndex { get; set; }

    /// <remarks>Shown when no option matched, so a miss never looks like an empty form.</remarks>
    bool HasNoVariantMatch { get; }

    /// <remarks>Edit the collection in place; rebinding the source drops the drawn marks.</remarks>
    string VariantNoMatchText { get; }
}

/// <summary>
/// Explicit values, so an added member cannot shift the meaning of the existing ones.
/// </summary>
[EditionFeature(Feature.VariantChoice)]
public enum VariantChoiceChange { Selection = 0, Match = 1, Ticks = 2 }
