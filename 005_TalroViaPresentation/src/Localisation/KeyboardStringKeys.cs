/*
 * Declares the catalogue keys read by the keyboard guide, its in-place editor, the shortcut setup
 * search and the leave-prompt. Each key is a static readonly ResourceKey built once from a dotted
 * string by ResourceKey.For. Nothing here holds text: a screen passes one of these keys to
 * ILocaliser.Text or Plural, which reads it from whichever catalogue InterfaceLanguage currently
 * has in effect. Every key string starts with "keyboard." followed by an area such as command,
 * guide, edit, clash or setup. The static initialisers run on the class's first use, so a
 * ResourceKey.For call that throws surfaces there as a TypeInitializationException, not at the
 * screen that asked.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every catalogue entry the keyboard guide, the editor, and the foundation's own behaviours
/// draw. One constant to every string; the register is in
/// <see cref="StringCatalog"/>.
/// </summary>
public static class KeyboardStringKeys
{
    // ── What each command does ────────────────────────────────────

    public static readonly ResourceKey CommandPageFind = ResourceKey.For("keyboard.command.page_find");
    /// <summary>
    /// Every command key uses the keyboard.command. prefix followed by the constant's name in
    /// snake_case, e.g. CommandPageSaveAndAdd becomes page_save_and_add, so in this group the
    /// string follows from the name.
    /// </summary>
    public static readonly ResourceKey CommandPageNew = ResourceKey.For("keyboard.command.page_new");
    public static readonly ResourceKey CommandPageSave = ResourceKey.For("keyboard.command.page_save");
    public static readonly ResourceKey CommandPageSaveAndAdd = ResourceKey.For("keyboard.command.page_save_and_add");
    public static readonly ResourceKey CommandPagePrint = ResourceKey.For("keyboard.command.page_print");
    public static readonly ResourceKey CommandPageRefresh = ResourceKey.For("keyboard.command.page_refresh");
    public static readonly ResourceKey CommandLockTerminal = ResourceKey.For("keyboard.command.lock_terminal");
    /// <summary>
    /// The constant names a command, not a key press; the key bound to it comes from the
    /// ShortcutMap in effect, and this key holds only the words describing the command.
    /// </summary>
    public static readonly ResourceKey CommandToggleFullScreen = ResourceKey.For("keyboard.command.toggle_full_screen");
    public static readonly ResourceKey CommandZoomIn = ResourceKey.For("keyboard.command.zoom_in");
    public static readonly ResourceKey CommandZoomOut = ResourceKey.For("keyboard.command.zoom_out");
    public static readonly ResourceKey CommandZoomReset = ResourceKey.For("keyboard.command.zoom_reset");
    public static readonly ResourceKey CommandCountToggleMode = ResourceKey.For("keyboard.command.count_toggle_mode");
    public static readonly ResourceKey CommandCountRecount = ResourceKey.For("keyboard.command.count_recount");
    public static readonly ResourceKey CommandAttendanceMarkEveryone = ResourceKey.For("keyboard.command.attendance_mark_everyone");
    public static readonly ResourceKey CommandReceiveScan = ResourceKey.For("keyboard.command.receive_scan");
    public static readonly ResourceKey CommandSetupSearch = ResourceKey.For("keyboard.command.setup_search");
    public static readonly ResourceKey CommandDashboardArrange = ResourceKey.For("keyboard.command.dashboard_arrange");
    public static readonly ResourceKey CommandSignInSwitchUser = ResourceKey.For("keyboard.command.sign_in_switch_user");
    public static readonly ResourceKey CommandLabelsTestPrint = ResourceKey.For("keyboard.command.labels_test_print");
    public static readonly ResourceKey CommandLabelsClearList = ResourceKey.For("keyboard.command.labels_clear_list");

    /// <summary>
    /// The labels, variants, device, library and bulk commands below keep the same prefix and
    /// naming rule; the blank line separates them only visually.
    /// </summary>
    public static readonly ResourceKey CommandLabelsDuplicate = ResourceKey.For("keyboard.command.labels_duplicate");
    public static readonly ResourceKey CommandLabelsRename = ResourceKey.For("keyboard.command.labels_rename");
    public static readonly ResourceKey CommandVariantsFillDown = ResourceKey.For("keyboard.command.variants_fill_down");
    public static readonly ResourceKey CommandDeviceCheck = ResourceKey.For("keyboard.command.device_check");
    public static readonly ResourceKey CommandLibraryScan = ResourceKey.For("keyboard.command.library_scan");
    /// <summary>
    /// Fill down appears as both variants_fill_down and bulk_edit_fill_down. They are separate
    /// keys, so a catalogue can word the two screens' commands differently, and editing one leaves
    /// the other as it was.
    /// </summary>
    public static readonly ResourceKey CommandBulkEditMenus = ResourceKey.For("keyboard.command.bulk_edit_menus");
    public static readonly ResourceKey CommandBulkEditFillDown = ResourceKey.For("keyboard.command.bulk_edit_fill_down");
    public static readonly ResourceKey CommandBulkEditCopy = ResourceKey.For("keyboard.command.bulk_edit_copy");
    public static readonly ResourceKey CommandBulkEditPaste = ResourceKey.For("keyboard.command.bulk_edit_paste");
    public static readonly ResourceKey CommandBulkEditUndo = ResourceKey.For("keyboard.command.bulk_edit_undo");
    public static readonly ResourceKey CommandBulkEditRedo = ResourceKey.For("keyboard.command.bulk_edit_redo");
    public static readonly ResourceKey CommandBulkEditChangeSelected = ResourceKey.For("keyboard.command.bulk_edit_change_selected");
    public static readonly ResourceKey CommandBulkEditNextRefusal = ResourceKey.For("keyboard.command.bulk_edit_next_refusal");
    public static readonly ResourceKey CommandBulkCreateOptions = ResourceKey.For("keyboard.command.bulk_create_options");

    /// <remarks>
    /// The ladder's two headings, and the fixed Escape key's entry.
    /// </remarks>
    public static readonly ResourceKey GroupPage = ResourceKey.For("keyboard.group.page");
    /// <summary>
    /// Group headings live under keyboard.group. and Escape under keyboard.fixed.; FixedEscape is
    /// the only keyboard.fixed. key in this class.
    /// </summary>
    public static readonly ResourceKey GroupAnywhere = ResourceKey.For("keyboard.group.anywhere");
    public static readonly ResourceKey FixedEscape = ResourceKey.For("keyboard.fixed.escape");

    /// <summary>
    /// TenderMethod is the only keyboard.tender. key declared here.
    /// </summary>
    public static readonly ResourceKey TenderMethod = ResourceKey.For("keyboard.tender.method");

    /// <summary>
    /// The guide's scope labels are keyboard.guide. entries, while the scope value's display words
    /// further down are keyboard.place. entries, so ScopePage and PlacePage are two different
    /// catalogue entries.
    /// </summary>
    public static readonly ResourceKey ScopeCounter = ResourceKey.For("keyboard.guide.scope_counter");
    public static readonly ResourceKey ScopePage = ResourceKey.For("keyboard.guide.scope_page");

    // ── The guide ─────────────────────────────────────────────────

    public static readonly ResourceKey All = ResourceKey.For("keyboard.guide.all");
    /// <summary>
    /// The constant and its string differ: RailName reads keyboard.guide.rail, so a catalogue
    /// search for rail_name finds nothing.
    /// </summary>
    public static readonly ResourceKey RailName = ResourceKey.For("keyboard.guide.rail");
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("keyboard.guide.search_placeholder");
    public static readonly ResourceKey Count = ResourceKey.For("keyboard.guide.count");
    public static readonly ResourceKey ClearSearch = ResourceKey.For("keyboard.guide.clear_search");
    public static readonly ResourceKey NoneTitle = ResourceKey.For("keyboard.guide.none_title");
    /// <summary>
    /// NoneHintWithKey and NoneHint are two separate entries for the empty-result hint. A screen
    /// picks one, and nothing in this class links one to the other.
    /// </summary>
    public static readonly ResourceKey NoneHintWithKey = ResourceKey.For("keyboard.guide.none_hint_with_key");
    public static readonly ResourceKey NoneHint = ResourceKey.For("keyboard.guide.none_hint");
    public static readonly ResourceKey Close = ResourceKey.For("keyboard.guide.close");
    public static readonly ResourceKey HintChooseGroup = ResourceKey.For("keyboard.guide.hint_choose_group");
    public static readonly ResourceKey HintScroll = ResourceKey.For("keyboard.guide.hint_scroll");
    public static readonly ResourceKey HintType = ResourceKey.For("keyboard.guide.hint_type");
    public static readonly ResourceKey HintClear = ResourceKey.For("keyboard.guide.hint_clear");
    public static readonly ResourceKey HintGroups = ResourceKey.For("keyboard.guide.hint_groups");

    // ── The keys the guide names inline ────────────────────────────────────

    /// <remarks>
    /// Page Up, Page Down and Tab, named inline as key tokens.
    /// </remarks>
    public static readonly ResourceKey KeyPageUp = ResourceKey.For("keyboard.key.page_up");
    /// <summary>
    /// Only these three keys have their names under keyboard.key. in this class; any other key
    /// token a guide sentence shows is not drawn from here.
    /// </summary>
    public static readonly ResourceKey KeyPageDown = ResourceKey.For("keyboard.key.page_down");
    public static readonly ResourceKey KeyTab = ResourceKey.For("keyboard.key.tab");

    // ── The in-place editor ───────────────────────────────────────

    public static readonly ResourceKey EditorColumnWhere = ResourceKey.For("keyboard.editor.column_where");
    public static readonly ResourceKey EditorChange = ResourceKey.For("keyboard.editor.change");
    /// <summary>
    /// The editor's keys use keyboard.editor., a different segment from the keyboard.edit. keys
    /// declared further down; searching for one prefix misses the other.
    /// </summary>
    public static readonly ResourceKey EditorCapturing = ResourceKey.For("keyboard.editor.capturing");

    /// <remarks>
    /// One sentence for each reason the editor refuses a key.
    /// </remarks>
    public static readonly ResourceKey EditorRefusedTyping = ResourceKey.For("keyboard.editor.refused_typing");
    /// <summary>
    /// Each refusal reason has its own entry, so a new reason needs a new constant and string here
    /// rather than a change to an existing sentence.
    /// </summary>
    public static readonly ResourceKey EditorRefusedFixed = ResourceKey.For("keyboard.editor.refused_fixed");
    public static readonly ResourceKey EditorRefusedUnavailable = ResourceKey.For("keyboard.editor.refused_unavailable");
    public static readonly ResourceKey EditorRefusedSystem = ResourceKey.For("keyboard.editor.refused_system");
    public static readonly ResourceKey EditorUnusable = ResourceKey.For("keyboard.editor.unusable");

    // ── The scope value's display words ───────────────────────────

    public static readonly ResourceKey PlaceCounter = ResourceKey.For("keyboard.place.counter");
    /// <summary>
    /// The five place words share keyboard.place.; PlaceCounter and PlacePage are separate from the
    /// guide's scope_counter and scope_page entries above.
    /// </summary>
    public static readonly ResourceKey PlacePage = ResourceKey.For("keyboard.place.page");
    public static readonly ResourceKey PlaceEverywhere = ResourceKey.For("keyboard.place.everywhere");
    public static readonly ResourceKey PlaceWindow = ResourceKey.For("keyboard.place.window");
    public static readonly ResourceKey PlaceScreen = ResourceKey.For("keyboard.place.screen");

    // ── A screen's own title, as a clash source names it ──────
    public static readonly ResourceKey ScreenCounts = ResourceKey.For("keyboard.screen.counts");
    /// <summary>
    /// Each screen title is a keyboard.screen. entry of its own, so the name a clash message gives
    /// a screen can be reworded here without changing any other key.
    /// </summary>
    public static readonly ResourceKey ScreenAttendance = ResourceKey.For("keyboard.screen.attendance");
    public static readonly ResourceKey ScreenGoodsReceived = ResourceKey.For("keyboard.screen.goods_received");
    public static readonly ResourceKey ScreenSetup = ResourceKey.For("keyboard.screen.setup");
    public static readonly ResourceKey ScreenDashboard = ResourceKey.For("keyboard.screen.dashboard");
    public static readonly ResourceKey ScreenSignIn = ResourceKey.For("keyboard.screen.sign_in");
    public static readonly ResourceKey ScreenLabels = ResourceKey.For("keyboard.screen.labels");
    public static readonly ResourceKey ScreenDevices = ResourceKey.For("keyboard.screen.devices");
    public static readonly ResourceKey ScreenProducts = ResourceKey.For("keyboard.screen.products");
    public static readonly ResourceKey ScreenUnpaidBill = ResourceKey.For("keyboard.screen.unpaid_bill");
    public static readonly ResourceKey ScreenFindProduct = ResourceKey.For("keyboard.screen.find_product");
    public static readonly ResourceKey ScreenBulkEdit = ResourceKey.For("keyboard.screen.bulk_edit");
    /// <summary>
    /// ScreenCatalogueLibrary is split over two lines only for width; its string follows the same
    /// pattern as the other screen keys.
    /// </summary>
    public static readonly ResourceKey ScreenCatalogueLibrary =
        ResourceKey.For("keyboard.screen.catalogue_library");

    // ── The guide's own footer, the editor's attributions and buttons ──────

    /// <remarks>
    /// The guide's change-action header ("Change keys").
    /// </remarks>
    public static readonly ResourceKey EditChangeKeys = ResourceKey.For("keyboard.guide.change_keys");

    /// <remarks>
    /// The editor's own guide strip: heading, footer Done verb, and the help text.
    /// </remarks>
    public static readonly ResourceKey EditTitle = ResourceKey.For("keyboard.guide.edit_title");
    /// <summary>
    /// EditTitle, EditDone and EditHint start with Edit yet read keyboard.guide. entries, unlike
    /// the keyboard.edit. keys below, so the constant's prefix does not show the key string.
    /// </summary>
    public static readonly ResourceKey EditDone = ResourceKey.For("keyboard.guide.done");
    public static readonly ResourceKey EditHint = ResourceKey.For("keyboard.guide.edit_hint");

    /// <remarks>
    /// The editor's attributions, capture note, and button names.
    /// </remarks>
    public static readonly ResourceKey EditPutBack = ResourceKey.For("keyboard.edit.put_back");
    /// <summary>
    /// These keys are all keyboard.edit. entries and match their constant names in snake_case,
    /// except that EditWas and EditNoKey keep their short forms.
    /// </summary>
    public static readonly ResourceKey EditWas = ResourceKey.For("keyboard.edit.was");
    public static readonly ResourceKey EditNoKey = ResourceKey.For("keyboard.edit.no_key");
    public static readonly ResourceKey EditPressKey = ResourceKey.For("keyboard.edit.press_key");
    public static readonly ResourceKey EditCaptureNote = ResourceKey.For("keyboard.edit.capture_note");
    public static readonly ResourceKey EditCancel = ResourceKey.For("keyboard.edit.cancel");
    public static readonly ResourceKey EditCannotChange = ResourceKey.For("keyboard.edit.cannot_change");
    public static readonly ResourceKey EditWayToPay = ResourceKey.For("keyboard.edit.way_to_pay");
    public static readonly ResourceKey EditWaiting = ResourceKey.For("keyboard.edit.waiting");
    public static readonly ResourceKey EditTurnOff = ResourceKey.For("keyboard.edit.turn_off");

    /// <remarks>
    /// The keyboard remapping tab's unsaved-change marker, the discard and save buttons, the
    /// save failure's sentence, the Restore defaults label, the saved toast, and the Changed
    /// filter for remapped rows.
    /// </remarks>
    public static readonly ResourceKey EditUnsaved = ResourceKey.For("keyboard.edit.unsaved");
    /// <summary>
    /// EditDiscard and EditSave are separate from LeaveDiscard and LeaveSave further down, so the
    /// tab's buttons and the leave-prompt's buttons can be worded apart.
    /// </summary>
    public static readonly ResourceKey EditDiscard = ResourceKey.For("keyboard.edit.discard");
    public static readonly ResourceKey EditSave = ResourceKey.For("keyboard.edit.save");
    public static readonly ResourceKey EditSaveFailed = ResourceKey.For("keyboard.edit.save_failed");
    public static readonly ResourceKey EditRestore = ResourceKey.For("keyboard.edit.restore");
    public static readonly ResourceKey EditSavedToast = ResourceKey.For("keyboard.edit.saved_toast");
    /// <summary>
    /// The filter's string is keyboard.edit.changed, without the word filter that its constant name
    /// carries.
    /// </summary>
    public static readonly ResourceKey EditChangedFilter = ResourceKey.For("keyboard.edit.changed");

    // ── The editor's clash panel ────────────────────────────────

    public static readonly ResourceKey ClashTitle = ResourceKey.For("keyboard.clash.title");
    /// <summary>
    /// Each clash choice has a heading and a _sub line; the method variants, title_method,
    /// off_method and off_method_sub, are separate entries from the plain ones.
    /// </summary>
    public static readonly ResourceKey ClashTitleMethod = ResourceKey.For("keyboard.clash.title_method");
    public static readonly ResourceKey ClashSwap = ResourceKey.For("keyboard.clash.swap");
    public static readonly ResourceKey ClashSwapSub = ResourceKey.For("keyboard.clash.swap_sub");
    public static readonly ResourceKey ClashOff = ResourceKey.For("keyboard.clash.off");
    public static readonly ResourceKey ClashOffSub = ResourceKey.For("keyboard.clash.off_sub");

    public static readonly ResourceKey ClashOffMethod = ResourceKey.For("keyboard.clash.off_method");
    public static readonly ResourceKey ClashOffMethodSub = ResourceKey.For("keyboard.clash.off_method_sub");
    public static readonly ResourceKey ClashOther = ResourceKey.For("keyboard.clash.other");
    public static readonly ResourceKey ClashOtherSub = ResourceKey.For("keyboard.clash.other_sub");
    public static readonly ResourceKey ClashApply = ResourceKey.For("keyboard.clash.apply");
    public static readonly ResourceKey ClashHint = ResourceKey.For("keyboard.clash.hint");
    /// <summary>
    /// ClashNoSwap stands apart from ClashSwap and ClashSwapSub and has no _sub line of its own.
    /// </summary>
    public static readonly ResourceKey ClashNoSwap = ResourceKey.For("keyboard.clash.no_swap");

    // ── The leave-prompt ──────────────────────────────────────────

    public static readonly ResourceKey LeaveTitle = ResourceKey.For("keyboard.leave.title");
    /// <summary>
    /// The leave-prompt has five entries: a title, a body and three buttons, all under
    /// keyboard.leave.
    /// </summary>
    public static readonly ResourceKey LeaveBody = ResourceKey.For("keyboard.leave.body");
    public static readonly ResourceKey LeaveKeep = ResourceKey.For("keyboard.leave.keep");
    public static readonly ResourceKey LeaveDiscard = ResourceKey.For("keyboard.leave.discard");
    public static readonly ResourceKey LeaveSave = ResourceKey.For("keyboard.leave.save");

    // ── Finding a setting by naming its command ───────────────────

    public static readonly ResourceKey SetupFind = ResourceKey.For("keyboard.setup.find");
    public static readonly ResourceKey SetupFindByKey = ResourceKey.For("keyboard.setup.find_by_key");
    public static readonly ResourceKey SetupPressKey = ResourceKey.For("keyboard.setup.press_key");
    /// <summary>
    /// FilterAll and FilterOff are keyboard.setup. entries, distinct from the guide's All, which
    /// reads keyboard.guide.all.
    /// </summary>
    public static readonly ResourceKey FilterAll = ResourceKey.For("keyboard.setup.filter_all");
    public static readonly ResourceKey FilterOff = ResourceKey.For("keyboard.setup.filter_off");
    public static readonly ResourceKey FoundTitle = ResourceKey.For("keyboard.setup.found_title");
    public static readonly ResourceKey FoundNone = ResourceKey.For("keyboard.setup.found_none");
    public static readonly ResourceKey FoundHint = ResourceKey.For("keyboard.setup.found_hint");
    /// <summary>
    /// FixedNote is a keyboard.setup. entry, separate from FixedEscape's keyboard.fixed.escape.
    /// </summary>
    public static readonly ResourceKey FixedNote = ResourceKey.For("keyboard.setup.fixed_note");

    // ── Two page-group outcomes and the refused method key ──────────────────

    public static readonly ResourceKey GroupPageEvery = ResourceKey.For("keyboard.group.page_every");

    /// <summary>
    /// GroupPageEvery and GroupPageOwn sit under keyboard.group. beside GroupPage, while
    /// EditAllPages and EditPageOwn at the end are keyboard.edit. entries.
    /// </summary>
    public static readonly ResourceKey GroupPageOwn = ResourceKey.For("keyboard.group.page_own");

    /// <summary>
    /// MethodKeyRefused reads keyboard.edit.method_refused, not one of the keyboard.editor.refused_
    /// entries declared with the in-place editor.
    /// </summary>
    public static readonly ResourceKey MethodKeyRefused = ResourceKey.For("keyboard.edit.method_refused");

    // Keys the screens ask for that this class had not declared.
    public static readonly ResourceKey EditAllPages = ResourceKey.For("keyboard.edit.all_pages");
    /// <summary>
    /// keyboard.edit.page_own and keyboard.group.page_own differ only in their middle segment and
    /// are two separate catalogue entries.
    /// </summary>
    public static readonly ResourceKey EditPageOwn = ResourceKey.For("keyboard.edit.page_own");
}
