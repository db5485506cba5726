using TalroVia.Presentation.Views;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Parties;

/// <summary>
/// The block that links a party with its counterpart, embedded in each half's editor.
/// It adapts to the half's state. When nothing is linked, it offers a button to
/// start linking and a live-search picker. When a counterpart is linked, it shows
/// that counterpart's name and balance, with "Open" and "Unlink" actions.
/// </summary>
public sealed partial class PartyLinkCard : UserControl
{
    public PartyLinkCard() => InitializeComponent();

    /// <summary>
    /// Null while no PartyLinkViewModel is bound, so each handler returns without acting.
    /// </summary>
    private PartyLinkViewModel? Model => DataContext as PartyLinkViewModel;

    private void OnBeginLink(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model == null) return;
        model.BeginLink();
        // Posted at Loaded priority because BeginLink only makes the picker visible; focusing at
        // once would target a search field that is not yet shown or laid out.
        Dispatcher.UIThread.Post(() => LinkSearch.FocusInput(), DispatcherPriority.Loaded);
    }

    private void OnCancelLink(object? sender, RoutedEventArgs e) => Model?.CancelLink();

    private void OnChoose(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // Each result button's DataContext is the PartyLinkChoice from its template, which tells
        // the handler which counterpart was clicked.
        if (model != null && (sender as Control)?.DataContext is PartyLinkChoice choice)
            Observe(model.LinkAsync(choice));
    }

    private void OnUnlink(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model != null) Observe(model.UnlinkAsync());
    }

    private void OnOpenOther(object? sender, RoutedEventArgs e) => Model?.OpenOther();

    /// <summary>
    /// Click handlers cannot await, so running link tasks are handed to ViewTasks.Observe.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
