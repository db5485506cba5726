using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>The customer form's group field: a searchable box choosing which group the customer joins, if any. No group is
/// offered as a choice of its own.</summary>
[EditionFeature(Feature.Customers)]
public sealed partial class CustomerGroupField : UserControl
{
    /// <summary>Sets up the field, its label and the choice box's rows.</summary>
    public CustomerGroupField() => InitializeComponent();
}
