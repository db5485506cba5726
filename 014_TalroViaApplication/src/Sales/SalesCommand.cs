using TalroVia.Core.Security;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// A named sales-counter command — the stable identity the shortcut map binds
/// a key combination to and the shortcut editor lists. Never a display label: a shortcut map must keep its identity across renames.
/// </summary>
public enum SalesCommand
{
    /// <summary>
    /// No command bound.
    /// </summary>
    None = 0,

    /// <summary>Start a new sale.</summary>
    NewSale = 101,
    /// <summary>
    /// The numbering runs in ranges: 1xx are counter edits, 2xx payment, 3xx cash, 4xx navigation,
    /// 5xx page, 6xx anywhere and 7xx screen-specific commands.
    /// </summary>
    HoldSale = 102,
    ResumeHeldSale = 103,
    SelectCustomer = 104,

    /// <summary>The floating product-search button: focus the one barcode field.</summary>
    ProductSearch = 106,
    ChangeQuantity = 107,
    ChangePrice = 108,
    ClearSale = 109,
    DeleteSelectedLine = 110,
    ApplyDiscount = 112,

    /// <summary>Move the selection one line toward the next line. Clamps at the last line, never wrapping.</summary>
    NextCartLine = 116,

    /// <summary>Move the selection one line back. Clamps at the first line, never wrapping.</summary>
    PreviousCartLine = 117,
    IncreaseQuantity = 118,
    DecreaseQuantity = 119,

    /// <summary>One step back through the sale being built.</summary>
    UndoLastAction = 121,

    /// <summary>Open the return browser.</summary>
    StartReturn = 123,

    /// <summary>Return goods with no receipt present.</summary>
    ReturnWithoutReceipt = 128,

    /// <summary>Discount the whole sale.</summary>
    ApplyInvoiceDiscount = 124,
    /// <summary>
    /// Values are stored identities, so a command's number is never reused or moved.
    /// </summary>
    FireToKitchen = 125,

    /// <summary>Flip between the two search modes.</summary>
    SwitchSearchMode = 126,

    /// <summary>Assign or clear the sale's salesperson.</summary>
    ChooseSalesperson = 127,

    /// <summary>An item the catalogue does not carry, entered for this sale only.</summary>
    OtherItem = 129,

    /// <summary>Focus the one barcode field on the sales counter.</summary>
    FindProduct = 130,

    /// <summary>Add the code and keep the field focused for the next code.</summary>
    FindProductAddAndKeep = 131,
    ChangeUnit = 105,
    SplitLine = 111,
    ToggleFulfilment = 113,
    Delivery = 114,
    QuickAddCustomer = 115,
    DatedOffer = 120,
    VariantPicker = 122,
    ExchangeReceipt = 132,
    ExchangeSettle = 133,
    Total = 134,
    FinishDialogue = 135,
    CancelDialogue = 136,

    /// <summary>Finalise — permission-gated exactly like the SELL button.</summary>
    OpenPayment = 201,
    ConfirmPayment = 202,
    FinishSale = 203,

    /// <summary>Print the newest sale's receipt again: a non-counting COPY.</summary>
    ReprintLastReceipt = 209,

    /// <summary>Print the open sale as a BILL NOT YET PAID.</summary>
    PrintUnpaidBill = 210,

    /// <summary>Send that same unpaid bill as an image.</summary>
    SendUnpaidBillJpg = 211,

    /// <summary>Open the Cash page: open the till with a float, print an X report, close with a count.</summary>
    OpenCashManagement = 301,

    /// <summary>A drawer pulse only — deliberately never a cash-movement recording.</summary>
    OpenCashDrawer = 303,
    CloseDay = 304,

    /// <summary>
    /// Opens the named area of the app.
    /// </summary>
    OpenDashboard = 401,
    OpenReports = 402,
    OpenInventory = 403,
    OpenCustomers = 404,
    OpenSuppliers = 405,
    OpenAccounting = 408,
    OpenSettings = 409,
    GlobalSearch = 410,
    ShortcutGuide = 411,
    LockOrSwitchUser = 412,

    /// <summary>Toggle the slim navigation rail.</summary>
    ToggleNavigation = 413,

    /// <summary>Open the "More actions" overlay.</summary>
    MoreActions = 414,

    /// <summary>The page's own FIND field.</summary>
    PageFind = 501,

    /// <summary>
    /// The page's own record actions.
    /// </summary>
    PageNew = 502,
    PageSave = 503,
    PageSaveAndAdd = 504,
    PagePrint = 505,
    PageRefresh = 506,

    /// <summary>
    /// Available on every screen.
    /// </summary>
    LockTerminal = 601,
    ToggleFullScreen = 602,
    ZoomIn = 603,
    ZoomOut = 604,
    ZoomReset = 605,
    /// <summary>
    /// Bound only on their own screen routes from ShortcutScreens.
    /// </summary>
    CountToggleMode = 701,
    CountRecount = 702,
    AttendanceMarkEveryone = 703,
    ReceiveScan = 704,
    SetupSearch = 705,
    DashboardArrange = 706,
    SignInSwitchUser = 707,
    LabelsTestPrint = 708,

    /// <summary>Remove every row from the page's working list.</summary>
    LabelsClearList = 710,
    /// <summary>
    /// 709, 723, 725 and 726 are left unused.
    /// </summary>
    LabelsDuplicate = 711,
    LabelsRename = 712,
    VariantsFillDown = 713,
    DeviceCheck = 714,

    /// <summary>Edit Selected on the devices surface.</summary>
    BulkEditMenus = 715,
    BulkEditFillDown = 716,
    BulkEditCopy = 717,
    BulkEditPaste = 718,
    BulkEditUndo = 719,
    BulkEditRedo = 720,
    BulkEditChangeSelected = 721,
    BulkEditNextRefusal = 722,

    /// <summary>Scan into the catalogue library.</summary>
    LibraryScan = 724,

    /// <summary>The bulk-create chooser on the product catalogue page.</summary>
    BulkCreateOptions = 727,
}

/// <summary>
/// How the shortcut guide groups its named commands.
/// </summary>
public enum SalesCommandGroup
{
    /// <summary>
    /// The group under which the shortcut guide lists a command.
    /// </summary>
    Selling = 1,
    Payment = 2,
    CashManagement = 3,
    Navigation = 4,
    Page = 5,
    Anywhere = 6,
}
