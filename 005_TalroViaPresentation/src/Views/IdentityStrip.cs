using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>A customer's identity as a row of fields with a value line under each.</summary>
public sealed class IdentityStrip : ItemsControl
{
    protected override System.Type StyleKeyOverride => typeof(ItemsControl);
}
