/*
 * Bindings for picking a variant: filter text and placeholder, the shown choices, the selected
 * index, and a no-match flag and message.
 */
namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Variants)]
public interface IVariantChoiceBindings : INotifyPropertyChanged
{
    string VariantFilter { get; set; }

    string VariantFilterPlaceholder { get; }

    ObservableCollection<VariantChoiceViewModel> VariantShown { get; }

    int SelectedVariantIndex { get; set; }

    bool HasNoVariantMatch { get; }

    string VariantNoMatchText { get; }
}
