/*
 * Code-behind for the Bulk Edit page that forwards clicks and key presses to a
 * BulkEditPageViewModel read from DataContext. Most handlers start an async model call without
 * awaiting it. Buttons inside list rows find their target by casting the sender's DataContext to
 * the row type. Key presses are caught on the tunnel route, so the model sees them before the
 * focused control does. The model's answer then decides whether to commit the sheet's edit, focus
 * find, or just stop the event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Bulk Edit page. Holds the item panels and item templates used by the
/// page's lists: row summaries, "start from row" buttons, the filter grid
/// and the multi-select filter pickers.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.InterchangeBulkEdit)]
public sealed partial class BulkEditPageView : UserControl
{
    public BulkEditPageView()
    {
        // StartList is a named control that InitializeComponent creates, so it has to run before
        // the template is assigned below.
        InitializeComponent();
        // The start cards are built in code, each wired to this view's OnStartClicked.
        StartList.ItemTemplate = new FuncDataTemplate<BulkEditStartRow>((_, _) => TemplateFactory.BuildStartRowButton(this));
        // Tunnel routing runs this handler on the way down to the focused element, for example a
        // TextBox editing a cell. A key the model marks handled therefore never reaches that
        // element.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the template and key handler are in place before
    /// DataContext is set; a null model throws.
    /// </summary>
    public BulkEditPageView(BulkEditPageViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
    }

    /// <summary>
    /// Null whenever DataContext is anything else, and then every handler below does nothing
    /// through the ?. calls.
    /// </summary>
    private BulkEditPageViewModel? Model => DataContext as BulkEditPageViewModel;

    /// <summary>The page's keys go to the model first, from the page and from a cell being edited.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var sheet = GridHost.SheetControl;
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // The third argument is null unless the sheet is editing. While it is editing, it is the
        // focused TextBox's text, or an empty string if focus is not on a TextBox. For example,
        // editing with "12" typed passes "12" and true.
        switch (Model?.HandleKey(e.Key, e.KeyModifiers, sheet.IsEditing ? (focused as TextBox)?.Text ?? string.Empty : null, focused is TextBox))
        {
            // The edit is committed before the event is marked handled, so the typed value is kept
            // in the sheet.
            case BulkEditKeyResult.HandledCloseEditor: sheet.CommitEdit(); e.Handled = true; break;
            case BulkEditKeyResult.HandledFocusFind: GridHost.FocusFind(); e.Handled = true; break;
            // Any other result, including the null that comes back when there is no model, leaves
            // e.Handled false, and the key carries on to its target.
            case BulkEditKeyResult.Handled: e.Handled = true; break;
        }
    }

    /// <summary>A start card picks where the products come from.</summary>
    private void OnStartClicked(object? sender, RoutedEventArgs e)
    {
        // Only a card whose DataContext is a BulkEditStartRow selects a start; any other sender is
        // ignored.
        if ((sender as Control)?.DataContext is BulkEditStartRow row)
            Model?.Choose.Select(row.Start);
    }

    /// <summary>
    /// The returned task is discarded, so the handler returns at once and does not observe when the
    /// call finishes or whether it fails.
    /// </summary>
    private void OnOpen(object? sender, RoutedEventArgs e) => _ = Model?.OpenAsync();

    // The chosen card's own adds: each puts its products on the pile the page opens.
    private void OnAddAllActive(object? sender, RoutedEventArgs e) => _ = Model?.Choose.AddAllActiveAsync();

    private void OnAddFilter(object? sender, RoutedEventArgs e) => _ = Model?.Choose.AddFilterAsync();

    private void OnAddOtherFilter(object? sender, RoutedEventArgs e) => _ = Model?.Choose.AddOtherFilterAsync();

    /// <summary>
    /// Uses the same row-from-DataContext pattern as the start cards, with a BulkEditPickRow.
    /// </summary>
    private void OnPick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BulkEditPickRow row)
            _ = Model?.Choose.PickAsync(row);
    }

    private void OnAddDocuments(object? sender, RoutedEventArgs e) => _ = Model?.Choose.AddTickedDocumentsAsync();

    private void OnAddImports(object? sender, RoutedEventArgs e) => _ = Model?.Choose.AddTickedImportsAsync();

    private void OnAddWorklist(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BulkEditWorklistRow row)
            _ = Model?.Choose.AddWorklistAsync(row);
    }

    private void OnAddCodes(object? sender, RoutedEventArgs e) => _ = Model?.Choose.AddCodesAsync();

    /// <summary>
    /// Unlike the adds, removal is synchronous and takes the chip's own BulkEditChosenSource.
    /// </summary>
    private void OnRemoveSource(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BulkEditChosenSource source)
            Model?.Choose.Remove(source);
    }

    private void OnOpenDraft(object? sender, RoutedEventArgs e) => _ = Model?.OpenDraftAsync();

    private void OnDiscardDraft(object? sender, RoutedEventArgs e) => Model?.DiscardDraft();

    private void OnChangeSource(object? sender, RoutedEventArgs e) => Model?.ChangeSource();

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.BackToGrid();

    private void OnDiscard(object? sender, RoutedEventArgs e) => _ = Model?.DiscardAsync();

    private void OnReview(object? sender, RoutedEventArgs e) => _ = Model?.ReviewAsync();

    private void OnSave(object? sender, RoutedEventArgs e) => _ = Model?.SaveAsync();

    private void OnOpenHistory(object? sender, RoutedEventArgs e) => _ = Model?.OpenHistoryAsync();

    private void OnCloseHistory(object? sender, RoutedEventArgs e) => Model?.History.Close();

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    private void OnLeaveDiscard(object? sender, RoutedEventArgs e) => Model?.LeaveDiscard();

    private void OnLeaveKeepEditing(object? sender, RoutedEventArgs e) => Model?.LeaveKeepEditing();

    private void OnLeaveKeepThem(object? sender, RoutedEventArgs e) => Model?.LeaveKeepThem();

    /// <summary>
    /// The three history handlers act on the BulkEditHistoryRow whose button was pressed and do
    /// nothing for any other sender.
    /// </summary>
    private void OnToggleHistoryChanges(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BulkEditHistoryRow row)
            _ = Model?.History.ToggleChangesAsync(row);
    }

    private void OnShowMoreHistoryChanges(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BulkEditHistoryRow row)
            _ = Model?.History.ShowMoreChangesAsync(row);
    }

    private void OnUndoHistory(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BulkEditHistoryRow row)
            _ = Model?.History.UndoAsync(row);
    }

    /// <summary>
    /// Settle buttons bypass the model: the item bound to the button records the first or second
    /// choice itself.
    /// </summary>
    private void OnSettleFirst(object? sender, RoutedEventArgs e) =>
        ((sender as Control)?.DataContext as BulkEditSettleItem)?.Choose1();

    private void OnSettleSecond(object? sender, RoutedEventArgs e) =>
        ((sender as Control)?.DataContext as BulkEditSettleItem)?.Choose2();

    /// <summary>
    /// Each builder returns new controls on every call, so no control instance is shared between
    /// lists or rows.
    /// </summary>
    private static class TemplateFactory
    {
        /// <summary>
        /// A virtualizing panel creates controls only for rows in view, which keeps long row lists
        /// cheap.
        /// </summary>
        public static Control BuildRowsPanel() => new VirtualizingStackPanel();

        /// <summary>
        /// The Heading and Description bindings resolve against whatever item the panel is given as
        /// DataContext, and both lines wrap instead of being clipped.
        /// </summary>
        public static Control BuildRowSummary()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            var heading = new TextBlock();
            heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
            heading.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(heading);

            var description = new TextBlock();
            description.Classes.Add("hint");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(description);

            return panel;
        }

        /// <summary>
        /// Takes the view so each card's Click can reach the private OnStartClicked. The "selected"
        /// class follows the item's IsSelected, letting styles mark the chosen card.
        /// </summary>
        public static Control BuildStartRowButton(BulkEditPageView view)
        {
            var button = new Button { Name = "StartRowButton" };
            button.Classes.Add("start-row");
            button.BindClass("selected", new Binding("IsSelected"), null!);
            button.Click += view.OnStartClicked;
            button.Margin = new Thickness(0, 0, 0, 4);

            var content = new StackPanel { Spacing = 2 };
            button.Content = content;

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            label.FontWeight = FontWeight.SemiBold;
            label.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(label);

            var detail = new TextBlock();
            detail.Classes.Add("hint");
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(detail);

            return button;
        }

        /// <summary>
        /// Filters fill the two columns left to right and then wrap, so five filters make three
        /// rows with the last one half empty.
        /// </summary>
        public static Control BuildFilterGridPanel() => new UniformGrid
        {
            Columns = 2,
            ColumnSpacing = 12,
            RowSpacing = 14,
        };

        /// <summary>
        /// SelectedOptions and SearchText are two-way, so picks and typed search text flow back to
        /// the bound item. Label feeds both the field caption and the box's BoxName.
        /// </summary>
        public static Control BuildMultiPickerField()
        {
            var field = new FilterField();
            field.Bind(FilterField.LabelProperty, new Binding("Label"));

            var picker = new MultiPickerBox();
            field.Content = picker;
            picker.Bind(MultiPickerBox.OptionsProperty, new Binding("Options"));
            picker.Bind(MultiPickerBox.SelectedOptionsProperty, new Binding("SelectedOptions") { Mode = BindingMode.TwoWay });
            picker.Bind(MultiPickerBox.SearchTextProperty, new Binding("SearchText") { Mode = BindingMode.TwoWay });
            // With FiltersLocally turned off, the box does not narrow Options by SearchText
            // itself.
            picker.FiltersLocally = false;
            picker.Bind(MultiPickerBox.PlaceholderProperty, new Binding("Placeholder"));
            picker.Bind(MultiPickerBox.SearchPlaceholderProperty, new Binding("SearchPlaceholder"));
            picker.Bind(MultiPickerBox.NoResultsTextProperty, new Binding("NoResultsText"));
            picker.Bind(MultiPickerBox.ClearLabelProperty, new Binding("ClearLabel"));
            picker.Bind(MultiPickerBox.BoxNameProperty, new Binding("Label"));

            return field;
        }

        /// <summary>
        /// A virtualizing panel, like BuildRowsPanel, so only visible list items get controls.
        /// </summary>
        public static Control BuildListPanel() => new VirtualizingStackPanel();
    }
}
