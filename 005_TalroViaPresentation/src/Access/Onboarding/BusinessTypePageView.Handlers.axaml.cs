using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// The CREATE branch's branch-type moment. The branch-type tiles sit in a single 5-column
/// <c>UniformGrid</c>. The page's <c>RefusalLine</c> and preset-lines card sit below them.
/// The page owns its own keyboard/focus model. On load, focus goes to the picked tile, or to the
/// first tile before a pick. An unmodified Enter on the tile host presses Continue through the
/// page's primary action while the picked tile can continue. Nothing is globally intercepted:
/// the rule is scoped to the tile host.
/// </summary>
public sealed partial class BusinessTypePageView : UserControl
{
    public BusinessTypePageView(BusinessTypePageViewModel viewModel)
    {
        System.ArgumentNullException.ThrowIfNull(viewModel);

        DataContext = viewModel;
        InitializeComponent();

        // Tunnel routing lets the host see Enter before the focused tile does, so the tile's own
        // key handling cannot consume it first.
        Tiles.AddHandler(InputElement.KeyDownEvent, OnTilesPreviewKeyDown, RoutingStrategies.Tunnel);
        // Posting at Loaded priority defers focus until the tile containers exist; if none is
        // realized yet, ContainerFromIndex gives null and nothing is focused.
        Loaded += (_, _) => Dispatcher.UIThread.Post(FocusTile, DispatcherPriority.Loaded);
    }

    // Takes focus on the picked tile's container (or the first one before a pick).
    private void FocusTile()
    {
        var tiles = Tiles;
        // SelectedIndex is -1 before a pick, so it clamps to the first tile: -1 becomes 0, while 3
        // stays 3.
        var index = System.Math.Max(tiles.SelectedIndex, 0);
        (tiles.ContainerFromIndex(index) as InputElement)?.Focus();
    }

    // Single-path Enter → Continue: while the picked tile can continue (CanContinue), an unmodified
    // Enter fires the page's primary via SetupPage.PressPrimary. Enter stays unhandled while
    // CanContinue is false. Shift+Enter and every other modifier combination also fall through
    // unhandled.
    private void OnTilesPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // A null or foreign DataContext also leaves Enter unhandled.
        if (DataContext is not BusinessTypePageViewModel { CanContinue: true })
        {
            return;
        }

        // Handled only when PressPrimary reports a press, so an unpressed Enter keeps routing.
        e.Handled = Page.PressPrimary();
    }

    private void OnContinue(object? sender, RoutedEventArgs e) => ((BusinessTypePageViewModel)DataContext!).Continue();

    private void OnBack(object? sender, RoutedEventArgs e) => ((BusinessTypePageViewModel)DataContext!).GoBack();
}

/// <summary>
/// One branch-type tile: its kind, glyph, display name, one-line description and whether it can be picked.
/// </summary>
/// <param name="Type">The kind this tile represents.</param>
/// <param name="Glyph">The FluentIcons symbol the tile card renders.</param>
/// <param name="Name">The tile's display name.</param>
/// <param name="Line">The tile's one-line kind description.</param>
/// <param name="IsAvailable">Whether the kind can be picked.</param>
public sealed record BusinessTypeTile(AccessBusinessType Type, FluentIcons.Common.Symbol Glyph, string Name,
    string Line, bool IsAvailable = true);
