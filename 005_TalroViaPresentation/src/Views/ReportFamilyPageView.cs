/*
 * Builds a report family page in code: a heading and a wrapping tab strip (or a hint when there
 * are no tabs) docked on top, with a body below. An export dialog and a filters panel are layered
 * over the page in a root grid. Most parts bind to the family model through DataContext, while the
 * two overlays take their own context from the current report and their visibility from the family
 * model. The view listens to the model's PropertyChanged and re-runs ShowCurrent, which syncs the
 * tab selection and the body. Tab clicks write SelectedKey back to the model, and page show and
 * hide calls are forwarded to it.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One report family's page (sales, stock, customers, suppliers, financial, staff): the family's tabs across the
/// top, the heading of what is shown, and the selected tab's report below — a <see cref="ReportPageView"/> over
/// the tab's <see cref="ReportPageViewModel"/>, or the tab's own surface when it brings one. Built in code over a
/// <see cref="ReportFamilyPageViewModel"/> given as DataContext; the composition opens the model.
/// </summary>
public sealed class ReportFamilyPageView : UserControl, IPageViewLifecycle
{
    private readonly ListBox tabs;
    private readonly ContentControl body = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// A single report view is reused for every tab; only its DataContext changes.
    /// </summary>
    private readonly ReportPageView reportView = new();
    /// <summary>
    /// The model currently subscribed to, kept so the view can unsubscribe from it when DataContext
    /// changes.
    /// </summary>
    private ReportFamilyPageViewModel? watched;
    /// <summary>
    /// True while ShowCurrent sets the selection, so SelectionChanged does not echo that change
    /// back into the model.
    /// </summary>
    private bool choosingTab;

    /// <summary>Creates the page; its content binds to the DataContext set afterwards.</summary>
    public ReportFamilyPageView()
    {
        var heading = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        heading.Classes.Add("page-title");
        heading.Bind(TextBlock.TextProperty, new Binding("Heading"));

        tabs = new ListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<ReportTabItem>((_, _) =>
            {
                var label = new TextBlock { Margin = new Thickness(8, 4) };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                return label;
            }),
        };
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tabs"));
        tabs.Bind(IsVisibleProperty, new Binding("HasTabs"));
        tabs.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("Text.TabsName"));
        tabs.SelectionChanged += (_, _) =>
        {
            // Only selections the user makes reach the model. A cleared selection, or no model,
            // leaves SelectedKey untouched.
            if (!choosingTab && tabs.SelectedItem is ReportTabItem tab && watched is { } model)
            {
                model.SelectedKey = tab.Key;
            }
        };

        var noTabs = new TextBlock { TextWrapping = TextWrapping.Wrap };
        noTabs.Classes.Add("hint");
        noTabs.Bind(TextBlock.TextProperty, new Binding("NoTabsText"));
        // The negated binding makes exactly one of the tab strip and this hint visible.
        noTabs.Bind(IsVisibleProperty, new Binding("!HasTabs"));

        var top = new StackPanel { Spacing = 12, Margin = new Thickness(24, 24, 24, 12) };
        top.Children.Add(heading);
        top.Children.Add(tabs);
        top.Children.Add(noTabs);
        DockPanel.SetDock(top, Dock.Top);

        var export = new ReportExportDialog
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 560,
        };
        export.Bind(DataContextProperty, new Binding("Current.ExportDialog"));
        // The dialog's own context is the export's; whether it shows, and its name, are the family page's.
        export.Bind(IsVisibleProperty, new Binding("DataContext.IsExportOpen") { Source = this });
        export.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("DataContext.DialogAccessibleName") { Source = this });

        var filters = new ReportFiltersPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 720,
        };
        filters.Bind(DataContextProperty, new Binding("Current.FiltersPanel"));
        // Like the export dialog, this panel's context is the current report's filters, while its
        // visibility comes from the family page's context.
        filters.Bind(IsVisibleProperty, new Binding("DataContext.IsFiltersOpen") { Source = this });

        var page = new DockPanel();
        page.Children.Add(top);
        page.Children.Add(body);

        // The root grid has a single cell, so later children draw above the page; the overlays are
        // centred with capped widths.
        var root = new Grid();
        root.Children.Add(page);
        root.Children.Add(export);
        root.Children.Add(filters);
        Content = root;
    }

    private ReportFamilyPageViewModel? Model => DataContext as ReportFamilyPageViewModel;

    /// <inheritdoc />
    public void OnPageShown(bool firstTime) => Model?.OnShown(firstTime);

    /// <inheritdoc />
    public void OnPageHidden() => Model?.OnHidden();

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (watched is not null)
        {
            // Unsubscribing from the previous model stops it from driving ShowCurrent on this view
            // and from holding the view through the handler.
            watched.PropertyChanged -= OnModelChanged;
        }

        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
        }

        // Runs even when the new context is not a family model, clearing the selection and the
        // body.
        ShowCurrent();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means that all properties changed, so the view refreshes
        // too.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(ReportFamilyPageViewModel.SelectedKey)
                or nameof(ReportFamilyPageViewModel.Current)
                or nameof(ReportFamilyPageViewModel.CurrentContent)
                or nameof(ReportFamilyPageViewModel.HasContent))
        {
            ShowCurrent();
        }
    }

    /// <summary>Marks the selected tab and puts the tab's surface, or its report, in the body.</summary>
    private void ShowCurrent()
    {
        // Uses the watched model, which always matches the current DataContext after
        // OnDataContextChanged.
        var model = watched;
        choosingTab = true;
        try
        {
            // Finds the tab whose Key equals SelectedKey. If none matches, or there is no key,
            // FirstOrDefault yields null and no tab is shown as selected.
            tabs.SelectedItem = model?.SelectedKey is { } key
                ? System.Linq.Enumerable.FirstOrDefault(model.Tabs, tab => tab.Key == key)
                : null;
        }
        finally
        {
            // Resetting the flag in finally means user clicks still reach the model even if
            // setting the selection throws.
            choosingTab = false;
        }

        // A tab's own surface takes precedence over its report, and the body is emptied when there
        // is neither.
        if (model?.CurrentContent is { } surface)
        {
            body.Content = surface;
        }
        else if (model?.Current is { } report)
        {
            // The context is set before the view goes into the body, so it appears already bound
            // to this tab's report.
            reportView.DataContext = report;
            body.Content = reportView;
        }
        else
        {
            body.Content = null;
        }
    }
}
