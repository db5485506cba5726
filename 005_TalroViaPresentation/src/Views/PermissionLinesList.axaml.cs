using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

// The Manage-permission list (the shared editor's lines): grey grouped rows with a check box per
// permission and an optional limit field. Roles-only
// -- the editor itself (and so this) is reached only by role-based operators.
// A data template is chosen by each row's class and state: headings, toggles, limit rows and
// locked rows. The list scrolls to its top when the editor rebuilds its rows.
[EditionFeature(Feature.RoleBasedPermissions)]
public sealed partial class PermissionLinesList : UserControl
{
    private StaffRoleEditorViewModel? watched;

    public PermissionLinesList()
    {
        InitializeComponent();
        ChooseRows();
        DataContextChanged += (_, _) => Attach();
    }

    private StaffRoleEditorViewModel? Editor => DataContext as StaffRoleEditorViewModel;

    private void ChooseRows()
    {
        // If any of the four keyed templates is missing, the list keeps its default item template
        // rather than rendering some row kinds with nothing.
        if (FindTemplate("PermHeading") is not { } heading ||
            FindTemplate("PermLine") is not { } line ||
            FindTemplate("PermLimitLine") is not { } limitLine ||
            FindTemplate("PermLockedLine") is not { } locked)
        {
            return;
        }

        // The template is built in code because the row class alone cannot pick it: a locked line
        // wins over a limit line, and a limit line over a plain one, so the order of the switch
        // arms matters.
        Lines.ItemTemplate = new FuncDataTemplate(
            data => data is PermissionHeadingRow or PermissionLineRow,
            (data, _) => data switch
            {
                PermissionHeadingRow => heading.Build(data),
                PermissionLineRow { IsFixed: true } => locked.Build(data),
                PermissionLineRow { HasLimit: true } => limitLine.Build(data),
                PermissionLineRow => line.Build(data),
                _ => null
            },
            false);
    }

    private IDataTemplate? FindTemplate(string key) =>
        Resources.TryGetResource(key, null, out var value) ? value as IDataTemplate : null;

    private void Attach()
    {
        // Unhooks the previous editor before hooking the new one, so a replaced DataContext no
        // longer scrolls this list.
        if (watched is not null) watched.ListRows.CollectionChanged -= OnRowsChanged;
        watched = Editor;
        if (watched is not null) watched.ListRows.CollectionChanged += OnRowsChanged;
    }

    private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only a full rebuild (Reset) starts again at the top edge; other changes keep the scroll position.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset) return;

        // Posted at Background priority so the scroll runs after the rebuilt rows are laid out.
        Dispatcher.UIThread.Post(ScrollToTop, DispatcherPriority.Background);
    }

    private void ScrollToTop()
    {
        // The ScrollViewer comes from the perm-list style's control template; without that style
        // there is none, and nothing scrolls.
        var scroller = Lines.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        scroller?.ScrollToHome();
    }
}
