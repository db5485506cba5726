using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The looks App gives the Views controls that build no template of their own.</summary>
public sealed class ControlLooksTests
{
    [AvaloniaFact]
    public void A_dialog_on_a_modal_layer_shows_its_content_while_open()
    {
        var body = new TextBlock { Text = "Delete this batch?" };
        var layer = new ModalLayer { Content = new TextBlock { Text = "page" }, Dialog = body };
        Window window = new() { Width = 800, Height = 600, Content = layer };
        window.Show();

        layer.IsDialogOpen = true;
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Assert.True(body.IsEffectivelyVisible);
        Assert.True(body.Bounds.Height > 0);
        window.Close();
    }
}
