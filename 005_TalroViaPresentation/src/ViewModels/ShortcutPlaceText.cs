using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What each row's "where" means — for the accessibility label, the pane's count line, and anything else
/// that has to carry the column's meaning in words.
/// </summary>
public static class ShortcutPlaceText
{
    /// <summary>
    /// Names a shortcut's place in its own words; a binding tied to a screen names that screen.
    /// </summary>
    /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="binding"/>'s screen is one no page owns — a screen key added to the catalogue and to the routes without a name here, where the catalogue's own test already looks.</exception>
    public static string Of(ILocaliser localiser, ShortcutBinding binding)
    {
        // Only the localiser is checked; the binding is read straight away, so a missing binding
        // fails on its Scope.
        System.ArgumentNullException.ThrowIfNull(localiser);
        // Local, Global and Window each have a fixed phrase; any other scope names its screen when
        // it has one, else falls back to the page phrase.
        return binding.Scope switch
        {
            ShortcutScope.Counter => localiser.Text(KeyboardStringKeys.PlaceCounter),
            ShortcutScope.Everywhere => localiser.Text(KeyboardStringKeys.PlaceEverywhere),
            ShortcutScope.Window => localiser.Text(KeyboardStringKeys.PlaceWindow),
            _ => binding.Screen is { } screen
                ? localiser.Text(KeyboardStringKeys.PlaceScreen, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["screen"] = localiser.Text(ScreenName(screen)) })
                : localiser.Text(KeyboardStringKeys.PlacePage),
        };
    }

    /// <summary>
    /// The same thing keyed by a command rather than a binding — the command's row is looked up in
    /// <see cref="ShortcutProfile.Shipped"/>.
    /// </summary>
    public static string OfCommand(ILocaliser localiser, SalesCommand command)
        => Of(localiser, ShortcutProfile.Shipped.FirstOrDefault(binding => binding.Command == command));

    /// <summary>The name of the screen a screen key stands for.</summary>
    /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="screen"/> is one no page owns — a screen key added to the catalogue and to the routes without a name here, where the catalogue's own test already looks.</exception>
    private static ResourceKey ScreenName(string screen) => screen switch
    {
        "counts" => KeyboardStringKeys.ScreenCounts,
        "attendance" => KeyboardStringKeys.ScreenAttendance,
        "goods-received" => KeyboardStringKeys.ScreenGoodsReceived,
        "setup" => KeyboardStringKeys.ScreenSetup,
        "dashboard" => KeyboardStringKeys.ScreenDashboard,
        "signin" => KeyboardStringKeys.ScreenSignIn,
        "labels" => KeyboardStringKeys.ScreenLabels,
        "devices" => KeyboardStringKeys.ScreenDevices,
        "products" => KeyboardStringKeys.ScreenProducts,
        "unpaid-bill" => KeyboardStringKeys.ScreenUnpaidBill,
        "bulk-edit" => KeyboardStringKeys.ScreenBulkEdit,
        "catalogue-library" => KeyboardStringKeys.ScreenCatalogueLibrary,
        "find-product" => KeyboardStringKeys.ScreenFindProduct,
        _ => throw new System.ArgumentOutOfRangeException(nameof(screen), screen, "A screen that owns a key needs a name for the editor's Where column."),
    };
}
