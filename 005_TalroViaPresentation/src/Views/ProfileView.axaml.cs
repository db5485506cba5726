/*
 * Code-behind for the profile view: each of three handlers reads the ProfileViewModel from the
 * data context, starts one of its async save or apply operations and passes the task to
 * ViewTasks.Observe without awaiting it.
 */
namespace TalroVia.Presentation.Views;

using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

/// <summary>The current user's own profile (see ProfileView.axaml).</summary>
public sealed partial class ProfileView : UserControl
{
    /// <summary>Takes the resolved <see cref="ProfileViewModel" /> as its data context.</summary>
    public ProfileView(ProfileViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Set before InitializeComponent so the markup's bindings already find the view model when
        // they are created.
        this.DataContext = viewModel;
        this.InitializeComponent();
    }

    private void OnSavePassword(object? sender, RoutedEventArgs e)
    {
        // Skips the call if the data context was cleared or replaced by another type.
        if (this.DataContext is ProfileViewModel vm)
        {
            Observe(vm.SavePasswordAsync());
        }
    }

    private void OnSavePin(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is ProfileViewModel vm)
        {
            Observe(vm.SavePinAsync());
        }
    }

    private void OnPinDefaultChanged(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is ProfileViewModel vm)
        {
            Observe(vm.ApplyPinAsDefaultAsync());
        }
    }

    private static void Observe(System.Threading.Tasks.Task running)
    {
        ViewTasks.Observe(running);
    }
}
