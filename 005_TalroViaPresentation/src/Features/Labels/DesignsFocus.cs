using Avalonia.Controls;
using Avalonia.Input;

using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Shared keyboard/input focus routine for the label-designer workspace.
/// Pure UI wiring: it owns no domain or application logic and performs no persistence.
/// Gated as an edition feature.
/// </summary>
[EditionFeature(Feature.ReportsLabelDesigner)]
internal static class DesignsFocus
{
    /// <summary>
    /// Focuses the selected item of <paramref name="list"/> (or the first one when nothing
    /// is selected), realising a container if the list just populated. Returns whether focus landed.
    /// </summary>
    internal static bool Items(ListBox list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // A null first container means the list is empty or not yet laid out.
        if (list.ContainerFromIndex(0) is null)
        {
            list.UpdateLayout(); // realise containers so ListBox focus can land
        }

        // SelectedIndex is -1 with no selection, so fall back to the first item.
        var index = list.SelectedIndex >= 0 ? list.SelectedIndex : 0;
        var container = list.ContainerFromIndex(index);
        // An empty list, or a selected item with no realised container, gives null, so this
        // returns false.
        return container is not null && container.Focus(NavigationMethod.Unspecified);
    }
}
