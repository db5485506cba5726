namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;

/// <summary>
/// An opt in to a modal list's sole selection paths, for a list that opens inside <see cref="ModalShell"/>.
/// </summary>
public static partial class ModalListSelection
{
    /// <summary>
    /// Registered with ModalShell as owner but restricted to ListBox hosts, so only list boxes can
    /// set it.
    /// </summary>
    public static readonly AttachedProperty<bool> InModalProperty =
        AvaloniaProperty.RegisterAttached<ModalShell, ListBox, bool>(
            "InModal",
            defaultValue: false
        );

    public static bool GetInModal(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(InModalProperty);
    }

    public static void SetInModal(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(InModalProperty, value);
    }

    /// <summary>
    /// Watches the list for a viewport change and settles once per dispatcher pass.
    /// </summary>
    private sealed partial class Watch
    {
        private readonly List<IDisposable> subscriptions;
        private bool pending;

        private void OnViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
        {
            Schedule();
        }

        private void Schedule()
        {
            // Collapses a burst of viewport changes into a single settle per dispatcher pass.
            if (pending)
            {
                return;
            }

            pending = true;
            // Posted at Loaded priority so layout has finished before Settle reads the new
            // viewport.
            Dispatcher.UIThread.Post(Settle, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Adapts an observable to a plain callback; only OnNext triggers it, and completion and errors
    /// are ignored.
    /// </summary>
    private sealed class Observer<T> : IObserver<T>
    {
        readonly Action onChanged;

        public Observer(Action onChanged)
        {
            this.onChanged = onChanged;
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(T value)
        {
            onChanged();
        }
    }
}
