/*
 * Defines the lookup keys for one settings screen's text as static readonly ResourceKey fields,
 * each created from a dotted string that begins "setup.network." and continues with the part of
 * the screen it belongs to. Keys are grouped by area: the computers list, naming and role
 * switching, adding and removing tills, the test tab, and the sync tab with its attention,
 * settling and history parts, followed by address and picture messages. The Composed list at the
 * end holds C# field names taken with nameof, not the dotted strings, so renaming a field updates
 * the list and a misspelt entry fails to compile. A key whose text gains a placeholder must be
 * added to that list by hand.
 */
using System.Collections.Generic;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The screen that sets a till up to work with the others.
/// </summary>
public static class SetupNetworkStringKeys
{
    /// <summary>
    /// The static readonly fields are set in textual order the first time the class is used. No
    /// initialiser reads another field, so declaration order has no effect, and a new key can go in
    /// any group. The tab keys are split up: TabComputers and TabTest are here, while the sync
    /// tab's key is declared at the head of the third-tab section.
    /// </summary>
    public static readonly ResourceKey TabComputers = ResourceKey.For("setup.network.tab.computers");
    public static readonly ResourceKey TabTest = ResourceKey.For("setup.network.tab.test");
    public static readonly ResourceKey Subtitle = ResourceKey.For("setup.network.subtitle");
    /// <summary>
    /// The string "setup.network.add" is also the leading part of every add.* key further down. The
    /// two are told apart only by the full string, so a lookup must use the whole key and never a
    /// prefix.
    /// </summary>
    public static readonly ResourceKey Add = ResourceKey.For("setup.network.add");

    /// <summary>
    /// None of the three badge keys is in the Composed list, so their text is shown as it stands,
    /// with no value filled in.
    /// </summary>
    public static readonly ResourceKey BadgeMaster = ResourceKey.For("setup.network.badge.master");
    public static readonly ResourceKey BadgeClient = ResourceKey.For("setup.network.badge.client");
    public static readonly ResourceKey BadgeThis = ResourceKey.For("setup.network.badge.this");

    /// <summary>
    /// MasterLine and MasterUnknownName are not in the Composed list. MasterLast below is in it, so
    /// only that one of the master.* keys expects a caller-supplied value.
    /// </summary>
    public static readonly ResourceKey MasterLine = ResourceKey.For("setup.network.master.line");
    public static readonly ResourceKey MasterUnknownName = ResourceKey.For("setup.network.master.unknown_name");

    /// <summary>
    /// MasterUnknownLine sits in this group but its string lives under "master.", not
    /// "default_name.". Search by the string, not by where the field is declared.
    /// </summary>
    public static readonly ResourceKey DefaultMasterName = ResourceKey.For("setup.network.default_name.master");
    public static readonly ResourceKey DefaultClientName = ResourceKey.For("setup.network.default_name.client");
    public static readonly ResourceKey MasterUnknownLine = ResourceKey.For("setup.network.master.unknown_line");
    /// <summary>
    /// MasterLast is listed in Composed, so its text carries a placeholder. The other last.* keys,
    /// LastNever and LastUnreported, are not listed and carry none.
    /// </summary>
    public static readonly ResourceKey MasterLast = ResourceKey.For("setup.network.master.last");

    /// <summary>
    /// ClientsTitle and ClientsNone share the "clients." path with ThisTableTitle below. None of
    /// the three is in the Composed list.
    /// </summary>
    public static readonly ResourceKey ClientsTitle = ResourceKey.For("setup.network.clients.title");
    public static readonly ResourceKey ClientsNone = ResourceKey.For("setup.network.clients.none");

    /// <summary>
    /// The string is "clients.this_title", not a "this." path. ThisTitle further down uses
    /// "setup.network.this.title", so the two similarly named fields point at different text.
    /// </summary>
    public static readonly ResourceKey ThisTableTitle = ResourceKey.For("setup.network.clients.this_title");
    /// <summary>
    /// The column keys share the "col." path and none is in Composed. ColWaiting and ColVersion are
    /// declared a few lines apart, but their strings follow the same pattern.
    /// </summary>
    public static readonly ResourceKey ColComputer = ResourceKey.For("setup.network.col.computer");
    public static readonly ResourceKey ColType = ResourceKey.For("setup.network.col.type");
    public static readonly ResourceKey ColNow = ResourceKey.For("setup.network.col.now");
    public static readonly ResourceKey ColLast = ResourceKey.For("setup.network.col.last");

    public static readonly ResourceKey ColWaiting = ResourceKey.For("setup.network.col.waiting");

    /// <summary>
    /// ColVersion uses the "col." path, while the three version keys that follow use "version.".
    /// None of these four is in the Composed list.
    /// </summary>
    public static readonly ResourceKey ColVersion = ResourceKey.For("setup.network.col.version");
    public static readonly ResourceKey VersionUnknown = ResourceKey.For("setup.network.version.unknown");
    public static readonly ResourceKey VersionOlder = ResourceKey.For("setup.network.version.older");
    public static readonly ResourceKey VersionSame = ResourceKey.For("setup.network.version.same");

    /// <summary>
    /// MasterVersion and VersionBehindLead are in Composed, but VersionBehindText is not. Of the
    /// lead-and-text pair, only the lead takes a filled value.
    /// </summary>
    public static readonly ResourceKey MasterVersion = ResourceKey.For("setup.network.version.master");
    public static readonly ResourceKey VersionBehindLead = ResourceKey.For("setup.network.version.behind_lead");
    public static readonly ResourceKey VersionBehindText = ResourceKey.For("setup.network.version.behind_text");

    /// <summary>
    /// The presence keys have strings under "presence.". None of the five is in Composed, so each
    /// is plain text.
    /// </summary>
    public static readonly ResourceKey PresOn = ResourceKey.For("setup.network.presence.on");
    public static readonly ResourceKey PresNotHeard = ResourceKey.For("setup.network.presence.not_heard");

    public static readonly ResourceKey PresAlone = ResourceKey.For("setup.network.presence.alone");
    public static readonly ResourceKey PresNoNetwork = ResourceKey.For("setup.network.presence.no_network");
    public static readonly ResourceKey PresBlocked = ResourceKey.For("setup.network.presence.blocked");

    /// <summary>
    /// LastNever and the later LastUnreported both sit under "last." and neither is composed. Only
    /// MasterLast, under "master.", takes a value.
    /// </summary>
    public static readonly ResourceKey LastNever = ResourceKey.For("setup.network.last.never");

    // ── Waiting to leave ──
    public static readonly ResourceKey WaitingCount = ResourceKey.For("setup.network.waiting.count");
    /// <summary>
    /// WaitingCount and WaitingTold are in Composed. WaitingNone and WaitingUnknown are not, so
    /// only the first two need a value from the caller. WaitingHint, declared much lower down, also
    /// uses the "waiting." path and is not composed.
    /// </summary>
    public static readonly ResourceKey WaitingTold = ResourceKey.For("setup.network.waiting.told");
    public static readonly ResourceKey WaitingNone = ResourceKey.For("setup.network.waiting.none");
    public static readonly ResourceKey WaitingUnknown = ResourceKey.For("setup.network.waiting.unknown");

    /// <summary>
    /// RowNoRegister and RowUnnamed share the "row." path with RowTestExplanation, which is
    /// declared much further down. None of the three is in Composed.
    /// </summary>
    public static readonly ResourceKey RowNoRegister = ResourceKey.For("setup.network.row.no_register");
    public static readonly ResourceKey RowUnnamed = ResourceKey.For("setup.network.row.unnamed");

    /// <summary>
    /// ThisTitle and the name.* keys carry no placeholders. Of these, only the name keys share a
    /// path with SynName, which has its own "syn." path.
    /// </summary>
    public static readonly ResourceKey ThisTitle = ResourceKey.For("setup.network.this.title");
    public static readonly ResourceKey NameLabel = ResourceKey.For("setup.network.name.label");
    public static readonly ResourceKey NameHint = ResourceKey.For("setup.network.name.hint");
    public static readonly ResourceKey NameSave = ResourceKey.For("setup.network.name.save");
    public static readonly ResourceKey NameSaved = ResourceKey.For("setup.network.name.saved");
    public static readonly ResourceKey NameUnchanged = ResourceKey.For("setup.network.name.unchanged");
    public static readonly ResourceKey NameAsk = ResourceKey.For("setup.network.name.ask");

    /// <summary>
    /// The eight switch keys have strings under "switch." and none is in the Composed list.
    /// </summary>
    public static readonly ResourceKey SwitchLabel = ResourceKey.For("setup.network.switch.label");
    public static readonly ResourceKey SwitchOffLabel = ResourceKey.For("setup.network.switch.off_label");
    public static readonly ResourceKey SwitchHint = ResourceKey.For("setup.network.switch.hint");
    public static readonly ResourceKey SwitchOnDone = ResourceKey.For("setup.network.switch.on_done");
    public static readonly ResourceKey SwitchOffDone = ResourceKey.For("setup.network.switch.off_done");
    public static readonly ResourceKey SwitchRefused = ResourceKey.For("setup.network.switch.refused");
    public static readonly ResourceKey SwitchConfirmTitle = ResourceKey.For("setup.network.switch.confirm_title");
    public static readonly ResourceKey SwitchConfirmNote = ResourceKey.For("setup.network.switch.confirm_note");

    /// <summary>
    /// The facts.* keys use the plural "facts." path. FactRegister and FactWaiting lower down use
    /// the singular "fact.", so a search for one path misses the other.
    /// </summary>
    public static readonly ResourceKey FactsTitle = ResourceKey.For("setup.network.facts.title");
    public static readonly ResourceKey FactKeepSelling = ResourceKey.For("setup.network.facts.keep_selling");
    public static readonly ResourceKey FactSalesWait = ResourceKey.For("setup.network.facts.sales_wait");
    public static readonly ResourceKey FactMasterOnly = ResourceKey.For("setup.network.facts.master_only");
    public static readonly ResourceKey FactsTest = ResourceKey.For("setup.network.facts.test");

    /// <summary>
    /// ClientKeepSelling and ClientSalesWait use "client." with the same suffixes as
    /// FactKeepSelling and FactSalesWait above. They are separate keys with their own text.
    /// </summary>
    public static readonly ResourceKey ClientKeepSelling = ResourceKey.For("setup.network.client.keep_selling");

    public static readonly ResourceKey ClientSalesWait = ResourceKey.For("setup.network.client.sales_wait");
    /// <summary>
    /// ClientIntroNamed is in Composed and ClientIntroNamed's sibling ClientIntroUnnamed is not.
    /// The named form expects a value and the unnamed one does not; ClientIntroLead is also not
    /// composed.
    /// </summary>
    public static readonly ResourceKey ClientIntroLead = ResourceKey.For("setup.network.client.intro_lead");
    public static readonly ResourceKey ClientIntroNamed = ResourceKey.For("setup.network.client.intro_named");
    public static readonly ResourceKey ClientIntroUnnamed = ResourceKey.For("setup.network.client.intro_unnamed");

    /// <summary>
    /// Of the add.* keys, only AddExpires is in Composed. AddTries, AddExpired (declared lower
    /// down) and the step keys take no value.
    /// </summary>
    public static readonly ResourceKey AddTitle = ResourceKey.For("setup.network.add.title");
    public static readonly ResourceKey AddStep1 = ResourceKey.For("setup.network.add.step1");
    public static readonly ResourceKey AddStep1Line = ResourceKey.For("setup.network.add.step1_line");
    public static readonly ResourceKey AddStep2 = ResourceKey.For("setup.network.add.step2");
    public static readonly ResourceKey AddStep3 = ResourceKey.For("setup.network.add.step3");
    public static readonly ResourceKey AddStep3Line = ResourceKey.For("setup.network.add.step3_line");
    public static readonly ResourceKey AddNoteLead = ResourceKey.For("setup.network.add.note_lead");
    public static readonly ResourceKey AddNoteText = ResourceKey.For("setup.network.add.note_text");
    public static readonly ResourceKey AddExpires = ResourceKey.For("setup.network.add.expires");
    public static readonly ResourceKey AddTries = ResourceKey.For("setup.network.add.tries");
    public static readonly ResourceKey AddNewCode = ResourceKey.For("setup.network.add.new_code");
    public static readonly ResourceKey AddClose = ResourceKey.For("setup.network.add.close");
    public static readonly ResourceKey AddMaking = ResourceKey.For("setup.network.add.making");
    public static readonly ResourceKey AddCopy = ResourceKey.For("setup.network.add.copy");
    public static readonly ResourceKey AddUnavailable = ResourceKey.For("setup.network.add.unavailable");

    /// <summary>
    /// DetailBack and DetailWaitingText are not in Composed, while DetailWaitingLead is.
    /// FactRegister and FactWaiting use "fact." rather than "facts.".
    /// </summary>
    public static readonly ResourceKey DetailBack = ResourceKey.For("setup.network.detail.back");
    public static readonly ResourceKey FactRegister = ResourceKey.For("setup.network.fact.register");
    public static readonly ResourceKey FactWaiting = ResourceKey.For("setup.network.fact.waiting");
    public static readonly ResourceKey DetailWaitingLead = ResourceKey.For("setup.network.detail.waiting_lead");
    public static readonly ResourceKey DetailWaitingText = ResourceKey.For("setup.network.detail.waiting_text");

    /// <summary>
    /// RemoveTitle, RemoveLine, RemoveButton, RemoveReasonLabel, RemoveReasonNeeded and RemoveKeep
    /// are not in Composed. RemoveDialogTitle, RemoveDialogNote, RemoveConfirm and
    /// RemoveHoldingNote are.
    /// </summary>
    public static readonly ResourceKey RemoveTitle = ResourceKey.For("setup.network.remove.title");
    public static readonly ResourceKey RemoveLine = ResourceKey.For("setup.network.remove.line");
    public static readonly ResourceKey RemoveButton = ResourceKey.For("setup.network.remove.button");
    public static readonly ResourceKey RemoveDialogTitle = ResourceKey.For("setup.network.remove.dialog_title");
    public static readonly ResourceKey RemoveDialogNote = ResourceKey.For("setup.network.remove.dialog_note");
    public static readonly ResourceKey RemoveReasonLabel = ResourceKey.For("setup.network.remove.reason_label");
    public static readonly ResourceKey RemoveReasonNeeded = ResourceKey.For("setup.network.remove.reason_needed");
    public static readonly ResourceKey RemoveConfirm = ResourceKey.For("setup.network.remove.confirm");
    public static readonly ResourceKey RemoveKeep = ResourceKey.For("setup.network.remove.keep");
    public static readonly ResourceKey RemoveHoldingNote = ResourceKey.For("setup.network.remove.holding_note");

    /// <summary>
    /// RemoveHolding and RemoveHoldingAtLeast are both in Composed, so whichever one the caller
    /// picks still needs a value.
    /// </summary>
    public static readonly ResourceKey RemoveHolding = ResourceKey.For("setup.network.remove.holding");
    public static readonly ResourceKey RemoveHoldingAtLeast = ResourceKey.For("setup.network.remove.holding_at_least");

    /// <summary>
    /// RemoveDone and RemoveAlready are in Composed. RemoveNotFound, RemoveThisComputer,
    /// RemoveNotAllowed and RemoveFailed are not and are shown as they stand.
    /// </summary>
    public static readonly ResourceKey RemoveDone = ResourceKey.For("setup.network.remove.done");
    public static readonly ResourceKey RemoveAlready = ResourceKey.For("setup.network.remove.already");
    public static readonly ResourceKey RemoveNotFound = ResourceKey.For("setup.network.remove.not_found");
    public static readonly ResourceKey RemoveThisComputer = ResourceKey.For("setup.network.remove.this_computer");
    public static readonly ResourceKey RemoveNotAllowed = ResourceKey.For("setup.network.remove.not_allowed");
    public static readonly ResourceKey RemoveFailed = ResourceKey.For("setup.network.remove.failed");

    // ── Test ──
    public static readonly ResourceKey TestResults = ResourceKey.For("setup.network.test.results");
    /// <summary>
    /// TestRun is in Composed, but TestResults, TestAgain, TestTesting and TestFailed are not.
    /// </summary>
    public static readonly ResourceKey TestRun = ResourceKey.For("setup.network.test.run");
    public static readonly ResourceKey TestAgain = ResourceKey.For("setup.network.test.again");
    public static readonly ResourceKey TestTesting = ResourceKey.For("setup.network.test.testing");
    public static readonly ResourceKey TestFailed = ResourceKey.For("setup.network.test.failed");

    /// <summary>
    /// None of these five is in Composed. TestNetworkOkNamed, declared much lower down under
    /// "test.network.ok_named", is in it, so only the named form of the success text needs a value.
    /// </summary>
    public static readonly ResourceKey TestNetworkTitle = ResourceKey.For("setup.network.test.network.title");
    public static readonly ResourceKey TestNetworkOk = ResourceKey.For("setup.network.test.network.ok");
    public static readonly ResourceKey TestNetworkNone = ResourceKey.For("setup.network.test.network.none");
    public static readonly ResourceKey TestNetworkOff = ResourceKey.For("setup.network.test.network.off");
    public static readonly ResourceKey TestNetworkPort = ResourceKey.For("setup.network.test.network.port");

    /// <summary>
    /// TestMasterHere, TestMasterHeard and TestMasterSilent are in Composed. TestMasterTitle,
    /// TestMasterAlone and TestMasterUnknown are not.
    /// </summary>
    public static readonly ResourceKey TestMasterTitle = ResourceKey.For("setup.network.test.master.title");
    public static readonly ResourceKey TestMasterHere = ResourceKey.For("setup.network.test.master.here");
    public static readonly ResourceKey TestMasterAlone = ResourceKey.For("setup.network.test.master.alone");
    public static readonly ResourceKey TestMasterHeard = ResourceKey.For("setup.network.test.master.heard");
    public static readonly ResourceKey TestMasterSilent = ResourceKey.For("setup.network.test.master.silent");
    public static readonly ResourceKey TestMasterUnknown = ResourceKey.For("setup.network.test.master.unknown");

    /// <summary>
    /// These strings are under "test.fw.", apart from the "fw." keys further down. None of them is
    /// composed.
    /// </summary>
    public static readonly ResourceKey TestFwTitle = ResourceKey.For("setup.network.test.fw.title");
    public static readonly ResourceKey TestFwOk = ResourceKey.For("setup.network.test.fw.ok");
    public static readonly ResourceKey TestFwBlocked = ResourceKey.For("setup.network.test.fw.blocked");
    public static readonly ResourceKey TestFwPolicy = ResourceKey.For("setup.network.test.fw.policy");
    public static readonly ResourceKey TestFwUnknown = ResourceKey.For("setup.network.test.fw.unknown");

    /// <summary>
    /// TestClientsAll and TestClientsSome are in Composed. TestClientsTitle, TestClientsNone,
    /// TestClientsBlocked and TestClientsOff are not.
    /// </summary>
    public static readonly ResourceKey TestClientsTitle = ResourceKey.For("setup.network.test.clients.title");
    public static readonly ResourceKey TestClientsNone = ResourceKey.For("setup.network.test.clients.none");
    public static readonly ResourceKey TestClientsAll = ResourceKey.For("setup.network.test.clients.all");
    public static readonly ResourceKey TestClientsSome = ResourceKey.For("setup.network.test.clients.some");
    public static readonly ResourceKey TestClientsBlocked = ResourceKey.For("setup.network.test.clients.blocked");
    public static readonly ResourceKey TestClientsOff = ResourceKey.For("setup.network.test.clients.off");

    /// <summary>
    /// The five win.* keys carry no placeholders, as none appears in the Composed list.
    /// </summary>
    public static readonly ResourceKey WinBlockedTitle = ResourceKey.For("setup.network.win.blocked_title");
    public static readonly ResourceKey WinBlockedLead = ResourceKey.For("setup.network.win.blocked_lead");
    public static readonly ResourceKey WinBlockedText = ResourceKey.For("setup.network.win.blocked_text");
    public static readonly ResourceKey WinHow = ResourceKey.For("setup.network.win.how");
    public static readonly ResourceKey WinButton = ResourceKey.For("setup.network.win.button");

    /// <summary>
    /// The "fw." result keys differ from the "test.fw." keys above by path alone. None of the seven
    /// is in Composed.
    /// </summary>
    public static readonly ResourceKey FwRepaired = ResourceKey.For("setup.network.fw.repaired");
    public static readonly ResourceKey FwAlready = ResourceKey.For("setup.network.fw.already");
    public static readonly ResourceKey FwPolicy = ResourceKey.For("setup.network.fw.policy");
    public static readonly ResourceKey FwDeclined = ResourceKey.For("setup.network.fw.declined");
    public static readonly ResourceKey FwPerUser = ResourceKey.For("setup.network.fw.per_user");
    public static readonly ResourceKey FwNotAllowed = ResourceKey.For("setup.network.fw.not_allowed");
    public static readonly ResourceKey FwFailed = ResourceKey.For("setup.network.fw.failed");

    /// <summary>
    /// The string is under "row.", like RowNoRegister and RowUnnamed, despite being declared in the
    /// test area. It is not composed.
    /// </summary>
    public static readonly ResourceKey RowTestExplanation = ResourceKey.For("setup.network.row.test_explanation");

    /// <summary>
    /// Every Syn field in the class, including those declared lower down, uses the "syn." path.
    /// None of them is in Composed.
    /// </summary>
    public static readonly ResourceKey SynName = ResourceKey.For("setup.network.syn.name");
    public static readonly ResourceKey SynTest = ResourceKey.For("setup.network.syn.test");


    // ── The third tab: checking the copies agree, explaining any that will not, and the log ──

    public static readonly ResourceKey TabSync = ResourceKey.For("setup.network.tab.sync");

    /// <summary>
    /// SyncActionsTitle has no placeholder. The "sync." keys that do are SyncNowArrived,
    /// SyncNowUpToDate, SyncNowSomeFailed and SyncLogWritten.
    /// </summary>
    public static readonly ResourceKey SyncActionsTitle = ResourceKey.For("setup.network.sync.actions_title");

    /// <summary>
    /// SyncNowArrived, SyncNowUpToDate and SyncNowSomeFailed are in Composed. The Master and Client
    /// forms of Nobody and AllFailed, and SyncNowError, are not.
    /// </summary>
    public static readonly ResourceKey SyncNow = ResourceKey.For("setup.network.sync.now");
    public static readonly ResourceKey SyncNowHint = ResourceKey.For("setup.network.sync.now_hint");
    public static readonly ResourceKey SyncNowWorking = ResourceKey.For("setup.network.sync.now_working");
    public static readonly ResourceKey SyncNowOff = ResourceKey.For("setup.network.sync.now_off");
    public static readonly ResourceKey SyncNowArrived = ResourceKey.For("setup.network.sync.now_arrived");
    public static readonly ResourceKey SyncNowUpToDate = ResourceKey.For("setup.network.sync.now_up_to_date");
    public static readonly ResourceKey SyncNowNobodyMaster = ResourceKey.For("setup.network.sync.now_nobody_master");
    public static readonly ResourceKey SyncNowNobodyClient = ResourceKey.For("setup.network.sync.now_nobody_client");
    public static readonly ResourceKey SyncNowSomeFailed = ResourceKey.For("setup.network.sync.now_some_failed");
    public static readonly ResourceKey SyncNowAllFailedMaster = ResourceKey.For("setup.network.sync.now_all_failed_master");
    public static readonly ResourceKey SyncNowAllFailedClient = ResourceKey.For("setup.network.sync.now_all_failed_client");
    public static readonly ResourceKey SyncNowError = ResourceKey.For("setup.network.sync.now_error");

    /// <summary>
    /// Only SyncLogWritten among the log keys is in Composed. SyncLog, SyncLogHint, SyncLogEmpty
    /// and SyncLogFailed take no value.
    /// </summary>
    public static readonly ResourceKey SyncLog = ResourceKey.For("setup.network.sync.log");
    public static readonly ResourceKey SyncLogHint = ResourceKey.For("setup.network.sync.log_hint");
    public static readonly ResourceKey SyncLogWritten = ResourceKey.For("setup.network.sync.log_written");
    public static readonly ResourceKey SyncLogEmpty = ResourceKey.For("setup.network.sync.log_empty");
    public static readonly ResourceKey SyncLogFailed = ResourceKey.For("setup.network.sync.log_failed");

    /// <summary>
    /// AttentionShownMore is the only one of these four in Composed.
    /// </summary>
    public static readonly ResourceKey AttentionTitle = ResourceKey.For("setup.network.attention.title");
    public static readonly ResourceKey AttentionIntro = ResourceKey.For("setup.network.attention.intro");
    public static readonly ResourceKey AttentionNone = ResourceKey.For("setup.network.attention.none");
    public static readonly ResourceKey AttentionShownMore = ResourceKey.For("setup.network.attention.shown_more");

    /// <summary>
    /// ConflictVersions and ConflictWhere are in Composed, but ConflictOptions and
    /// ConflictOptionsCanSettle are not.
    /// </summary>
    public static readonly ResourceKey ConflictVersions = ResourceKey.For("setup.network.attention.conflict_versions");
    public static readonly ResourceKey ConflictWhere = ResourceKey.For("setup.network.attention.conflict_where");
    public static readonly ResourceKey ConflictOptions = ResourceKey.For("setup.network.attention.conflict_options");

    /// <summary>
    /// AccountVersions is in Composed, but AccountWhere is not, unlike ConflictWhere above. The
    /// same holds for ProductVersions and ProductWhere, and for DirectoryVersions and
    /// DirectoryWhere.
    /// </summary>
    public static readonly ResourceKey AccountVersions = ResourceKey.For("setup.network.attention.account_versions");
    public static readonly ResourceKey AccountWhere = ResourceKey.For("setup.network.attention.account_where");
    public static readonly ResourceKey AccountOptions = ResourceKey.For("setup.network.attention.account_options");

    /// <summary>
    /// IncidentWhere is in Composed. The incident kind keys, including those added further down,
    /// are not.
    /// </summary>
    public static readonly ResourceKey IncidentWhere = ResourceKey.For("setup.network.attention.incident_where");
    public static readonly ResourceKey IncidentOptions = ResourceKey.For("setup.network.attention.incident_options");
    public static readonly ResourceKey IncidentChunk = ResourceKey.For("setup.network.attention.incident_chunk");
    public static readonly ResourceKey IncidentFrame = ResourceKey.For("setup.network.attention.incident_frame");
    public static readonly ResourceKey IncidentUnknownKind = ResourceKey.For("setup.network.attention.incident_unknown_kind");
    public static readonly ResourceKey IncidentNegativeStock = ResourceKey.For("setup.network.attention.incident_negative_stock");
    public static readonly ResourceKey IncidentCredit = ResourceKey.For("setup.network.attention.incident_credit");
    public static readonly ResourceKey IncidentDuplicate = ResourceKey.For("setup.network.attention.incident_duplicate");
    public static readonly ResourceKey IncidentNoDocument = ResourceKey.For("setup.network.attention.incident_no_document");
    public static readonly ResourceKey IncidentClock = ResourceKey.For("setup.network.attention.incident_clock");
    public static readonly ResourceKey IncidentOther = ResourceKey.For("setup.network.attention.incident_other");

    /// <summary>
    /// HistoryTitle, HistoryIntro, HistoryNone, HistoryNameSelf and HistoryClaimedUnknown are not
    /// in Composed. The other History keys here are.
    /// </summary>
    public static readonly ResourceKey HistoryTitle = ResourceKey.For("setup.network.history.title");
    public static readonly ResourceKey HistoryIntro = ResourceKey.For("setup.network.history.intro");
    public static readonly ResourceKey HistoryNone = ResourceKey.For("setup.network.history.none");
    public static readonly ResourceKey HistoryNameOrdinal = ResourceKey.For("setup.network.history.name_ordinal");
    public static readonly ResourceKey HistoryNameSelf = ResourceKey.For("setup.network.history.name_self");
    public static readonly ResourceKey HistoryHeld = ResourceKey.For("setup.network.history.held");
    public static readonly ResourceKey HistoryClaimed = ResourceKey.For("setup.network.history.claimed");
    public static readonly ResourceKey HistoryClaimedUnknown = ResourceKey.For("setup.network.history.claimed_unknown");
    public static readonly ResourceKey HistoryBehind = ResourceKey.For("setup.network.history.behind");
    public static readonly ResourceKey HistoryBehindAsOf = ResourceKey.For("setup.network.history.behind_as_of");
    public static readonly ResourceKey HistoryBehindReachable = ResourceKey.For("setup.network.history.behind_reachable");
    public static readonly ResourceKey HistoryBehindUnreachable = ResourceKey.For("setup.network.history.behind_unreachable");
    public static readonly ResourceKey HistoryRelayBehind = ResourceKey.For("setup.network.history.relay_behind");
    /// <summary>
    /// The string is under "detail.", not "history.", even though the field sits with the history
    /// keys. It is not composed.
    /// </summary>
    public static readonly ResourceKey DetailHistoryTitle = ResourceKey.For("setup.network.detail.history_title");

    /// <summary>A till that has never reported.</summary>
    public static readonly ResourceKey LastUnreported = ResourceKey.For("setup.network.last.unreported");

    /// <summary>A code that is real but no longer gets in.</summary>
    public static readonly ResourceKey AddExpired = ResourceKey.For("setup.network.add.expired");

    /// <summary>
    /// This key is in Composed, while TestNetworkOk is not.
    /// </summary>
    public static readonly ResourceKey TestNetworkOkNamed = ResourceKey.For("setup.network.test.network.ok_named");

    public static readonly ResourceKey SynSync = ResourceKey.For("setup.network.syn.sync");

    public static readonly ResourceKey SynSyncLog = ResourceKey.For("setup.network.syn.sync_log");

    public static readonly ResourceKey SynAttention = ResourceKey.For("setup.network.syn.attention");

    public static readonly ResourceKey WaitingHint = ResourceKey.For("setup.network.waiting.hint");

    public static readonly ResourceKey SynWaiting = ResourceKey.For("setup.network.syn.waiting");

    /// <summary>
    /// The three settle actions above the title keys use the "settle." path and none is in
    /// Composed.
    /// </summary>
    public static readonly ResourceKey SettleAcceptRecord = ResourceKey.For("setup.network.settle.accept_record");

    public static readonly ResourceKey SettleAcknowledge = ResourceKey.For("setup.network.settle.acknowledge");

    public static readonly ResourceKey SettleRename = ResourceKey.For("setup.network.settle.rename");

    /// <summary>
    /// Of the settle.* keys, only SettleBodyAccount and SettleDoneRename are in Composed.
    /// SettleBodyRecord, SettleBodyIncident and SettleBodyProduct are not, and neither are the
    /// result keys from SettleRefused to SettleFailed.
    /// </summary>
    public static readonly ResourceKey SettleTitleRecord = ResourceKey.For("setup.network.settle.title_record");
    public static readonly ResourceKey SettleTitleIncident = ResourceKey.For("setup.network.settle.title_incident");
    public static readonly ResourceKey SettleTitleAccount = ResourceKey.For("setup.network.settle.title_account");
    public static readonly ResourceKey SettleBodyRecord = ResourceKey.For("setup.network.settle.body_record");
    public static readonly ResourceKey SettleBodyIncident = ResourceKey.For("setup.network.settle.body_incident");
    public static readonly ResourceKey SettleBodyAccount = ResourceKey.For("setup.network.settle.body_account");
    public static readonly ResourceKey SettleNoteLabel = ResourceKey.For("setup.network.settle.note_label");
    public static readonly ResourceKey SettleNameLabel = ResourceKey.For("setup.network.settle.name_label");
    public static readonly ResourceKey SettleConfirm = ResourceKey.For("setup.network.settle.confirm");
    public static readonly ResourceKey SettleCancel = ResourceKey.For("setup.network.settle.cancel");
    public static readonly ResourceKey SettleDone = ResourceKey.For("setup.network.settle.done");
    public static readonly ResourceKey SettleDoneRename = ResourceKey.For("setup.network.settle.done_rename");
    public static readonly ResourceKey SettleRefused = ResourceKey.For("setup.network.settle.refused");
    public static readonly ResourceKey SettleAlready = ResourceKey.For("setup.network.settle.already");
    public static readonly ResourceKey SettleUnknown = ResourceKey.For("setup.network.settle.unknown");
    public static readonly ResourceKey SettleNameInvalid = ResourceKey.For("setup.network.settle.name_invalid");
    public static readonly ResourceKey SettleNameTaken = ResourceKey.For("setup.network.settle.name_taken");
    public static readonly ResourceKey SettleNotInConflict = ResourceKey.For("setup.network.settle.not_in_conflict");
    public static readonly ResourceKey SettleNameMissing = ResourceKey.For("setup.network.settle.name_missing");
    public static readonly ResourceKey SettleFailed = ResourceKey.For("setup.network.settle.failed");

    /// <summary>What a conflict's options say when this is the till that can still act.</summary>
    public static readonly ResourceKey ConflictOptionsCanSettle = ResourceKey.For("setup.network.attention.conflict_options_can_settle");

    /// <summary>
    /// The can_settle strings use the same "attention." path as their plain options counterparts.
    /// None of the can_settle keys is in Composed.
    /// </summary>
    public static readonly ResourceKey IncidentOptionsCanSettle = ResourceKey.For("setup.network.attention.incident_options_can_settle");
    public static readonly ResourceKey AccountOptionsCanSettle = ResourceKey.For("setup.network.attention.account_options_can_settle");
    public static readonly ResourceKey ProductVersions = ResourceKey.For("setup.network.attention.product_versions");
    public static readonly ResourceKey ProductWhere = ResourceKey.For("setup.network.attention.product_where");
    public static readonly ResourceKey ProductOptions = ResourceKey.For("setup.network.attention.product_options");
    public static readonly ResourceKey ProductOptionsCanSettle = ResourceKey.For("setup.network.attention.product_options_can_settle");
    public static readonly ResourceKey DirectoryVersions = ResourceKey.For("setup.network.attention.directory_versions");
    public static readonly ResourceKey DirectoryWhere = ResourceKey.For("setup.network.attention.directory_where");
    public static readonly ResourceKey DirectoryOptions = ResourceKey.For("setup.network.attention.directory_options");
    /// <summary>
    /// SettleKeepProduct, SettleTitleProduct and SettleBodyProduct are not in Composed.
    /// </summary>
    public static readonly ResourceKey SettleKeepProduct = ResourceKey.For("setup.network.settle.keep_product");
    public static readonly ResourceKey SettleTitleProduct = ResourceKey.For("setup.network.settle.title_product");
    public static readonly ResourceKey SettleBodyProduct = ResourceKey.For("setup.network.settle.body_product");
    /// <summary>
    /// SplitDuplicateText, SplitDuplicateThis, SplitTwoText and SplitForeignText are in Composed.
    /// The lead keys and both SplitNext keys are not.
    /// </summary>
    public static readonly ResourceKey SplitDuplicateLead = ResourceKey.For("setup.network.split.duplicate_lead");
    public static readonly ResourceKey SplitDuplicateText = ResourceKey.For("setup.network.split.duplicate_text");
    public static readonly ResourceKey SplitDuplicateThis = ResourceKey.For("setup.network.split.duplicate_this");
    public static readonly ResourceKey SplitTwoLead = ResourceKey.For("setup.network.split.two_lead");
    public static readonly ResourceKey SplitTwoText = ResourceKey.For("setup.network.split.two_text");
    public static readonly ResourceKey SplitForeignLead = ResourceKey.For("setup.network.split.foreign_lead");
    public static readonly ResourceKey SplitForeignText = ResourceKey.For("setup.network.split.foreign_text");
    public static readonly ResourceKey SplitNextLead = ResourceKey.For("setup.network.split.next_lead");
    public static readonly ResourceKey SplitNextText = ResourceKey.For("setup.network.split.next_text");
    /// <summary>
    /// These incident kinds follow the "attention.incident_" path like the earlier ones and none is
    /// in Composed.
    /// </summary>
    public static readonly ResourceKey IncidentDuplicateIdentity = ResourceKey.For("setup.network.attention.incident_duplicate_identity");
    public static readonly ResourceKey IncidentTwoMasters = ResourceKey.For("setup.network.attention.incident_two_masters");
    public static readonly ResourceKey IncidentForeignMaster = ResourceKey.For("setup.network.attention.incident_foreign_master");
    public static readonly ResourceKey IncidentDuplicateDocument = ResourceKey.For("setup.network.attention.incident_duplicate_document");
    public static readonly ResourceKey IncidentSellerLink = ResourceKey.For("setup.network.attention.incident_seller_link");
    public static readonly ResourceKey IncidentLotClash = ResourceKey.For("setup.network.attention.incident_lot_clash");
    /// <summary>
    /// AddrSaved, AddrFound, AddrNothing, AddrOtherShop, AddrNotMaster and AddrNameNotFound are in
    /// Composed. The other addr.* keys, including AddrExample further down, are not.
    /// </summary>
    public static readonly ResourceKey AddrTitle = ResourceKey.For("setup.network.addr.title");
    public static readonly ResourceKey AddrHint = ResourceKey.For("setup.network.addr.hint");
    public static readonly ResourceKey AddrLabel = ResourceKey.For("setup.network.addr.label");
    public static readonly ResourceKey AddrLook = ResourceKey.For("setup.network.addr.look");
    public static readonly ResourceKey AddrForget = ResourceKey.For("setup.network.addr.forget");
    public static readonly ResourceKey AddrNone = ResourceKey.For("setup.network.addr.none");
    public static readonly ResourceKey AddrSaved = ResourceKey.For("setup.network.addr.saved");
    public static readonly ResourceKey AddrFound = ResourceKey.For("setup.network.addr.found");
    public static readonly ResourceKey AddrNothing = ResourceKey.For("setup.network.addr.nothing");
    public static readonly ResourceKey AddrOtherShop = ResourceKey.For("setup.network.addr.other_shop");
    public static readonly ResourceKey AddrNotMaster = ResourceKey.For("setup.network.addr.not_master");
    public static readonly ResourceKey AddrNameNotFound = ResourceKey.For("setup.network.addr.name_not_found");
    public static readonly ResourceKey AddrCannotListen = ResourceKey.For("setup.network.addr.cannot_listen");
    public static readonly ResourceKey AddrEmpty = ResourceKey.For("setup.network.addr.empty");
    public static readonly ResourceKey AddrNotAddress = ResourceKey.For("setup.network.addr.not_address");
    public static readonly ResourceKey AddrPort = ResourceKey.For("setup.network.addr.port");
    public static readonly ResourceKey AddrSelf = ResourceKey.For("setup.network.addr.self");
    public static readonly ResourceKey AddrRefused = ResourceKey.For("setup.network.addr.refused");
    public static readonly ResourceKey AddrForgotten = ResourceKey.For("setup.network.addr.forgotten");
    /// <summary>
    /// SynAddress uses "syn.address" and is not composed.
    /// </summary>
    public static readonly ResourceKey SynAddress = ResourceKey.For("setup.network.syn.address");

    public static readonly ResourceKey AddrExample = ResourceKey.For("setup.network.addr.example");

    /// <summary>
    /// All three pictures.* keys, this one and the two below, are in the Composed list, so each
    /// one's text expects a caller-supplied value.
    /// </summary>
    public static readonly ResourceKey PicturesAllHeld = ResourceKey.For("setup.network.pictures.all_held");
    public static readonly ResourceKey PicturesArriving = ResourceKey.For("setup.network.pictures.arriving");

    public static readonly ResourceKey PicturesNotOnMaster = ResourceKey.For("setup.network.pictures.not_on_master");

    /// <summary>The names of the keys whose value carries a "{0}" the caller fills.</summary>
    public static readonly IReadOnlyList<string> Composed = new[]
    {
        nameof(MasterLast), nameof(WaitingCount), nameof(WaitingTold), nameof(MasterVersion), nameof(VersionBehindLead),
        nameof(ClientIntroNamed), nameof(AddExpires), nameof(DetailWaitingLead),
        nameof(RemoveDialogTitle), nameof(RemoveDialogNote), nameof(RemoveConfirm), nameof(RemoveHoldingNote),
        nameof(RemoveHolding), nameof(RemoveHoldingAtLeast), nameof(RemoveDone), nameof(RemoveAlready),
        nameof(TestRun), nameof(TestMasterHere), nameof(TestMasterHeard), nameof(TestMasterSilent),
        nameof(TestClientsAll), nameof(TestClientsSome),
        nameof(SyncNowArrived), nameof(SyncNowUpToDate), nameof(SyncNowSomeFailed), nameof(SyncLogWritten),
        nameof(AttentionShownMore), nameof(ConflictVersions), nameof(ConflictWhere), nameof(AccountVersions), nameof(ProductVersions), nameof(DirectoryVersions), nameof(IncidentWhere),
        nameof(HistoryNameOrdinal), nameof(HistoryHeld), nameof(HistoryClaimed), nameof(HistoryBehind), nameof(HistoryBehindAsOf),
        nameof(HistoryBehindReachable), nameof(HistoryBehindUnreachable), nameof(HistoryRelayBehind),
        nameof(TestNetworkOkNamed), nameof(SettleBodyAccount), nameof(SettleDoneRename), nameof(SplitDuplicateText), nameof(SplitDuplicateThis),
        nameof(SplitTwoText), nameof(SplitForeignText), nameof(AddrSaved), nameof(AddrFound), nameof(AddrNothing), nameof(AddrOtherShop), nameof(AddrNotMaster), nameof(AddrNameNotFound),
        nameof(PicturesAllHeld), nameof(PicturesArriving), nameof(PicturesNotOnMaster),
    };
}
