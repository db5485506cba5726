/*
 * Builds the view's controls from its markup, then listens for key presses on the whole view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalroVia.Presentation.Views;

public sealed partial class NoReceiptItemsView : UserControl
{
    public NoReceiptItemsView()
    {
        InitializeComponent();
        // Tunnel routing runs OnKeyDown before any child control gets the key press, even ones
        // children handle themselves.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }
}
