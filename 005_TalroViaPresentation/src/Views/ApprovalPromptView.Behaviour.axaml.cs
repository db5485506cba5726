using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Code-behind for <see cref="ApprovalPromptView"/>. The layer is driven entirely by
/// <see cref="ApprovalPromptViewModel"/>; this view only lays it out over the whole window, keeps it
/// keyboard driven, and warms both of its steps once so the first real decision is not the first time
/// the layer is drawn.
/// </summary>
public sealed partial class ApprovalPromptView : UserControl
{
    // The card takes this share of the approval layer.
    private const double Share = 0.8;

    // Kept clear around the card however small the window is.
    private const double Room = 32;

    private const double LeastWidth = 720;

    private const double LeastHeight = 460;

    private static readonly Size WarmArea = new(1366, 768);

    private readonly Border card;
    private readonly Button? continueButton;
    private readonly Button? sellAtMinimumButton;
    private readonly ListBox? approverList;
    private readonly PasswordBox passwordEntry;
    private readonly Grid approverStep;

    private Control? reference;
    private ApprovalPromptViewModel? bound;
    private bool preparing;

    /// <summary>Binds the layer to the request it decides.</summary>
    public ApprovalPromptView(ApprovalPromptViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        Show(viewModel);
    }

    /// <summary>
    /// Builds the layer unbound and hidden. The layer is handed out through <see cref="Kept"/>.
    /// </summary>
    private ApprovalPromptView()
    {
        InitializeComponent();
        card = this.FindControl<Border>("Card")!;
        continueButton = this.FindControl<Button>("ContinueButton");
        sellAtMinimumButton = this.FindControl<Button>("SellAtMinimumButton");
        approverList = this.FindControl<ListBox>("ApproverList");
        passwordEntry = this.FindControl<PasswordBox>("PasswordEntry")!;
        approverStep = this.FindControl<Grid>("ApproverStep")!;

        // Hidden until first shown.
        IsVisible = false;

        // Tunnelling, so the layer sees a key before the controls inside it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        Loaded += (_, _) => FocusEntry();
        AttachedToVisualTree += (_, _) =>
        {
            reference = SizingReference();
            if (reference is not null)
                reference.PropertyChanged += OnReferenceChanged;
            // Sized at once on attach, before any bounds change arrives.
            Resize();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribed on detach so a removed layer does not keep resizing against its old
            // host.
            if (reference is not null)
            {
                reference.PropertyChanged -= OnReferenceChanged;
                reference = null;
            }
        };
    }

    /// <summary>Builds an unbound layer, hidden until it is shown.</summary>
    public static ApprovalPromptView Kept() => new();

    /// <summary>Binds the layer to a request and gives the entry the focus.</summary>
    public void Show(ApprovalPromptViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        Bind(viewModel, followFocus: true);
        IsVisible = true;
        Resize();

        // Posted at background priority so focus is set after the newly visible layer has been
        // laid out.
        Dispatcher.UIThread.Post(FocusEntry, DispatcherPriority.Background);
        Dispatcher.UIThread.Post(PrepareApproverStep, DispatcherPriority.Background);
    }

    /// <summary>
    /// Draws the credential step once, off screen, before the cashier first reaches it. The grid is made
    /// visible but fully clear and untouchable for a single layout pass, then concealed again - so the
    /// first real approval finds a warm panel instead of constructing one across a human reaction time.
    /// </summary>
    private void PrepareApproverStep()
    {
        // Runs only once per review step: a second call while a pass is pending returns, and a
        // layer that has moved on, been hidden or released is left alone.
        if (preparing || bound is not { IsReviewStep: true } || !IsVisible || approverStep is null)
            return;

        preparing = true;
        approverStep.SetCurrentValue(OpacityProperty, 0d);
        approverStep.SetCurrentValue(IsHitTestVisibleProperty, false);
        approverStep.SetCurrentValue(IsVisibleProperty, true);

        // Posted at background priority so at least one layout pass draws the transparent grid
        // before it is concealed again.
        Dispatcher.UIThread.Post(EndPreparation, DispatcherPriority.Background);
    }

    private void EndPreparation()
    {
        if (!preparing || approverStep is null)
            return;

        preparing = false;
        approverStep.SetCurrentValue(OpacityProperty, 1d);
        approverStep.SetCurrentValue(IsHitTestVisibleProperty, true);
        // Restores visibility to whatever step the request is on by now, so a preparation that
        // outlives a step change does not hide a live credential step.
        approverStep.SetCurrentValue(IsVisibleProperty, bound?.IsApproverStep == true);
    }

    /// <summary>Drops the binding once the decision it was made for has been made.</summary>
    public void Release()
    {
        // Finishes any pending preparation before the binding is dropped, since EndPreparation
        // reads the bound request.
        EndPreparation();
        Unbind();
        DataContext = null;
        IsVisible = false;
    }

    /// <summary>
    /// Builds both of the layer's steps off screen at the given area, or at a default working area.
    /// The binding is then dropped so nothing it leaves follows the cashier into a real approval.
    /// </summary>
    public void Warm(ILocaliser localiser, Size? area = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // The layer is shared: it is warmed only while no request is bound to it.
        if (bound is not null)
            return;

        // A missing, zero or negative area falls back to the default working area.
        if (area is not { Width: > 0, Height: > 0 })
            area = WarmArea;

        var viewModel = ApprovalPromptViewModel.ForWarmUp(localiser);
        // Focus requests from the warm-up request are not followed, so warming never moves the
        // caret.
        Bind(viewModel, followFocus: false);
        IsVisible = true;
        Resize(area.Value);
        LayOut(area.Value);

        // The second pass draws the credential step, with the first approver selected when there
        // is one.
        viewModel.Continue();
        viewModel.SelectedUser = viewModel.Users.Count > 0 ? viewModel.Users[0] : null;
        LayOut(area.Value);

        Release();
    }

    private void LayOut(Size size)
    {
        Measure(size);
        Arrange(new Rect(size));
    }

    private void Bind(ApprovalPromptViewModel viewModel, bool followFocus)
    {
        // Any earlier request is unbound first, so only one request's focus requests are ever
        // followed.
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

    private void OnFocusRequested(object? sender, System.EventArgs e)
    {
        Dispatcher.UIThread.Post(FocusEntry, DispatcherPriority.Background);
    }

    private Control? SizingReference()
    {
        foreach (var ancestor in this.GetVisualAncestors())
        {
            if (ancestor is ContentControl { Name: "ApprovalHost" } or Border { Name: "ApprovalOverlay" })
                return (Control)ancestor;
        }

        return TopLevel.GetTopLevel(this);
    }

    private void OnReferenceChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty)
            Resize();
    }

    private void Resize()
    {
        if (reference is not null)
            Resize(reference.Bounds.Size);
    }

    private void Resize(Size area)
    {
        if (card is null || area.Width <= 0 || area.Height <= 0)
            return;

        var width = Fit(area.Width, LeastWidth);
        var height = Fit(area.Height, LeastHeight);
        // Set only on change, so a bounds notification that leaves the size the same does not
        // invalidate layout.
        if (card.Width != width)
            card.Width = width;
        if (card.Height != height)
            card.Height = height;
    }

    /// <summary>
    /// Keeps the card at the given share of the area, never below the least size, but always leaves
    /// the margin clear, which wins over the least size. At 1366 wide: max(720, 1092.8) = 1092.8,
    /// under 1334, so 1092.8. At 700 wide: max(720, 560) = 720, capped at 668.
    /// </summary>
    private static double Fit(double area, double least) =>
        System.Math.Min(area - Room, System.Math.Max(least, area * Share));

    /// <summary>
    /// Keyboard behaviour the layer implements itself: Escape cancels, Up and Down move through the
    /// approvers, and Enter in the password field approves.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys with any modifier pass through untouched.
        if (bound is not { } viewModel || e.KeyModifiers != KeyModifiers.None)
            return;

        switch (e.Key)
        {
            case Key.Escape:
                viewModel.Cancel();
                e.Handled = true;
                break;

            // Arrows are claimed only on the approver step with approvers to move through;
            // elsewhere they reach the focused control.
            case Key.Up or Key.Down when viewModel is { IsApproverStep: true, HasApprovers: true }:
                viewModel.MoveSelection(e.Key == Key.Up ? -1 : 1);
                e.Handled = true;
                break;

            // Approve is reachable only from the step it acts on, and only once a credential is typed.
            case Key.Enter when viewModel.IsApproverStep && e.Source is TextBox:
                viewModel.Approve();
                e.Handled = true;
                break;
        }
    }

    /// <summary>Moves the caret into the field the cashier has been told to fill in.</summary>
    private void FocusEntry()
    {
        if (bound is null || !IsVisible)
            return;

        // Laid out first, so a step that has just been revealed has its controls to focus.
        UpdateLayout();

        if (bound.IsReviewStep)
        {
            // The minimum is the focus when it is offered.
            var focus = bound.OffersMinimum ? sellAtMinimumButton : continueButton;
            focus?.Focus(NavigationMethod.Unspecified);
            return;
        }

        if (!bound.ShowsCredential)
        {
            var item = approverList?.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault();
            item?.Focus(NavigationMethod.Unspecified);
            return;
        }

        // Focus is set on the ValidatedTextBox inside the password host, where the caret belongs.
        passwordEntry?.GetVisualDescendants().OfType<ValidatedTextBox>().FirstOrDefault()?
            .Focus(NavigationMethod.Unspecified);
    }

    private void OnContinue(object? sender, RoutedEventArgs e)
    {
        // A pending preparation is ended first so the credential step is not reached while still
        // transparent and ignoring the pointer.
        EndPreparation();
        bound?.Continue();
    }

    private void OnSellAtMinimum(object? sender, RoutedEventArgs e) => bound?.SellAtMinimum();
    private void OnBack(object? sender, RoutedEventArgs e) => bound?.Back();
    private void OnApprove(object? sender, RoutedEventArgs e) => bound?.Approve();
    private void OnCancel(object? sender, RoutedEventArgs e) => bound?.Cancel();
}
