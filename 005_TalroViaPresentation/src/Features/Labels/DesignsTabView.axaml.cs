using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The Designs landing, owned as one view. Four faces share one surface: the
/// page model decides which one is up, and this host switches and focuses
/// them. The modal layer carries the dialogs and the back-leave question, and
/// the Format keyboard commands live here. The tab's page keys come from the
/// model's Words.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed partial class DesignsTabView : UserControl
{
    private readonly DesignsPageViewModel model;

    private DesignsMode shownMode = DesignsMode.List;

    public DesignsTabView()
    {
        InitializeComponent();
        model = null!;
    }

    /// <summary>The tab over its page model, as the page composes it.</summary>
    public DesignsTabView(DesignsPageViewModel model)
        : this()
    {
        ArgumentNullException.ThrowIfNull(model);
        this.model = model;
        DataContext = model;
        model.PropertyChanged += OnModelChanged;
        // Detaching drops the model subscription so a view that has left the tree no longer reacts
        // to model changes.
        DetachedFromVisualTree += (_, _) => model.PropertyChanged -= OnModelChanged;
        // Focus is posted at Loaded priority so the faces are laid out before one of them takes
        // focus.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(FocusFace, DispatcherPriority.Loaded);
        AddHandler(KeyDownEvent, OnPreviewKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDownBubbled, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private TalroVia.Presentation.Keyboard.PageKeys Keys
        => model.Words.Keys;

    public DesignsPageViewModel Model => model;

    /// <summary>Whether the page shell hides its tab strip for the face that
    /// is up.</summary>
    public bool HidesTabs => model.HidesTabs;

    public async Task StartAsync(BarcodeLabelsIntent intent)
    {
        // The designs load first, so the intent is applied against a filled model.
        await model.LoadAsync();
        await model.ApplyIntentAsync(intent);
    }

    /// <summary>The page keys: navigation and print on whichever face is up,
    /// unless the modal layer holds them.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only the dialog and list handlers use this; Paper, Format and Editor match keys by their
        // own rules.
        bool bare = e.KeyModifiers == KeyModifiers.None;
        // An open dialog takes every key before any face does.
        if (model.IsDialogOpen)
        {
            OnDialogKeyDown(e, bare);
            return;
        }
        switch (model.Mode)
        {
            case DesignsMode.List:
                OnListKeyDown(e, bare);
                break;
            case DesignsMode.Paper:
            case DesignsMode.Format:
                // On Paper and Format, the print key moves forward instead of printing.
                if (Keys.Matches(SalesCommand.PagePrint, e))
                {
                    e.Handled = true;
                    // Fire and forget: the key is marked handled before the step finishes.
                    _ = model.NextAsync();
                }
                else if (e.KeyModifiers == KeyModifiers.Alt && e.Key == Key.Left && model.IsFormat)
                {
                    e.Handled = true;
                    model.Back();
                }
                break;
            case DesignsMode.Editor:
                if (Keys.Matches(SalesCommand.PageSave, e))
                {
                    e.Handled = true;
                    _ = model.SaveEditorAsync();
                }
                break;
        }
    }

    /// <summary>A bare Escape that no face has handled asks the model to
    /// leave the current face, unless a dialog is open.</summary>
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // This runs on the bubbling pass, so any face that handled Escape first keeps it.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }
        // Escape stays unhandled when the model declines to leave, so outer handlers may still act
        // on it.
        if (!model.IsDialogOpen && model.RequestLeave())
        {
            e.Handled = true;
        }
    }

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => model.CloseDialog();
    private void OnAddSizeCancel(object? sender, RoutedEventArgs e) => model.CloseDialog();
    /// <summary>
    /// With no add-size dialog up, the null check makes the button do nothing.
    /// </summary>
    private void OnAddSizeSave(object? sender, RoutedEventArgs e) => _ = model.AddSize?.SaveAsync();
    private void OnCategoriesCancel(object? sender, RoutedEventArgs e) => model.CloseDialog();
    private void OnCategoriesSave(object? sender, RoutedEventArgs e) => _ = model.Categories?.SaveAsync();
    private void OnQuestionCancel(object? sender, RoutedEventArgs e) => model.Confirm?.Cancel();
    private void OnQuestionConfirm(object? sender, RoutedEventArgs e) => _ = model.Confirm?.ConfirmAsync();
    private void OnRenameCancel(object? sender, RoutedEventArgs e) => model.CloseDialog();
    private void OnRenameSave(object? sender, RoutedEventArgs e) => model.RenameAsync();

    /// <summary>A new face takes focus once it is up; an opening dialog takes it on its first field.</summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (model.Mode != shownMode)
        {
            shownMode = model.Mode;
            Dispatcher.UIThread.Post(FocusFace, DispatcherPriority.Loaded);
        }

        if (e.PropertyName is null or "" or nameof(DesignsPageViewModel.Dialog))
        {
            Dispatcher.UIThread.Post(FocusDialog, DispatcherPriority.Loaded);
        }
    }

    /// <summary>Focus for an open dialog: the rename box, or the question's safe answer.</summary>
    private void FocusDialog()
    {
        if (model.IsRenameOpen)
        {
            RenameBox.Focus(NavigationMethod.Unspecified);
            RenameBox.SelectAll();
        }
        else if (model.IsConfirmOpen)
        {
            QuestionCancel.Focus(NavigationMethod.Unspecified);
        }
    }

    /// <summary>The open dialog's keys: Escape closes it the safe way, Enter saves it.</summary>
    private void OnDialogKeyDown(KeyEventArgs e, bool bare)
    {
        if (!bare)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (model.IsConfirmOpen)
            {
                model.Confirm?.Cancel();
            }
            else
            {
                model.CloseDialog();
            }
        }
        else if (e.Key == Key.Enter && !model.IsConfirmOpen)
        {
            e.Handled = true;
            if (model.IsRenameOpen)
            {
                _ = model.RenameAsync();
            }
            else if (model.IsAddSizeOpen)
            {
                _ = model.AddSize?.SaveAsync();
            }
            else if (model.IsCategoriesOpen && model.Categories is { CanSave: true } categories)
            {
                _ = categories.SaveAsync();
            }
        }
    }

    /// <summary>The list's keys: a new design, and edit, duplicate or rename the selected card.</summary>
    private void OnListKeyDown(KeyEventArgs e, bool bare)
    {
        if (Keys.Matches(SalesCommand.PageNew, e))
        {
            e.Handled = true;
            _ = model.BeginNewDesignAsync();
            return;
        }

        if (model.SelectedCard is not { } card)
        {
            return;
        }

        if (Keys.Matches(SalesCommand.LabelsDuplicate, e))
        {
            e.Handled = true;
            _ = model.DuplicateAsync(card);
        }
        else if (Keys.Matches(SalesCommand.LabelsRename, e))
        {
            e.Handled = true;
            model.BeginRename(card);
        }
        else if (bare && e.Key == Key.Enter && card.CanEdit)
        {
            e.Handled = true;
            _ = model.EditAsync(card);
        }
    }

    /// <summary>Focus lands on the default field of the face that is up.</summary>
    private void FocusFace()
    {
        switch (model.Mode)
        {
            case DesignsMode.List:
                ListFace.FocusDefault();
                break;
            case DesignsMode.Paper:
                PaperFace.FocusDefault();
                break;
            case DesignsMode.Format:
                FormatFace.FocusDefault();
                break;
            case DesignsMode.Editor:
                EditorFace.FocusDefault();
                break;
        }
    }
}
