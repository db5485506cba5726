using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The entry a device's serial, IMEI or other code is typed or scanned into. Enter commits the code (the
/// <see cref="Committed"/> event bubbles to the page, which checks and moves on); the box then stands ready for the
/// next code.
/// </summary>
public sealed class DeviceCodeBox : ValidatedTextBox
{
    public static readonly RoutedEvent<RoutedEventArgs> CommittedEvent =
        RoutedEvent.Register<DeviceCodeBox, RoutedEventArgs>(nameof(Committed), RoutingStrategies.Bubble);

    public event EventHandler<RoutedEventArgs>? Committed
    {
        add => AddHandler(CommittedEvent, value);
        remove => RemoveHandler(CommittedEvent, value);
    }

    protected override Type StyleKeyOverride => typeof(TextBox);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A bare Enter commits; with a modifier, or already handled, it is left to the box.
        if (!e.Handled && e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(CommittedEvent, this));
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>Empties the box and keeps the keyboard in it, for the next scan.</summary>
    public void ReadyForNextCode()
    {
        SetCurrentValue(TextProperty, string.Empty);
        Focus();
    }
}
