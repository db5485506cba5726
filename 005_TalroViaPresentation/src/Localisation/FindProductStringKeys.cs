namespace TalroVia.Presentation.Localisation;

public static class FindProductStringKeys
{
    /// <summary>
    /// Both commands start the search from Sales. The AddKeep one leaves the window open after it
    /// adds a line.
    /// </summary>
    public static readonly ResourceKey Command = ResourceKey.For("sales.command.find_product");
    public static readonly ResourceKey CommandAddKeep = ResourceKey.For("sales.command.find_product_add_keep");
    /// <summary>
    /// See-all has two forms: one for a known number of remaining results, one for when that number
    /// is not known.
    /// </summary>
    public static readonly ResourceKey SeeAll = ResourceKey.For("find.product.list.see_all");
    public static readonly ResourceKey SeeAllUnknown = ResourceKey.For("find.product.list.see_all_unknown");
    /// <summary>
    /// These are the key hints in the list's footer: select, open, close, and add.
    /// </summary>
    public static readonly ResourceKey HintSelect = ResourceKey.For("find.product.list.hint_select");
    public static readonly ResourceKey HintOpen = ResourceKey.For("find.product.list.hint_open");
    public static readonly ResourceKey HintClose = ResourceKey.For("find.product.list.hint_close");
    public static readonly ResourceKey HintAdd = ResourceKey.For("find.product.list.hint_add");
    /// <summary>
    /// These keys cover a family's options: the list of options, those that match the query, a way
    /// to show all, and which are being shown.
    /// </summary>
    public static readonly ResourceKey FamilyOptions = ResourceKey.For("find.product.list.family_options");
    public static readonly ResourceKey FamilyOptionsMatch = ResourceKey.For("find.product.list.family_options_match");
    public static readonly ResourceKey FamilyShowAll = ResourceKey.For("find.product.list.family_show_all");
    public static readonly ResourceKey FamilyShowing = ResourceKey.For("find.product.list.family_showing");
    /// <summary>
    /// These are the joiners used to build lists inside a row: a divider, the separator between
    /// items, and the word before the last item.
    /// </summary>
    public static readonly ResourceKey Divider = ResourceKey.For("find.product.list.divider");
    public static readonly ResourceKey ListSeparator = ResourceKey.For("find.product.list.list_separator");
    public static readonly ResourceKey ListLast = ResourceKey.For("find.product.list.list_last");
    /// <summary>
    /// Each FoundBy key says which field matched the query. Each Label key below names that field
    /// in the row.
    /// </summary>
    public static readonly ResourceKey FoundByBrand = ResourceKey.For("find.product.list.found_by_brand");
    public static readonly ResourceKey FoundByCategory = ResourceKey.For("find.product.list.found_by_category");
    public static readonly ResourceKey FoundByGenericName = ResourceKey.For("find.product.list.found_by_generic_name");
    public static readonly ResourceKey FoundBySalt = ResourceKey.For("find.product.list.found_by_salt");
    public static readonly ResourceKey FoundByTag = ResourceKey.For("find.product.list.found_by_tag");
    public static readonly ResourceKey FoundByBarcode = ResourceKey.For("find.product.list.found_by_barcode");
    public static readonly ResourceKey FoundByCloseMatch = ResourceKey.For("find.product.list.found_by_close_match");
    public static readonly ResourceKey LabelBrand = ResourceKey.For("find.product.list.label_brand");
    public static readonly ResourceKey LabelCategory = ResourceKey.For("find.product.list.label_category");
    public static readonly ResourceKey LabelGenericName = ResourceKey.For("find.product.list.label_generic_name");
    public static readonly ResourceKey LabelSalt = ResourceKey.For("find.product.list.label_salt");
    public static readonly ResourceKey LabelTag = ResourceKey.For("find.product.list.label_tag");
    public static readonly ResourceKey LabelBarcode = ResourceKey.For("find.product.list.label_barcode");
    public static readonly ResourceKey LabelCloseMatch = ResourceKey.For("find.product.list.label_close_match");
    /// <summary>
    /// A device-code match is labelled either as an IMEI or as a serial, so it has two labels but
    /// only one FoundBy key.
    /// </summary>
    public static readonly ResourceKey FoundByDeviceCode = ResourceKey.For("find.product.list.found_by_device_code");
    public static readonly ResourceKey LabelImei = ResourceKey.For("find.product.list.label_imei");
    public static readonly ResourceKey LabelSerial = ResourceKey.For("find.product.list.label_serial");
    /// <summary>
    /// This is the sentence used for a close match, where the query did not match exactly.
    /// </summary>
    public static readonly ResourceKey CloseMatchSentence = ResourceKey.For("find.product.list.close_match_sentence");
    /// <summary>
    /// These keys describe a pack: what it contains, what its inner pack contains, and the price
    /// per unit.
    /// </summary>
    public static readonly ResourceKey Contents = ResourceKey.For("find.product.list.contents");
    public static readonly ResourceKey ContentsInner = ResourceKey.For("find.product.list.contents_inner");
    public static readonly ResourceKey PerUnit = ResourceKey.For("find.product.list.per_unit");
    /// <summary>
    /// This shows the lowest and highest price across a family's options.
    /// </summary>
    public static readonly ResourceKey PriceRange = ResourceKey.For("find.product.list.price_range");
    public static readonly ResourceKey DetailSeparator = ResourceKey.For("find.product.list.detail_separator");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("find.product.list.key_enter");
}

public static class FindWindowStringKeys
{
    /// <summary>
    /// These are the window's title and the search field's hint and accessible name.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("find.window.title");
    public static readonly ResourceKey Subtitle = ResourceKey.For("find.window.subtitle");
    public static readonly ResourceKey SearchHint = ResourceKey.For("find.window.search_hint");
    public static readonly ResourceKey SearchName = ResourceKey.For("find.window.search_name");
    /// <summary>
    /// Each filter has a heading and an "any" choice; price uses a from and a to field, each with
    /// its own accessible name.
    /// </summary>
    public static readonly ResourceKey FilterCategory = ResourceKey.For("find.window.filter_category");
    public static readonly ResourceKey FilterBrand = ResourceKey.For("find.window.filter_brand");
    public static readonly ResourceKey AnyCategory = ResourceKey.For("find.window.any_category");
    public static readonly ResourceKey AnyBrand = ResourceKey.For("find.window.any_brand");
    public static readonly ResourceKey InStockOnly = ResourceKey.For("find.window.in_stock_only");
    public static readonly ResourceKey FilterPrice = ResourceKey.For("find.window.filter_price");
    public static readonly ResourceKey PriceFrom = ResourceKey.For("find.window.price_from");
    public static readonly ResourceKey PriceTo = ResourceKey.For("find.window.price_to");
    public static readonly ResourceKey PriceFromName = ResourceKey.For("find.window.price_from_name");
    public static readonly ResourceKey PriceToName = ResourceKey.For("find.window.price_to_name");
    public static readonly ResourceKey FilterCondition = ResourceKey.For("find.window.filter_condition");
    /// <summary>
    /// These are the condition filter's two values, new and used.
    /// </summary>
    public static readonly ResourceKey ConditionNew = ResourceKey.For("find.window.condition_new");
    public static readonly ResourceKey ConditionUsed = ResourceKey.For("find.window.condition_used");
    /// <summary>
    /// This is the PTA filter; PtaNot below is its other value.
    /// </summary>
    public static readonly ResourceKey FilterPta = ResourceKey.For("find.window.filter_pta");
    public static readonly ResourceKey PtaApproved = ResourceKey.For("find.window.pta_approved");
    /// <summary>
    /// A brand whose devices take no PTA answer — reachable through the Any entry, and the
    /// row itself says so on its brand badge, so the chosen filter never reads as the
    /// answer.
    /// </summary>
    public static readonly ResourceKey PtaNot = ResourceKey.For("find.window.pta_not");
    /// <summary>
    /// Clearing the filters puts every one of them back to its "any" choice.
    /// </summary>
    public static readonly ResourceKey ClearFilters = ResourceKey.For("find.window.clear_filters");

    /// <summary>
    /// The count of results is worded apart from the device count, since a unit is counted
    /// differently.
    /// </summary>
    public static readonly ResourceKey ResultsCount = ResourceKey.For("find.window.results_count");

    /// <summary>"{0} {1}" — a designation and its device count, one unit counted for one.</summary>
    public static readonly ResourceKey DevicesCount = ResourceKey.For("find.window.devices_count");
    /// <summary>
    /// These are how many families are open, and the joiner between parts of the summary.
    /// </summary>
    public static readonly ResourceKey FamiliesOpen = ResourceKey.For("find.window.families_open");
    public static readonly ResourceKey SummaryJoin = ResourceKey.For("find.window.summary_join");
    /// <summary>
    /// This is the sort label and the three sort orders: best match, price, and name.
    /// </summary>
    public static readonly ResourceKey SortLabel = ResourceKey.For("find.window.sort_label");
    public static readonly ResourceKey SortBest = ResourceKey.For("find.window.sort_best");
    public static readonly ResourceKey SortPrice = ResourceKey.For("find.window.sort_price");
    public static readonly ResourceKey SortName = ResourceKey.For("find.window.sort_name");
    /// <summary>
    /// This says more results lie below the visible rows.
    /// </summary>
    public static readonly ResourceKey MoreBelow = ResourceKey.For("find.window.more_below");
    /// <summary>
    /// These are the units section's heading, its note, and the line used when units tie.
    /// </summary>
    public static readonly ResourceKey UnitsHeading = ResourceKey.For("find.window.units_heading");
    public static readonly ResourceKey UnitsNote = ResourceKey.For("find.window.units_note");
    public static readonly ResourceKey UnitsTie = ResourceKey.For("find.window.units_tie");
    /// <summary>
    /// These are the empty-result title and body. The NothingFilters pair below is for when the
    /// filters, not the query, ruled everything out.
    /// </summary>
    public static readonly ResourceKey NothingTitle = ResourceKey.For("find.window.nothing_title");
    public static readonly ResourceKey NothingBody = ResourceKey.For("find.window.nothing_body");
    /// <summary>
    /// This offers a near spelling when the query found nothing.
    /// </summary>
    public static readonly ResourceKey DidYouMean = ResourceKey.For("find.window.did_you_mean");

    /// <summary>
    /// The first line of the empty detail pane — and what Add does when nothing is selected,
    /// so the button's silence explains itself.
    /// </summary>
    public static readonly ResourceKey NothingSelected = ResourceKey.For("find.window.nothing_selected");

    /// <summary>
    /// The empty detail pane's second line. It used to repeat the footer's key advice ("up and down
    /// to move, Enter to add…") in a box the window no longer has; now it names the header columns,
    /// which are otherwise a reference nobody reads.
    /// </summary>
    public static readonly ResourceKey NothingSelectedHint = ResourceKey.For("find.window.nothing_selected_hint");

    /// <summary>
    /// "Looks in" and its six labels, written in the row's own voice. The row used to read "PKR 1,900
    /// product" spelled in four right-aligned columns, and match rules were shown only on a device — a
    /// medicine keeps all its names in one line beside its price, so it is the row that carries them.
    /// </summary>
    public static readonly ResourceKey LooksIn = ResourceKey.For("find.window.looks_in");
    public static readonly ResourceKey LooksInName = ResourceKey.For("find.window.looks_in_name");
    public static readonly ResourceKey LooksInSku = ResourceKey.For("find.window.looks_in_sku");
    public static readonly ResourceKey LooksInImei = ResourceKey.For("find.window.looks_in_imei");
    public static readonly ResourceKey LooksInTags = ResourceKey.For("find.window.looks_in_tags");
    public static readonly ResourceKey LooksInBarcode = ResourceKey.For("find.window.looks_in_barcode");
    public static readonly ResourceKey LooksInGeneric = ResourceKey.For("find.window.looks_in_generic");
    /// <summary>
    /// These are two matching rules named in the window: the order in which fields are tried, and
    /// how typos are allowed.
    /// </summary>
    public static readonly ResourceKey RuleOrder = ResourceKey.For("find.window.rule_order");
    public static readonly ResourceKey RuleTypos = ResourceKey.For("find.window.rule_typos");

    /// <summary>
    /// A query that found nothing, before anything has been said about it. Stated by the
    /// list and not by one detail pane — the list is the part of the window that looked.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("find.window.refused");
    public static readonly ResourceKey Close = ResourceKey.For("find.window.close");
    /// <summary>
    /// These are the forms of the Add button: keep the window open, name the item, add a pack, or
    /// add a device.
    /// </summary>
    public static readonly ResourceKey AddKeep = ResourceKey.For("find.window.add_keep");
    public static readonly ResourceKey AddNamed = ResourceKey.For("find.window.add_named");
    public static readonly ResourceKey AddPack = ResourceKey.For("find.window.add_pack");
    public static readonly ResourceKey AddDevice = ResourceKey.For("find.window.add_device");
    /// <summary>
    /// This opens a family's options instead of adding a line.
    /// </summary>
    public static readonly ResourceKey OpenOptions = ResourceKey.For("find.window.open_options");

    /// <summary>
    /// F2's own label. Said from Home as well as from inside a sale, so what Add would do here —
    /// a sale has to be open to receive a line — is never a mystery on the window itself.
    /// </summary>
    public static readonly ResourceKey AddNothing = ResourceKey.For("find.window.add_nothing");
    /// <summary>
    /// These are the accessible names for the details pane and the filter bar.
    /// </summary>
    public static readonly ResourceKey DetailsName = ResourceKey.For("find.window.details_name");
    public static readonly ResourceKey FiltersName = ResourceKey.For("find.window.filters_name");
    /// <summary>
    /// This is the hint shown before anything has been typed.
    /// </summary>
    public static readonly ResourceKey IdleHint = ResourceKey.For("find.window.idle_hint");

    public static readonly ResourceKey NothingFiltersTitle = ResourceKey.For("find.window.nothing_filters_title");
    public static readonly ResourceKey NothingFiltersBody = ResourceKey.For("find.window.nothing_filters_body");

    /// <summary>The "Any" that opens a filter's combo's own list — a thing, never "All" again.</summary>
    public static readonly ResourceKey FilterAny = ResourceKey.For("find.window.filter_any");

    /// <summary>A filter's name, read aloud the way its glyph read itself.</summary>
    public static readonly ResourceKey FilterSearch = ResourceKey.For("find.window.filter_search");
}
