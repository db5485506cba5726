using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>A form's buttons, side by side at the end of the form.</summary>
public sealed class FormActions : StackPanel
{
    public FormActions()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        HorizontalAlignment = HorizontalAlignment.Right;
        Margin = new Thickness(0, 16, 0, 0);
        Classes.Add("form-actions");
    }

    protected override System.Type StyleKeyOverride => typeof(StackPanel);
}
