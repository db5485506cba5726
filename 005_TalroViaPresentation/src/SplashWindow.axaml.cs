using Avalonia.Controls;

namespace TalroVia.Presentation;

/// <summary>Minimal window displayed while the app starts. The bottom line shows the current startup stage.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>Shows the given status line; the line is hidden when it is empty.</summary>
    public void ShowLine(string? line)
    {
        var lineText = this.FindControl<TextBlock>("Line");
        // Returns quietly if the template has no control named "Line".
        if (lineText is null)
        {
            return;
        }

        lineText.Text = line;
        // Null and empty both hide the line, so the bottom margin takes no space.
        lineText.IsVisible = !string.IsNullOrEmpty(line);
    }
}
