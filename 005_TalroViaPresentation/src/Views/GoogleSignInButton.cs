using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The "Continue with Google" sign-in button.
/// </summary>
/// <remarks>It takes the Button's look, and shows the words each page binds as its automation name beside the mark's place
/// (the mark's art is not shipped, so its place stays blank).</remarks>
public sealed class GoogleSignInButton : Button
{
    public GoogleSignInButton()
    {
        var words = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        words.Bind(TextBlock.TextProperty, this.GetObservable(AutomationProperties.NameProperty));
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { new Border { Width = 18, Height = 18 }, words },
        };
        HorizontalAlignment = HorizontalAlignment.Center;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        MinWidth = 260;
        Padding = new Thickness(16, 10);
    }

    protected override Type StyleKeyOverride => typeof(Button);
}
