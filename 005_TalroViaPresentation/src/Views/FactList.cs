using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>
/// An items control that lists facts; its look comes from its style.
/// </summary>
public sealed class FactList : ItemsControl
{
    protected override System.Type StyleKeyOverride => typeof(ItemsControl);
}
