using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using DispatcherPriority = Avalonia.Threading.DispatcherPriority;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The approver's prompt for a cashier who cannot finish a sale alone.
/// </summary>
public sealed partial class ApprovalPromptView : UserControl
{
    private const double Share = 0.8;
    private const double Room = 32;
    private const double LeastWidth = 720;
    private const double LeastHeight = 460;

    /// <summary>
    /// The area a prompt is warmed in when no usable area is given.
    /// </summary>
    private static readonly Size WarmArea = new(1366, 768);

    private readonly Border card;
    private readonly PasswordBox passwordEntry;
    private readonly Grid approverStep;

    /// <summary>
    /// The control whose bounds size the card.
    /// </summary>
    private Control? reference;
    private ApprovalPromptViewModel? bound;
    private bool preparing;

    public ApprovalPromptView()
    {
        AvaloniaXamlLoader.Load(this);
        card = this.GetControl<Border>("Card");
        passwordEntry = this.GetControl<PasswordBox>("PasswordEntry");
        approverStep = this.GetControl<Grid>("ApproverStep");
        // Tunnel routing lets a press anywhere in the approver's step refocus the password entry,
        // even when a child control handles the press first.
        approverStep.AddHandler(PointerPressedEvent,
            (_, _) => FocusEntry(), RoutingStrategies.Tunnel | RoutingStrategies.Direct);
        AttachedToVisualTree += (_, _) =>
        {
            // The prompt sizes to the approval layer or overlay hosting it;
            // every other host uses the top level.
            reference = SizingReference();
            if (reference is not null)
                reference.PropertyChanged += OnReferenceChanged;
            Resize();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unhooking on detach keeps a long-lived reference from holding the prompt and
            // resizing it while it is out of the tree.
            if (reference is not null)
            {
                reference.PropertyChanged -= OnReferenceChanged;
                reference = null;
            }
        };
    }

    /// <summary>
    /// The prompt bound to a view-model that has not yet raised anything.
    /// </summary>
    public ApprovalPromptView(ApprovalPromptViewModel viewModel) : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        Bind(viewModel, followFocus: true);
    }

    /// <summary>
    /// One kept for warming, raised once now and put aside.
    /// </summary>
    public static ApprovalPromptView Kept() => new();

    /// <summary>
    /// Shows the prompt for a view-model that has raised.
    /// </summary>
    public void Show(ApprovalPromptViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        Bind(viewModel, followFocus: true);
        IsVisible = true;
        Resize();
        // The entry waits until the window is measured and arranged.
        Dispatcher.UIThread.Post(FocusEntry, DispatcherPriority.Background);
        Dispatcher.UIThread.Post(PrepareApproverStep, DispatcherPriority.Background);
    }

    /// <summary>
    /// Lets go of what the prompt was shown with, every binding closed.
    /// </summary>
    public void Release()
    {
        EndPreparation();
        Unbind();
        // Clearing the DataContext as well as the event handler drops every binding to the
        // released view-model.
        DataContext = null;
        IsVisible = false;
    }

    /// <summary>
    /// Builds the approver's step, bindings and all, without showing a window.
    /// </summary>
    /// <remarks>
    /// The prompt is bound to a warm-up view-model, laid out in the given
    /// area or <see cref="WarmArea"/>, taken to the approver's step and laid
    /// out again, then released.
    /// </remarks>
    public void Warm(ILocaliser localiser, Size? area = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // A prompt that is already bound is left alone, since warming would rebind it to the
        // warm-up view-model and then release the one being shown.
        if (bound is not null)
            return;

        // Any area with a zero or negative side falls back to WarmArea, since the card would not
        // be resized for it anyway.
        var size = area is { Width: > 0, Height: > 0 } ? area.Value : WarmArea;
        var prompt = ApprovalPromptViewModel.ForWarmUp(localiser);

        // Focus is not followed while warming, so focus requests from the warm-up view-model post
        // nothing to the dispatcher.
        Bind(prompt, followFocus: false);
        IsVisible = true;
        Resize(size);
        LayOut(size);
        prompt.Continue();
        // The step is laid out with the first approver chosen, if there is one.
        prompt.SelectedUser = prompt.Users.Count > 0 ? prompt.Users[0] : null;
        LayOut(size);
        // Releasing clears the DataContext and hides the prompt again, so the warmed prompt holds
        // nothing from the warm-up view-model.
        Release();
    }

    private void LayOut(Size size)
    {
        Measure(size);
        Arrange(new Rect(size));
    }

    private void Bind(ApprovalPromptViewModel viewModel, bool followFocus)
    {
        // The previous view-model is unbound first, so its FocusRequested handler never stays
        // attached alongside the new one.
        Unbind();
        bound = viewModel;
        DataContext = viewModel;
        if (followFocus)
            viewModel.FocusRequested += OnFocusRequested;
    }

    private void Unbind()
    {
        if (bound is not null)
        {
            bound.FocusRequested -= OnFocusRequested;
            bound = null;
        }
    }

    /// <summary>
    /// Posting at background priority lets the layout that caused the request finish before focus
    /// moves.
    /// </summary>
    private void OnFocusRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(FocusEntry, DispatcherPriority.Background);

    private Control? SizingReference()
    {
        // The approval layer or overlay hosting the prompt sizes it;
        // every other host uses the top level.
        foreach (var ancestor in this.GetVisualAncestors())
            if (ancestor is ApprovalLayer
                || ancestor is Border { Name: "ApprovalOverlay" })
                return ancestor as Control;
        return TopLevel.GetTopLevel(this);
    }

    private void OnReferenceChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only bounds changes affect the card's size; every other property change is ignored.
        if (e.Property == BoundsProperty)
            Resize();
    }

    /// <summary>
    /// Fits the card to the size of the reference control.
    /// </summary>
    private void Resize()
    {
        if (reference is not null)
            Resize(reference.Bounds.Size);
    }

    /// <summary>
    /// Sizes the card to the area it will be shown in.
    /// </summary>
    /// <param name="area">The area the card is fitted into; empty areas
    /// — the reference not arranged yet — leave the card as it is.</param>
    private void Resize(Size area)
    {
        if (card is null || area.Width <= 0 || area.Height <= 0)
            return;

        var width = Fit(area.Width, LeastWidth);
        var height = Fit(area.Height, LeastHeight);
        // Only a change is assigned.
        if (card.Width != width)
            card.Width = width;
        if (card.Height != height)
            card.Height = height;
    }

    /// <summary>
    /// A share of the area, floored at the least and never closer to the
    /// edges than the room kept free.
    /// </summary>
    private static double Fit(double area, double least) =>
        Math.Min(area - Room, Math.Max(least, area * Share));

    private void OnContinue(object? sender, RoutedEventArgs e)
    {
        EndPreparation();
        bound?.Continue();
    }
    private void OnSellAtMinimum(object? sender, RoutedEventArgs e) => bound?.SellAtMinimum();
    private void OnBack(object? sender, RoutedEventArgs e) => bound?.Back();
    private void OnApprove(object? sender, RoutedEventArgs e) => bound?.Approve();
    private void OnCancel(object? sender, RoutedEventArgs e) => bound?.Cancel();
}
