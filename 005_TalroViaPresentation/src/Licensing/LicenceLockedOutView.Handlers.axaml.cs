using System;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Licensing;

/// <summary>The licence gate's code-behind: focus and keyboard handling around the view-model's check-now and
/// by-phone paths.</summary>
public sealed partial class LicenceLockedOutView : UserControl
{
    public LicenceLockedOutView(LicenceLockedOutViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // The fallback in FocusPrimary needs this so the view itself can take focus.
        Focusable = true;

        FullWindowStep.SetIsFullWindow(this, true);

        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble, handledEventsToo: false);
        // This runs on every attach. Loaded priority lets the named controls be found before focus
        // is set.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(FocusPrimary, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The constructor sets DataContext, and replacing it with another type makes this cast throw.
    /// </summary>
    private LicenceLockedOutViewModel Model => (LicenceLockedOutViewModel)DataContext!;

    private static void Observe(Task task)
    {
        ViewTasks.ObserveAndRethrow(task, "/_/src/Presentation/Features/Licence/LicenceLockedOutView.axaml.cs");
    }

    /// In by-phone mode the focus goes to the response box; otherwise to the primary button, provided it is
    /// enabled and visible.
    private void FocusPrimary()
    {
        if (Model.IsByPhone)
        {
            TextBox? caret = this.FindControl<TextBox>("ResponseBox");
            caret?.Focus(NavigationMethod.Unspecified);
        }
        else
        {
            Button? primary = Model.IsByPhonePrimary ? this.FindControl<Button>("ByPhoneButton") : this.FindControl<Button>("CheckNowButton");
            if (primary is { IsEffectivelyEnabled: true, IsEffectivelyVisible: true })
            {
                primary.Focus(NavigationMethod.Unspecified);
            }
            else
            {
                // No button can take focus, so the view itself takes it and the keys still reach it.
                Focus(NavigationMethod.Unspecified);
            }
        }
    }

    /// Return performs the primary action and Escape leaves by-phone mode. A `Bubble` handler at the root, so it
    /// sees the keys that nothing beneath it handled.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // With any modifier held, neither shortcut fires, so Shift+Return or Ctrl+Escape pass
        // through unhandled.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (e.Key == Key.Return)
        {
            e.Handled = true;
            Observe(PressPrimaryAsync());
            return;
        }

        // Outside by-phone mode, Escape stays unhandled and keeps bubbling.
        if (e.Key == Key.Escape && Model.IsByPhone)
        {
            e.Handled = true;
            Model.Back();
            RequestFocus();
        }
    }

    /// Restates focus one dispatch later, at Loaded priority, once the swapped body's controls are in the tree.
    private void RequestFocus()
    {
        Dispatcher.UIThread.Post(FocusPrimary, DispatcherPriority.Loaded);
    }

    private void OnCheckNow(object? sender, RoutedEventArgs e)
    {
        Observe(CheckNowAsync());
    }

    private void OnByPhone(object? sender, RoutedEventArgs e)
    {
        Model.ShowByPhone();
        RequestFocus();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        Model.Back();
        RequestFocus();
    }

    private void OnSubmitPhone(object? sender, RoutedEventArgs e)
    {
        Observe(PressPrimaryAsync());
    }

    private void OnWhatsApp(object? sender, RoutedEventArgs e)
    {
        Observe(Model.OpenWhatsAppAsync());
    }
}
