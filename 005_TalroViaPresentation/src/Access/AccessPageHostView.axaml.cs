/*
 * Shows the current access page and swaps it as the workflow moves on. The view model asks the
 * flow driver for a state, either on Start through Reopen or after an accepted Apply. It builds
 * that state's page with the first provider that claims it. It then disposes the previous page's
 * view model, raises notifications for Current and UnhandledPage, and calls Begin on the new page.
 * The view reacts only to the Current notification and rebuilds the PageSlot content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access;

public sealed partial class AccessPageHostView : UserControl
{
    private readonly AccessPageHostViewModel host;

    public AccessPageHostView(AccessPageHostViewModel host)
    {
        ArgumentNullException.ThrowIfNull(host);

        this.host = host;
        DataContext = host;
        InitializeComponent();
        FullWindowStep.SetIsFullWindow(this, true);
        // Only Current triggers a rebuild, and UnhandledPage notifications are ignored by the
        // view.
        host.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccessPageHostViewModel.Current))
            {
                Show();
            }
        };
        // Picks up a page that was already shown before this view subscribed; Current is null
        // until Start has run, which leaves the slot empty.
        Show();
    }

    private void Show()
    {
        // CreateView runs on every change, so each page shown gets a new control instance.
        this.FindControl<ContentControl>("PageSlot")!.Content = host.Current?.CreateView();
    }
}

public sealed class AccessPageHostViewModel : INotifyPropertyChanged, IAccessPageNavigator, IDisposable
{
    private readonly TalroVia.Application.Onboarding.Access.IAccessFlowDriver flow;
    private readonly IReadOnlyList<IAccessPageProvider> providers;
    private AccessPageContent? current;
    private TalroVia.Application.Onboarding.Access.AccessPage? unhandled;

    /// <summary>
    /// <paramref name="providers"/> are tried in registration order, and the first that
    /// claims a page wins.
    /// </summary>
    public AccessPageHostViewModel(TalroVia.Application.Onboarding.Access.IAccessFlowDriver flow,
        IEnumerable<IAccessPageProvider> providers, AccessPageSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(providers);

        this.flow = flow;
        // Copies the providers once, so the order captured here is the order that Show searches.
        this.providers = new List<IAccessPageProvider>(providers);
        Session = session ?? new AccessPageSession();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The accepted workflow state.
    /// </summary>
    public TalroVia.Application.Onboarding.Access.AccessSetupState State => flow.Current;

    public AccessPageSession Session { get; }

    public AccessPageContent? Current => current;

    /// <summary>
    /// The page the driver accepted but no provider could build.
    /// </summary>
    public TalroVia.Application.Onboarding.Access.AccessPage? UnhandledPage => unhandled;

    /// <summary>
    /// Resumes from the state the driver reopens.
    /// </summary>
    public void Start()
    {
        var resume = flow.Reopen();
        // RetryAtOnce from the reopened state reaches the page through its context; event-driven
        // steps always pass false.
        Show(resume.State, resume.RetryAtOnce);
    }

    public TalroVia.Application.Onboarding.Access.AccessStep Apply(
        TalroVia.Application.Onboarding.Access.AccessFlowEvent accessEvent)
    {
        var step = flow.Apply(accessEvent);
        // A rejected event keeps the current page as it is, and the caller reads the outcome from
        // the returned step.
        if (step.Accepted)
        {
            Show(step.State, retryAtOnce: false);
        }
        return step;
    }

    public void Dispose() => Retire(current);

    private void Show(TalroVia.Application.Onboarding.Access.AccessSetupState state, bool retryAtOnce)
    {
        var outgoing = current;
        var context = new AccessPageContext(state, this, retryAtOnce);
        var provider = providers.FirstOrDefault(candidate => candidate.CanBuild(state.Page));
        // If no provider matches, Current becomes null and UnhandledPage holds the page. If one
        // matches, UnhandledPage is cleared.
        current = provider?.Create(context);
        unhandled = provider is null ? state.Page : null;

        // Retire before announcing, so nothing can reach the page through the navigator
        // from inside its own disposal.
        var shown = current;
        Retire(outgoing);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnhandledPage)));

        (shown?.ViewModel as IAccessPageStart)?.Begin();
    }

    /// <summary>
    /// Only page view models that implement IDisposable are disposed; others are simply dropped.
    /// </summary>
    private static void Retire(AccessPageContent? page) => (page?.ViewModel as IDisposable)?.Dispose();
}
