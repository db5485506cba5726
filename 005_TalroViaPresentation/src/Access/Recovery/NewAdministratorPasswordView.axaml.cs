using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Recovery;

/// <summary>The new-password step of administrator password recovery, over its <see cref="NewAdministratorPasswordViewModel"/>.</summary>
public sealed partial class NewAdministratorPasswordView : UserControl
{
    private NewAdministratorPasswordViewModel Model => (NewAdministratorPasswordViewModel)DataContext!;

    public NewAdministratorPasswordView(NewAdministratorPasswordViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // The first box takes focus once the page is on screen, so the owner can type at once.
        Loaded += (_, _) => Dispatcher.UIThread.Post(() => PasswordBox.Focus(), DispatcherPriority.Loaded);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys a child already handled are left alone.
        if (e.Handled)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Model.Cancel();
        }
        else if (e.Key == Key.Enter && Model.CanSave)
        {
            e.Handled = true;
            Observe(Model.SaveAsync());
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e) => Observe(Model.SaveAsync());

    private void OnCancel(object? sender, RoutedEventArgs e) => Model.Cancel();

    /// <summary>Save is fire-and-forget; routing its task here keeps a failure from going unobserved.</summary>
    private static void Observe(System.Threading.Tasks.Task task) => ViewTasks.ObserveAndRethrow(task);
}
