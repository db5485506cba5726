using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// The Connect to a Master PC step: Look, the numbered list of what was found, the address row for
/// a Master that did not answer, the code, then Connect.
/// </summary>
[EditionFeature(Feature.LanOperation)]
public sealed partial class ConnectToMasterPcView : UserControl
{
    public ConnectToMasterPcView(ConnectToMasterPcViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        DataContext = viewModel;
        InitializeComponent();

        // Enter on the list presses the choice page's primary action.
        this.FindControl<ListBox>("Masters")!.AddHandler(KeyDownEvent, OnMastersPreviewKeyDown, RoutingStrategies.Tunnel);

        viewModel.PropertyChanged += OnModelChanged;
        // Posted at Loaded priority so focus waits until layout has run and the code box can take
        // it.
        Loaded += (_, _) => Dispatcher.UIThread.Post(FocusTop, DispatcherPriority.Loaded);
    }

    private ConnectToMasterPcViewModel Model => (ConnectToMasterPcViewModel)DataContext!;

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConnectToMasterPcViewModel.Face))
        {
            return;
        }

        // Following the page loaded: the code box on the choice page, Sign in on the connected one.
        var target = Model.IsConnected ? "SignInButton" : "CodeBox";
        // Posted for the same reason: the page that has just become visible must be laid out
        // before its control can take focus.
        Dispatcher.UIThread.Post(() =>
            this.FindControl<Control>(target)?.Focus(NavigationMethod.Unspecified), DispatcherPriority.Loaded);
    }

    private void FocusTop() =>
        this.FindControl<Control>("CodeBox")?.Focus(NavigationMethod.Unspecified);

    private void OnMastersPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only an unmodified Enter; with Shift, Ctrl or Alt held, the key reaches the list as
        // usual.
        if (e.Key is Key.Return or Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // Marked handled only when PressPrimary returns true; otherwise the key goes on to the
            // list.
            e.Handled = this.FindControl<SetupPage>("ChoosePage")!.PressPrimary();
        }
    }

    private void OnConnect(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ViewTasks.ObserveAndRethrow(Model.ConnectAsync());

    private void OnLook(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ViewTasks.ObserveAndRethrow(Model.LookAsync());

    private void OnBack(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model.GoBack();

    private void OnSignIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model.SignIn();
}
