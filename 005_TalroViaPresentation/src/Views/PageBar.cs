using Avalonia.Controls;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>A page's bar: its title, a line and its buttons side by side, centred on the bar's height.</summary>
public sealed class PageBar : StackPanel
{
    public PageBar()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 10;
        VerticalAlignment = VerticalAlignment.Center;
        Classes.Add("page-bar");
    }

    protected override System.Type StyleKeyOverride => typeof(StackPanel);
}
