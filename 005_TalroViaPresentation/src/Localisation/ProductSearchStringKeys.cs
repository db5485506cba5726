namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the shared find-a-product search - <c>component.product_search.*</c>,
/// slice 22, the one widget the sales screen, the purchases screen and the quotation
/// draft workspace all mount. One keyboard shortcut and one switch command, identical
/// for every cart (the UI-consistency point): Alt+⇆ is the widest-reaching shortcut in
/// the app and must never drift per screen.
///
/// The switch command reuses the top bar's <c>topbar.shortcuts.switch_search_mode</c>
/// VALUE under sales' command namespace - one phrase, one word in the scan
/// case-insensitive substring matching that finds a displayable phrase by the words its
/// operators already see. The mode controls' and hints' own keys ride
/// <c>ProductSearchStringKeys.Mode*</c> and <c>Hint*</c>.
/// </summary>
public static class ProductSearchStringKeys
{
    /// <summary>
    /// This key lives under sales.command.* on purpose: the command palette lists it with the sales
    /// commands, while the mode and hint keys below stay under component.product_search.*.
    /// </summary>
    public static readonly ResourceKey CommandSwitchMode = ResourceKey.For("sales.command.switch_search_mode");

    /// <summary>"Everything" - the default mode, matching the loose text the folk's memory recalls from sales.</summary>
    public static readonly ResourceKey ModeEverything = ResourceKey.For("component.product_search.mode.everything");

    /// <summary>"Barcode" - exact code only, never a substring, and literal: % and _ are ordinary characters.</summary>
    public static readonly ResourceKey ModeBarcode = ResourceKey.For("component.product_search.mode.barcode");

    /// <summary>"Title" - a name or title search, substring for substring.</summary>
    public static readonly ResourceKey ModeTitle = ResourceKey.For("component.product_search.mode.title");

    /// <summary>"Name, barcode, SKU, remarks, category or tag" - the Everything hint, deliberately listing three of the six things the search reads so the folk sees why a slow product turns up by what it's called.</summary>
    public static readonly ResourceKey HintEverything = ResourceKey.For("component.product_search.hint.everything");

    /// <summary>"Barcode - exact code only" - the Barcode hint.</summary>
    public static readonly ResourceKey HintBarcode = ResourceKey.For("component.product_search.hint.barcode");

    /// <summary>"Title, substring" - the Title hint.</summary>
    public static readonly ResourceKey HintTitle = ResourceKey.For("component.product_search.hint.title");

    /// <summary>"Searching..." - the suggestion dropdown's pending-query notice, shown in the result slot while the debounce waits out between keystrokes. Without it the folk saw last query's rows a beat after each keystroke until the new search landed: modal live search that lags the input on the fast path.</summary>
    public static readonly ResourceKey Searching = ResourceKey.For("component.product_search.searching");
}
