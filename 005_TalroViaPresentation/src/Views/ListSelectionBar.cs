using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The two bulk-selection buttons and the selected-count that sit above a
/// table.
/// </summary>
public sealed partial class ListSelectionBar : StackPanel
{
    /// <summary>Identifies the <see cref="Selection"/> property.</summary>
    public static readonly StyledProperty<IListSelection?> SelectionProperty =
        AvaloniaProperty.Register<ListSelectionBar, IListSelection?>(nameof(Selection));

    /// <summary>Identifies the <see cref="Text"/> property.</summary>
    public static readonly StyledProperty<ListSelectionText?> TextProperty =
        AvaloniaProperty.Register<ListSelectionBar, ListSelectionText?>(nameof(Text));

    /// <summary>Identifies the <see cref="SelectAllName"/> property.</summary>
    public static readonly StyledProperty<string?> SelectAllNameProperty =
        AvaloniaProperty.Register<ListSelectionBar, string?>(nameof(SelectAllName));

    /// <summary>Identifies the <see cref="DeselectName"/> property.</summary>
    public static readonly StyledProperty<string?> DeselectNameProperty =
        AvaloniaProperty.Register<ListSelectionBar, string?>(nameof(DeselectName));

    private readonly TextBlock selectedCount;
    private readonly Button selectAll;
    private readonly Button deselect;
    private IListSelection? watched;

    /// <summary>
    /// The bar reads "N selected", then offers to choose every row or none; it shows only while rows can be chosen
    /// and some are.
    /// </summary>
    public ListSelectionBar()
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        Spacing = 12;
        Classes.Add("list-selection-bar");
        selectedCount = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        selectAll = new Button();
        selectAll.Classes.Add("link");
        selectAll.Click += OnSelectAll;
        deselect = new Button();
        deselect.Classes.Add("link");
        deselect.Click += OnDeselect;
        Children.Add(selectedCount);
        Children.Add(selectAll);
        Children.Add(deselect);
        Show();
    }

    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        Watch(Selection);
        Show();
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromLogicalTree(e);
        if (watched is not null)
            watched.PropertyChanged -= OnSelectionMoved;
    }

    // Brings the count, the two actions' words and names, and the bar's own visibility up to date.
    private void Show()
    {
        var selection = Selection;
        int count = selection?.SelectedCount ?? 0;
        IsVisible = selection is { CanSelect: true } && count > 0;
        selectedCount.Text = Text?.SelectedCount(count) ?? string.Empty;
        selectAll.Content = Text?.SelectAll;
        deselect.Content = Text?.Deselect;
        Avalonia.Automation.AutomationProperties.SetName(selectAll, SelectAllName ?? Text?.SelectAll);
        Avalonia.Automation.AutomationProperties.SetName(deselect, DeselectName ?? Text?.Deselect);
    }

    /// <summary>Gets or sets the selection this bar drives.</summary>
    public IListSelection? Selection
    {
        get => GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    /// <summary>
    /// Gets or sets the bar's own texts: the button captions and the
    /// selected-count wording.
    /// </summary>
    public ListSelectionText? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Gets or sets the automation name the select-all button is given.</summary>
    public string? SelectAllName
    {
        get => GetValue(SelectAllNameProperty);
        set => SetValue(SelectAllNameProperty, value);
    }

    /// <summary>Gets or sets the automation name the deselect button is given.</summary>
    public string? DeselectName
    {
        get => GetValue(DeselectNameProperty);
        set => SetValue(DeselectNameProperty, value);
    }

    /// <summary>
    /// Watches a newly set selection and refreshes the bar when the
    /// selection, its texts or the button names change.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A new selection has to be rewired before Show runs, so the bar reflects the new source
        // and stops listening to the old one.
        if (change.Property == SelectionProperty)
        {
            Watch(change.NewValue as IListSelection);
            Show();
            return;
        }

        if (change.Property == TextProperty
            || change.Property == SelectAllNameProperty
            || change.Property == DeselectNameProperty)
        {
            Show();
        }
    }

    private void Watch(IListSelection? source)
    {
        // Unhooking the previous source first means a bar never listens to two selections, and an
        // old selection cannot keep refreshing this bar.
        if (watched is not null)
            watched.PropertyChanged -= OnSelectionMoved;
        watched = source;

        // The handler is hooked only while the bar is in the logical tree, so a detached bar holds
        // no subscription that would keep it reachable from the selection.
        if (watched is not null && ((ILogical)this).IsAttachedToLogicalTree)
            watched.PropertyChanged += OnSelectionMoved;
    }

    private void OnSelectionMoved(object? sender, PropertyChangedEventArgs e) => Show();

    /// <summary>
    /// With no selection set, the buttons do nothing.
    /// </summary>
    private void OnSelectAll(object? sender, RoutedEventArgs e) => Selection?.SelectAll();

    private void OnDeselect(object? sender, RoutedEventArgs e) => Selection?.Deselect();
}
