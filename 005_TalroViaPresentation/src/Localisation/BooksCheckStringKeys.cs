namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The string resources the books check reads: its status tile, each kind of finding, and the
/// result line shown once the check has run.
/// </summary>
public static class BooksCheckStringKeys
{
    /// Tile: the check has found something to look at.
    public static readonly ResourceKey ChipDisagree = ResourceKey.For("status.books.disagree");

    /// The disagree tile's tooltip.
    public static readonly ResourceKey ChipDisagreeTip = ResourceKey.For("status.books.disagree.tip");

    /// Tile: the check has not run here.
    public static readonly ResourceKey ChipUnchecked = ResourceKey.For("status.books.unchecked");

    /// The unchecked tile's tooltip.
    public static readonly ResourceKey ChipUncheckedTip = ResourceKey.For("status.books.unchecked.tip");

    /// The books do not balance.
    public static readonly ResourceKey FindingUnbalanced = ResourceKey.For("books.finding.unbalanced");

    /// Money owed by customers.
    public static readonly ResourceKey FindingReceivables = ResourceKey.For("books.finding.receivables");

    /// Money owed to suppliers.
    public static readonly ResourceKey FindingPayables = ResourceKey.For("books.finding.payables");

    /// The trade-in clearing account has a balance.
    public static readonly ResourceKey FindingTradeInClearing = ResourceKey.For("books.finding.trade_in_clearing");

    /// A store credit finding.
    public static readonly ResourceKey FindingStoreCredit = ResourceKey.For("books.finding.store_credit");

    /// An inventory finding.
    public static readonly ResourceKey FindingInventory = ResourceKey.For("books.finding.inventory");

    /// A finding about stock kept by batch.
    public static readonly ResourceKey FindingBatch = ResourceKey.For("books.finding.batch");

    /// A finding about stock kept by serial number.
    public static readonly ResourceKey FindingSerial = ResourceKey.For("books.finding.serial");

    /// A journal whose payment legs do not net to its sale.
    public static readonly ResourceKey FindingPaymentLegs = ResourceKey.For("books.finding.payment_legs");

    /// A journal with no postings at all.
    public static readonly ResourceKey FindingNoPostings = ResourceKey.For("books.finding.no_postings");

    /// A finding about the value of devices.
    public static readonly ResourceKey FindingDeviceValue = ResourceKey.For("books.finding.device_value");

    /// A finding about the count of devices.
    public static readonly ResourceKey FindingDeviceCount = ResourceKey.For("books.finding.device_count");

    /// A finding about a session.
    public static readonly ResourceKey FindingSession = ResourceKey.For("books.finding.session");

    /// The "More" button.
    public static readonly ResourceKey More = ResourceKey.For("books.check.more");

    /// The line shown when the check finds nothing.
    public static readonly ResourceKey Clean = ResourceKey.For("books.check.clean");

    /// The clean line with a note added.
    public static readonly ResourceKey CleanPartial = ResourceKey.For("books.check.clean_partial");

    /// The note that an account is below zero.
    public static readonly ResourceKey NoteAccountBelowZero = ResourceKey.For("books.check.note.account_below_zero");

    /// The result before any check has run.
    public static readonly ResourceKey NotRun = ResourceKey.For("books.check.not_run");
}
