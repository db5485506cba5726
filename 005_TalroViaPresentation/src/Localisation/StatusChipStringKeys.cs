/*
 * Holds the resource keys for the window's database, clock, sync, backup and customer display
 * chips. Each key is a static read-only field built once by ResourceKey.For from an id that starts
 * with status and the chip's name. A tip key's id is its label's id with .tip added, as with
 * status.db.disk_full and status.db.disk_full.tip. Not every label has a tip, though. Three tips,
 * SyncSyncedAtTip, SyncWaitingLongTip and SyncNoMasterWaitingTip, have no label of the same name.
 * Words inside an id are joined with underscores, and the field names drop them.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;
/// <summary>
/// The window's status chips: the label each chip shows and its tip.
/// </summary>
public static class StatusChipStringKeys
{
	/// <summary>
	/// DatabaseCannotSave has no .tip twin, unlike DiskFull, Unreadable, ReadOnly, Corrupt and
	/// LowSpace, which each pair a label with a tip.
	/// </summary>
	public static readonly ResourceKey DatabaseCannotSave = ResourceKey.For("status.db.cannot_save");
	/// <summary>
	/// DiskFull and LowSpace are separate labels with separate ids, status.db.disk_full and
	/// status.db.low_space, and each has its own tip.
	/// </summary>
	public static readonly ResourceKey DatabaseDiskFull = ResourceKey.For("status.db.disk_full");
	public static readonly ResourceKey DatabaseDiskFullTip = ResourceKey.For("status.db.disk_full.tip");
	public static readonly ResourceKey DatabaseUnreadable = ResourceKey.For("status.db.unreadable");
	public static readonly ResourceKey DatabaseUnreadableTip = ResourceKey.For("status.db.unreadable.tip");
	public static readonly ResourceKey DatabaseReadOnly = ResourceKey.For("status.db.read_only");
	public static readonly ResourceKey DatabaseReadOnlyTip = ResourceKey.For("status.db.read_only.tip");
	public static readonly ResourceKey DatabaseCorrupt = ResourceKey.For("status.db.corrupt");
	public static readonly ResourceKey DatabaseCorruptTip = ResourceKey.For("status.db.corrupt.tip");
	public static readonly ResourceKey DatabaseLowSpace = ResourceKey.For("status.db.low_space");
	public static readonly ResourceKey DatabaseLowSpaceTip = ResourceKey.For("status.db.low_space.tip");
	/// <summary>
	/// RetryOk, RetryFailed and BlocksPayment are also label-only keys in the database group, with
	/// no .tip ids.
	/// </summary>
	public static readonly ResourceKey DatabaseRetryOk = ResourceKey.For("status.db.retry_ok");
	public static readonly ResourceKey DatabaseRetryFailed = ResourceKey.For("status.db.retry_failed");
	public static readonly ResourceKey DatabaseBlocksPayment = ResourceKey.For("status.db.blocks_payment");
	/// <summary>
	/// The clock chip has a single label and its tip.
	/// </summary>
	public static readonly ResourceKey ClockWrong = ResourceKey.For("status.clock.wrong");
	public static readonly ResourceKey ClockWrongTip = ResourceKey.For("status.clock.wrong.tip");
	/// <summary>
	/// The synced label has two tip keys: SyncSyncedTip, and SyncSyncedAtTip, whose id uses
	/// synced_at.
	/// </summary>
	public static readonly ResourceKey SyncSynced = ResourceKey.For("status.sync.synced");
	public static readonly ResourceKey SyncSyncedTip = ResourceKey.For("status.sync.synced.tip");
	public static readonly ResourceKey SyncSyncedAtTip = ResourceKey.For("status.sync.synced_at.tip");
	/// <summary>
	/// Waiting likewise has two tips, the plain one and the one under waiting_long.
	/// </summary>
	public static readonly ResourceKey SyncWaiting = ResourceKey.For("status.sync.waiting");
	public static readonly ResourceKey SyncWaitingTip = ResourceKey.For("status.sync.waiting.tip");
	public static readonly ResourceKey SyncWaitingLongTip = ResourceKey.For("status.sync.waiting_long.tip");
	/// <summary>
	/// SyncSyncing has no tip key; Receiving, NoClients and NoMaster each have one, and NoMaster
	/// has a second one under no_master_waiting.
	/// </summary>
	public static readonly ResourceKey SyncSyncing = ResourceKey.For("status.sync.syncing");
	public static readonly ResourceKey SyncReceiving = ResourceKey.For("status.sync.receiving");
	public static readonly ResourceKey SyncReceivingTip = ResourceKey.For("status.sync.receiving.tip");
	public static readonly ResourceKey SyncNoClients = ResourceKey.For("status.sync.no_clients");
	public static readonly ResourceKey SyncNoClientsTip = ResourceKey.For("status.sync.no_clients.tip");
	public static readonly ResourceKey SyncNoMaster = ResourceKey.For("status.sync.no_master");
	public static readonly ResourceKey SyncNoMasterTip = ResourceKey.For("status.sync.no_master.tip");
	public static readonly ResourceKey SyncNoMasterWaitingTip = ResourceKey.For("status.sync.no_master_waiting.tip");
	public static readonly ResourceKey SyncReview = ResourceKey.For("status.sync.review");
	public static readonly ResourceKey SyncReviewTip = ResourceKey.For("status.sync.review.tip");
	/// <summary>
	/// In the backup group only Never, Overdue and Failed carry tips; Started, Done, Unchecked and
	/// Error are label-only.
	/// </summary>
	public static readonly ResourceKey BackupNever = ResourceKey.For("status.backup.never");
	public static readonly ResourceKey BackupNeverTip = ResourceKey.For("status.backup.never.tip");
	public static readonly ResourceKey BackupOverdue = ResourceKey.For("status.backup.overdue");
	public static readonly ResourceKey BackupOverdueTip = ResourceKey.For("status.backup.overdue.tip");
	public static readonly ResourceKey BackupFailed = ResourceKey.For("status.backup.failed");
	public static readonly ResourceKey BackupFailedTip = ResourceKey.For("status.backup.failed.tip");
	public static readonly ResourceKey BackupStarted = ResourceKey.For("status.backup.started");
	public static readonly ResourceKey BackupDone = ResourceKey.For("status.backup.done");
	public static readonly ResourceKey BackupUnchecked = ResourceKey.For("status.backup.unchecked");
	public static readonly ResourceKey BackupError = ResourceKey.For("status.backup.error");
	/// <summary>
	/// Each customer display label has a tip except CashierMoved; MainDisplay and NoScreen use
	/// main_display and no_screen in their ids.
	/// </summary>
	public static readonly ResourceKey CustomerDisplayOn = ResourceKey.For("status.customer_display.on");
	public static readonly ResourceKey CustomerDisplayOnTip = ResourceKey.For("status.customer_display.on.tip");
	public static readonly ResourceKey CustomerDisplayOff = ResourceKey.For("status.customer_display.off");
	public static readonly ResourceKey CustomerDisplayOffTip = ResourceKey.For("status.customer_display.off.tip");
	public static readonly ResourceKey CustomerDisplayNoScreen = ResourceKey.For("status.customer_display.no_screen");
	public static readonly ResourceKey CustomerDisplayNoScreenTip = ResourceKey.For("status.customer_display.no_screen.tip");
	public static readonly ResourceKey CustomerDisplayMainDisplay = ResourceKey.For("status.customer_display.main_display");
	public static readonly ResourceKey CustomerDisplayMainDisplayTip = ResourceKey.For("status.customer_display.main_display.tip");
	public static readonly ResourceKey CustomerDisplayCashierMoved = ResourceKey.For("status.customer_display.cashier_moved");
	/// <summary>
	/// Unreachable closes the group, and its tip sits at status.customer_display.unreachable.tip.
	/// </summary>
	public static readonly ResourceKey CustomerDisplayUnreachable = ResourceKey.For("status.customer_display.unreachable");
	public static readonly ResourceKey CustomerDisplayUnreachableTip = ResourceKey.For("status.customer_display.unreachable.tip");
}
