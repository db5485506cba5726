using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>
/// A binding that casts to a type of the layout's xmlns resolves it: reflection bindings cannot find a "using:"
/// prefix's type at run time.
/// </summary>
public sealed class TemplatesAndBindingsTests
{
    [AvaloniaFact]
    public void A_typed_cast_binding_resolves_its_type()
    {
        // The return flow's receipt row binds its amount's colour through $parent[views:RecordRow]; an unresolved
        // type throws "Unable to resolve type" as the row is shown.
        var row = ((Avalonia.Controls.Templates.IDataTemplate)new ReturnFlowView().Resources["ReturnReceiptTemplate"]!).Build(null);
        var host = new Window { Content = row };
        host.Show();
        host.UpdateLayout();
        host.Close();
    }
}
