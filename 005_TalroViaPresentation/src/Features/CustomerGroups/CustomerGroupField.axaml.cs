using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// The field that says which price board a customer's on and
/// changes it.
/// </summary>
[EditionFeature(Feature.Screens)]
public partial class CustomerGroupField : UserControl
{
    /// <summary>Create the field.</summary>
    public CustomerGroupField() => InitializeComponent();
}
