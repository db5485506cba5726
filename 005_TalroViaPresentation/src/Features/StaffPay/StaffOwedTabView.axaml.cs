using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The Staff Owed ledger: summary tiles, a paged table of what each staff
/// member is owed, and the tie-out notes.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed partial class StaffOwedTabView : UserControl
{
    /// <summary>
    /// Builds the controls declared in StaffOwedTabView.axaml; the view model is expected to supply
    /// StaffOwedTabViewModel.
    /// </summary>
    public StaffOwedTabView() => InitializeComponent();
}
