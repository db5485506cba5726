/*
 * Each staff roles string is held as a ResourceKey made by ResourceKey.For from a dotted key
 * string, one static readonly field per string, grouped by the part of the screens that shows it.
 * Below the fields sit lookup tables built from them. Labels maps short snake_case names to keys.
 * LineLabels, LineHelps, LinePhrases and LineLimitPhrases map a permission line's name to its
 * label, tip, items phrase and limited phrase, and Menus maps menu names to captions. Static
 * initialisers run in textual order, so the tables must stay below every field they read, or they
 * would capture unset fields.
 */
using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The staff roles screen's wording, in code so the screen reads the same used or not.
/// A translation replaces any of it by the key placed beside each constant.
/// </summary>
public static class StaffRolesStringKeys
{
    // --- The list ---------------------------------------------------------

    public static readonly ResourceKey TabRoles = ResourceKey.For("staff.roles.tab.roles");
    /// <summary>
    /// Labels lists this key as tab_limits. Labels is built with the default string comparer, which
    /// is ordinal and case-sensitive, so Tab_Limits would not find it. A translation matches the
    /// dotted string, not the field name, so renaming a field leaves translations working, but
    /// editing a string leaves any existing translation of the old string unmatched.
    /// </summary>
    public static readonly ResourceKey TabLimits = ResourceKey.For("staff.roles.tab.limits");
    /// <summary>
    /// Labels lists this key as tabs_name. It is a different key from RoleTabsName
    /// (staff.roles.role.tab.name), so the list's tab set and the role screen's tab set can be
    /// worded apart.
    /// </summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("staff.roles.tab.name");
    /// <summary>
    /// The key sits under staff.roles.new, beside the new role dialog's keys, not under the list's
    /// staff.roles.tab or staff.roles.column. Labels still lists it as new_role, next to the list
    /// captions, so the short name and the key path are not derived from each other.
    /// </summary>
    public static readonly ResourceKey NewRole = ResourceKey.For("staff.roles.new.button");
    /// <summary>
    /// This header and the six below it are in Labels under column_ plus the last segment of the
    /// key. For example, ColumnMoneyBack, key staff.roles.column.money_back, is found as
    /// column_money_back.
    /// </summary>
    public static readonly ResourceKey ColumnRole = ResourceKey.For("staff.roles.column.role");
    /// <summary>
    /// Labels lists this key as column_people. PeoplePill and PeopleHeading are separate keys under
    /// staff.roles.people.
    /// </summary>
    public static readonly ResourceKey ColumnPeople = ResourceKey.For("staff.roles.column.people");
    /// <summary>
    /// Labels lists this key as column_discount. It is separate from LimitDiscount
    /// (staff.roles.limits.discount) and from LineDiscountLabel (staff.roles.line.discount), so the
    /// three discount captions translate independently.
    /// </summary>
    public static readonly ResourceKey ColumnDiscount = ResourceKey.For("staff.roles.column.discount");
    /// <summary>
    /// Labels lists this key as column_money_back.
    /// </summary>
    public static readonly ResourceKey ColumnMoneyBack = ResourceKey.For("staff.roles.column.money_back");
    /// <summary>
    /// Labels lists this key as column_stock_change.
    /// </summary>
    public static readonly ResourceKey ColumnStockChange = ResourceKey.For("staff.roles.column.stock_change");
    /// <summary>
    /// Labels lists this key as column_sees_cost. The key path says sees_cost, while the permission
    /// line further down is named see_cost.
    /// </summary>
    public static readonly ResourceKey ColumnSeesCost = ResourceKey.For("staff.roles.column.sees_cost");
    /// <summary>
    /// Labels lists this key as column_changed.
    /// </summary>
    public static readonly ResourceKey ColumnChanged = ResourceKey.For("staff.roles.column.changed");

    /// <summary>
    /// CostShown and CostHidden are the two cost values, in Labels as cost_shown and cost_hidden.
    /// Both keys sit under staff.roles.value with NoLimit, NotHeld and Archived.
    /// </summary>
    public static readonly ResourceKey CostShown = ResourceKey.For("staff.roles.value.cost_shown");
    /// <summary>
    /// Labels lists this key as cost_hidden.
    /// </summary>
    public static readonly ResourceKey CostHidden = ResourceKey.For("staff.roles.value.cost_hidden");
    /// <summary>No cap applies: <c>—</c>.</summary>
    public static readonly ResourceKey NoLimit = ResourceKey.For("staff.roles.value.no_limit");
    /// <summary>The role holds nothing — a stock change, a system line. <c>—</c>.</summary>
    public static readonly ResourceKey NotHeld = ResourceKey.For("staff.roles.value.not_held");

    /// <summary>
    /// Labels lists this key as list_note.
    /// </summary>
    public static readonly ResourceKey ListNote = ResourceKey.For("staff.roles.list.note");
    /// <summary>
    /// This key is not in Labels, so a lookup there by a short name such as table_caption finds
    /// nothing. It is reached through this field.
    /// </summary>
    public static readonly ResourceKey TableCaption = ResourceKey.For("staff.roles.list.caption");

    /// <summary>
    /// Labels lists this key as owner_name.
    /// </summary>
    public static readonly ResourceKey OwnerName = ResourceKey.For("staff.roles.owner.name");
    /// <summary>
    /// Labels lists this key as owner_line even though it carries {everything}. Wording read
    /// through the table still has to have that placeholder filled before it is shown.
    /// </summary>
    public static readonly ResourceKey OwnerLine =
        ResourceKey.For("staff.roles.owner.line");   // {everything}
    /// <summary>A holder count {n} plus the two wordings beside it (singular / plural).</summary>
    public static readonly ResourceKey PeoplePill = ResourceKey.For("staff.roles.people.pill");

    /// <summary>The names of the roles that come with the program.</summary>
    public static readonly ResourceKey LineManager = ResourceKey.For("staff.roles.shipped.manager");
    /// <summary>
    /// LineSupervisor through LineViewer are shipped role names like LineManager, with keys under
    /// staff.roles.shipped. None of them is in Labels or LineLabels. The Line…Label, Line…Help and
    /// Line…Phrase fields further down share the Line prefix but are permission lines under
    /// staff.roles.line.
    /// </summary>
    public static readonly ResourceKey LineSupervisor = ResourceKey.For("staff.roles.shipped.supervisor");
    /// <summary>
    /// The key is staff.roles.shipped.cashier. Looking up "cashier" in LineLabels finds nothing,
    /// because that table holds permission line names only.
    /// </summary>
    public static readonly ResourceKey LineCashier = ResourceKey.For("staff.roles.shipped.cashier");
    /// <summary>
    /// The key is staff.roles.shipped.storekeeper. It is not in any lookup table in this class.
    /// </summary>
    public static readonly ResourceKey LineStorekeeper = ResourceKey.For("staff.roles.shipped.storekeeper");
    /// <summary>
    /// The key is staff.roles.shipped.accountant. Like the other shipped names, it is reached
    /// through this field only.
    /// </summary>
    public static readonly ResourceKey LineAccountant = ResourceKey.For("staff.roles.shipped.accountant");
    /// <summary>
    /// The key is staff.roles.shipped.viewer.
    /// </summary>
    public static readonly ResourceKey LineViewer = ResourceKey.For("staff.roles.shipped.viewer");

    // --- The role screen --------------------------------------------------

    public static readonly ResourceKey Fixed = ResourceKey.For("staff.roles.owner.fixed");
    /// <summary>
    /// The key lives under staff.roles.value, next to the list's cell values, although it is
    /// declared with the role screen. Labels lists it as archived. HistoryArchived is a separate
    /// key for the history strip.
    /// </summary>
    public static readonly ResourceKey Archived = ResourceKey.For("staff.roles.value.archived");
    /// <summary>
    /// Labels lists this key as back_roles. BackToRole (in_use.back, short name back_to_role) is a
    /// different key, so the two back captions are not interchangeable.
    /// </summary>
    public static readonly ResourceKey BackRoles = ResourceKey.For("staff.roles.role.back");
    /// <summary>
    /// This key is not in Labels. It carries {by} and {at}, and LastChangedDate below is the form
    /// with only {at} and no name to fill.
    /// </summary>
    public static readonly ResourceKey LastChanged =
        ResourceKey.For("staff.roles.role.last_changed");        // {by} {at}
    /// <summary>
    /// This key is not in Labels and carries only {at}.
    /// </summary>
    public static readonly ResourceKey LastChangedDate =
        ResourceKey.For("staff.roles.role.last_changed_date");   // {at}
    /// <summary>
    /// Labels lists this key as made_at_setup. HistoryCreatedSetup and HistorySetup are separate
    /// keys for the history strip.
    /// </summary>
    public static readonly ResourceKey MadeAtSetup = ResourceKey.For("staff.roles.role.made_at_setup");
    /// <summary>
    /// Labels lists this key as archive_role. ArchiveConfirm and KeepRole are the archive dialog's
    /// own keys.
    /// </summary>
    public static readonly ResourceKey ArchiveRole = ResourceKey.For("staff.roles.role.archive");
    /// <summary>
    /// Labels lists this key as save_changes.
    /// </summary>
    public static readonly ResourceKey SaveChanges = ResourceKey.For("staff.roles.role.save");
    /// <summary>
    /// Labels lists this key as cancel. It is the role screen's own key, separate from Close in the
    /// new role dialog and GoBack on the save screen.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("staff.roles.role.cancel");
    /// <summary>
    /// Labels lists this key as tab_permissions.
    /// </summary>
    public static readonly ResourceKey TabPermissions =
        ResourceKey.For("staff.roles.role.tab.permissions");
    /// <summary>
    /// Labels lists this key as tab_history.
    /// </summary>
    public static readonly ResourceKey TabHistory = ResourceKey.For("staff.roles.role.tab.history");
    /// <summary>
    /// Labels lists this key as role_tabs_name. Compare TabsName, which is the list's tab set.
    /// </summary>
    public static readonly ResourceKey RoleTabsName = ResourceKey.For("staff.roles.role.tab.name");

    /// <summary>The sentence: "Can sell, hold…, view history. Cannot make discounts…".
    /// Two clauses; each names the role's tick-boxes in order between <c>{can}</c> and
    /// <c>{cannot}</c>.</summary>
    public static readonly ResourceKey CanLead = ResourceKey.For("staff.roles.sentence.can");
    /// <summary>
    /// The second lead of the can/cannot sentence. Neither CanLead nor CannotLead is in Labels, so
    /// sentence-building code has to reach them through these fields.
    /// </summary>
    public static readonly ResourceKey CannotLead = ResourceKey.For("staff.roles.sentence.cannot");
    /// <summary>A list of more than three items: {n} items and more.</summary>
    public static readonly ResourceKey SentenceItems = ResourceKey.For("staff.roles.sentence.items");
    /// <summary>
    /// This key is not in Labels, while SentenceEverything just below is. A lookup of
    /// sentence_nothing there finds nothing.
    /// </summary>
    public static readonly ResourceKey SentenceNothing = ResourceKey.For("staff.roles.sentence.nothing");
    /// <summary>
    /// Labels lists this key as sentence_everything.
    /// </summary>
    public static readonly ResourceKey SentenceEverything = ResourceKey.For("staff.roles.sentence.everything");
    /// <summary>
    /// Labels lists this key as owner_lead.
    /// </summary>
    public static readonly ResourceKey OwnerLead = ResourceKey.For("staff.roles.sentence.owner");
    /// <summary>
    /// Labels lists this key as owner_rest.
    /// </summary>
    public static readonly ResourceKey OwnerRest = ResourceKey.For("staff.roles.sentence.owner_rest");
    /// <summary>The counts live in the translation: languages order them and join them themselves.</summary>
    public static readonly ResourceKey JoinAndTwo = ResourceKey.For("staff.roles.join.and_two");
    /// <summary>
    /// This key and JoinSeparator sit under staff.roles.join. None of the three join keys is in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey JoinOrTwo = ResourceKey.For("staff.roles.join.or_two");
    /// <summary>
    /// The key is staff.roles.join.separator. It is reached only through this field.
    /// </summary>
    public static readonly ResourceKey JoinSeparator = ResourceKey.For("staff.roles.join.separator");

    /// <summary>
    /// This key shares the staff.roles.menu prefix with the ten menu captions further down
    /// (MenuSelling through MenuSetup) but is not one of them. Menus holds just those ten, so it is
    /// not found there either.
    /// </summary>
    public static readonly ResourceKey MenuCount = ResourceKey.For("staff.roles.menu.count");
    /// <summary>
    /// Labels lists this key as menu_none.
    /// </summary>
    public static readonly ResourceKey MenuNone = ResourceKey.For("staff.roles.menu.none");
    /// <summary>
    /// This key is not in Labels, unlike MenuNone above it.
    /// </summary>
    public static readonly ResourceKey MenuAll = ResourceKey.For("staff.roles.menu.all");
    /// <summary>
    /// Labels lists this key as menus_name.
    /// </summary>
    public static readonly ResourceKey MenusName = ResourceKey.For("staff.roles.menu.name");

    /// <summary>
    /// This key is not in Labels, while GroupAllOn just below is.
    /// </summary>
    public static readonly ResourceKey GroupOn = ResourceKey.For("staff.roles.group.on");
    /// <summary>
    /// Labels lists this key as group_all_on.
    /// </summary>
    public static readonly ResourceKey GroupAllOn = ResourceKey.For("staff.roles.group.all_on");
    /// <summary>
    /// Labels lists this key as up_to. Its key sits under staff.roles.limit, like LimitBoth and the
    /// two invalid-value verdicts.
    /// </summary>
    public static readonly ResourceKey UpTo = ResourceKey.For("staff.roles.limit.up_to");
    /// <summary>
    /// The key staff.roles.line.always_on shares the permission lines' prefix, but LineLabels has
    /// no always_on entry, so it never resolves as a line. Labels lists it as always_on.
    /// </summary>
    public static readonly ResourceKey AlwaysOn = ResourceKey.For("staff.roles.line.always_on");
    /// <summary>
    /// The key is staff.roles.line.partly, again under the lines' prefix without being a line.
    /// Labels lists it as partly.
    /// </summary>
    public static readonly ResourceKey Partly = ResourceKey.For("staff.roles.line.partly");
    /// <summary>
    /// Labels lists this key as limit_both.
    /// </summary>
    public static readonly ResourceKey LimitBoth = ResourceKey.For("staff.roles.limit.both");

    /// <summary>
    /// WasOff, WasOn and WasPartly are in Labels as was_off, was_on and was_partly.
    /// </summary>
    public static readonly ResourceKey WasOff = ResourceKey.For("staff.roles.changed.was_off");
    /// <summary>
    /// Labels lists this key as was_on.
    /// </summary>
    public static readonly ResourceKey WasOn = ResourceKey.For("staff.roles.changed.was_on");
    /// <summary>
    /// Labels lists this key as was_partly.
    /// </summary>
    public static readonly ResourceKey WasPartly = ResourceKey.For("staff.roles.changed.was_partly");
    /// <summary>
    /// This key is not in Labels, unlike the other three changed-from keys.
    /// </summary>
    public static readonly ResourceKey WasLimit = ResourceKey.For("staff.roles.changed.was_limit");

    /// <summary>
    /// Labels lists this key as people_heading.
    /// </summary>
    public static readonly ResourceKey PeopleHeading = ResourceKey.For("staff.roles.people.heading");
    /// <summary>
    /// Labels lists this key as people_none.
    /// </summary>
    public static readonly ResourceKey PeopleNone = ResourceKey.For("staff.roles.people.none");

    /// <summary>The footer strip: summary, affects note, and the counted-out state.
    /// <c>{n}</c> is the change count; line counts are picked by plural form.</summary>
    public static readonly ResourceKey FooterChanges = ResourceKey.For("staff.roles.footer.changes");
    /// <summary>
    /// Labels lists this key as footer_affects. FooterNobody below is the wording with no count.
    /// </summary>
    public static readonly ResourceKey FooterAffects = ResourceKey.For("staff.roles.footer.affects");
    /// <summary>
    /// Labels lists this key as footer_nobody.
    /// </summary>
    public static readonly ResourceKey FooterNobody = ResourceKey.For("staff.roles.footer.nobody");
    /// <summary>
    /// Labels lists this key as undo.
    /// </summary>
    public static readonly ResourceKey Undo = ResourceKey.For("staff.roles.footer.undo");
    /// <summary>
    /// This key is not in Labels, although the other footer keys are.
    /// </summary>
    public static readonly ResourceKey FooterCount = ResourceKey.For("staff.roles.footer.count");

    // --- Verdicts ---------------------------------------------------------

    public static readonly ResourceKey InvalidPercent = ResourceKey.For("staff.roles.limit.invalid_percent");
    /// <summary>
    /// Both invalid-value verdicts are in Labels, as invalid_percent and invalid_money.
    /// </summary>
    public static readonly ResourceKey InvalidMoney = ResourceKey.For("staff.roles.limit.invalid_money");
    /// <summary>
    /// This key is not in Labels, while LimitsSaved, the limits screen's counterpart, is.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("staff.roles.role.saved");
    /// <summary>
    /// Labels lists this key as nothing_changed.
    /// </summary>
    public static readonly ResourceKey NothingChanged = ResourceKey.For("staff.roles.role.nothing_changed");
    /// <summary>
    /// This key and the five below it are all in Labels under refused_ plus the key's last segment.
    /// For example, RefusedUndeclared (staff.roles.refused.undeclared) is found as
    /// refused_undeclared.
    /// </summary>
    public static readonly ResourceKey RefusedPermission =
        ResourceKey.For("staff.roles.refused.permission");
    /// <summary>
    /// Labels lists this key as refused_self.
    /// </summary>
    public static readonly ResourceKey RefusedSelf = ResourceKey.For("staff.roles.refused.self");
    /// <summary>
    /// Labels lists this key as refused_core.
    /// </summary>
    public static readonly ResourceKey RefusedCore = ResourceKey.For("staff.roles.refused.core");
    /// <summary>
    /// Labels lists this key as refused_undeclared.
    /// </summary>
    public static readonly ResourceKey RefusedUndeclared = ResourceKey.For("staff.roles.refused.undeclared");
    /// <summary>
    /// Labels lists this key as refused_unknown.
    /// </summary>
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("staff.roles.refused.unknown");
    /// <summary>
    /// Labels lists this key as refused_name.
    /// </summary>
    public static readonly ResourceKey RefusedName = ResourceKey.For("staff.roles.refused.name");

    // --- The save screen --------------------------------------------------

    public static readonly ResourceKey SaveTitle = ResourceKey.For("staff.roles.save.title");             // {name}
    /// <summary>
    /// This key is not in Labels. Its {n} must be filled, and SaveNobody below is the save screen's
    /// wording with no count.
    /// </summary>
    public static readonly ResourceKey SaveAffects = ResourceKey.For("staff.roles.save.affects");         // {n}
    /// <summary>
    /// Labels lists this key as save_nobody.
    /// </summary>
    public static readonly ResourceKey SaveNobody = ResourceKey.For("staff.roles.save.nobody");
    /// <summary>
    /// Labels lists this key as save_effect.
    /// </summary>
    public static readonly ResourceKey SaveEffect = ResourceKey.For("staff.roles.save.effect");
    /// <summary>
    /// Labels lists this key as save_audit_heading.
    /// </summary>
    public static readonly ResourceKey SaveAuditHeading = ResourceKey.For("staff.roles.save.audit_heading");
    /// <summary>
    /// Labels lists this key as save_audit_note.
    /// </summary>
    public static readonly ResourceKey SaveAuditNote = ResourceKey.For("staff.roles.save.audit_note");
    /// <summary>
    /// Labels lists this key as go_back.
    /// </summary>
    public static readonly ResourceKey GoBack = ResourceKey.For("staff.roles.save.go_back");
    /// <summary>
    /// PersonGets, PersonLoses, PersonLimit and PersonChanges each carry {n}, and none of them is
    /// in Labels.
    /// </summary>
    public static readonly ResourceKey PersonGets = ResourceKey.For("staff.roles.save.gets");          // {n}
    /// <summary>
    /// The key is staff.roles.save.loses. It is the counterpart of PersonGets.
    /// </summary>
    public static readonly ResourceKey PersonLoses = ResourceKey.For("staff.roles.save.loses");        // {n}
    /// <summary>
    /// The key is staff.roles.save.limit. It is different from HistoryLimit and AuditLimit, which
    /// carry {from} and {to} instead of a count.
    /// </summary>
    public static readonly ResourceKey PersonLimit = ResourceKey.For("staff.roles.save.limit");        // {n}
    /// <summary>
    /// The key is staff.roles.save.changes. It is reached only through this field.
    /// </summary>
    public static readonly ResourceKey PersonChanges =
        ResourceKey.For("staff.roles.save.changes");            // {n}

    /// <summary>Audit wording: a head, the three change kinds, and one shared
    /// row for every other note.</summary>
    public static readonly ResourceKey AuditHead = ResourceKey.For("staff.roles.audit.head");          // {number} {summary}
    /// <summary>
    /// None of the audit row keys from AuditHead to AuditOther is in Labels. Each one's
    /// placeholders are listed beside it.
    /// </summary>
    public static readonly ResourceKey AuditChanged = ResourceKey.For("staff.roles.audit.changed");    // {line}
    /// <summary>
    /// The key is staff.roles.audit.on. Compare HistoryOn (history.on), a separate key exposed in
    /// Labels as plain "on".
    /// </summary>
    public static readonly ResourceKey AuditOn = ResourceKey.For("staff.roles.audit.on");              // {line}
    /// <summary>
    /// The key is staff.roles.audit.off. It pairs with AuditOn.
    /// </summary>
    public static readonly ResourceKey AuditOff = ResourceKey.For("staff.roles.audit.off");            // {line}
    /// <summary>
    /// This key carries {line} as well as {from} and {to}. HistoryLimit takes only {from} and {to},
    /// so the two strings cannot share a filling routine unchanged.
    /// </summary>
    public static readonly ResourceKey AuditLimit = ResourceKey.For("staff.roles.audit.limit");        // {line} {from} {to}
    /// <summary>
    /// The shared row for all other notes. It takes only {summary}.
    /// </summary>
    public static readonly ResourceKey AuditOther = ResourceKey.For("staff.roles.audit.other");        // {summary}
    /// <summary>
    /// Labels lists this key as this_computer. HistoryComputer is the history strip's separate
    /// column caption.
    /// </summary>
    public static readonly ResourceKey ThisComputer = ResourceKey.For("staff.roles.audit.this_computer");

    // --- The history strip ------------------------------------------------

    public static readonly ResourceKey HistoryWhen = ResourceKey.For("staff.roles.history.when");
    /// <summary>
    /// The six history captions from HistoryWhen to HistoryComputer are in Labels as history_ plus
    /// the key's last segment.
    /// </summary>
    public static readonly ResourceKey HistoryWho = ResourceKey.For("staff.roles.history.who");
    /// <summary>
    /// Labels lists this key as history_who.
    /// </summary>
    public static readonly ResourceKey HistoryWhat = ResourceKey.For("staff.roles.history.what");
    /// <summary>
    /// Labels lists this key as history_what.
    /// </summary>
    public static readonly ResourceKey HistoryBefore = ResourceKey.For("staff.roles.history.before");
    /// <summary>
    /// Labels lists this key as history_before.
    /// </summary>
    public static readonly ResourceKey HistoryAfter = ResourceKey.For("staff.roles.history.after");
    /// <summary>
    /// Labels lists this key as history_after.
    /// </summary>
    public static readonly ResourceKey HistoryComputer = ResourceKey.For("staff.roles.history.computer");
    /// <summary>
    /// This key is not in Labels. It takes {from} and {to} without the {line} that AuditLimit
    /// carries.
    /// </summary>
    public static readonly ResourceKey HistoryLimit = ResourceKey.For("staff.roles.history.limit");    // {from} {to}
    /// <summary>
    /// Labels lists this key under the bare name "off", not history_off, so a lookup built from the
    /// key's path would miss it.
    /// </summary>
    public static readonly ResourceKey HistoryOff = ResourceKey.For("staff.roles.history.off");
    /// <summary>
    /// Labels lists this key under the bare name "on".
    /// </summary>
    public static readonly ResourceKey HistoryOn = ResourceKey.For("staff.roles.history.on");
    /// <summary>
    /// Labels lists this key as history_created_setup.
    /// </summary>
    public static readonly ResourceKey HistoryCreatedSetup = ResourceKey.For("staff.roles.history.created_setup");
    /// <summary>
    /// Labels lists this key as history_created.
    /// </summary>
    public static readonly ResourceKey HistoryCreated = ResourceKey.For("staff.roles.history.created");
    /// <summary>
    /// Labels lists this key as history_archived.
    /// </summary>
    public static readonly ResourceKey HistoryArchived = ResourceKey.For("staff.roles.history.archived");
    /// <summary>
    /// HistoryAssigned and HistoryUnassigned are not in Labels.
    /// </summary>
    public static readonly ResourceKey HistoryAssigned = ResourceKey.For("staff.roles.history.assigned");
    /// <summary>
    /// The key is staff.roles.history.unassigned. It is reached only through this field.
    /// </summary>
    public static readonly ResourceKey HistoryUnassigned = ResourceKey.For("staff.roles.history.unassigned");
    /// <summary>
    /// Labels lists this key under the bare name "someone".
    /// </summary>
    public static readonly ResourceKey HistorySomeone = ResourceKey.For("staff.roles.history.someone");
    /// <summary>
    /// Labels lists this key as history_setup.
    /// </summary>
    public static readonly ResourceKey HistorySetup = ResourceKey.For("staff.roles.history.setup");
    /// <summary>
    /// Labels lists this key as history_note despite its {line} and {summary}. Text read through
    /// the table still needs both filled.
    /// </summary>
    public static readonly ResourceKey HistoryNote = ResourceKey.For("staff.roles.history.note");       // {line} {summary}
    /// <summary>
    /// Labels lists this key as history_empty.
    /// </summary>
    public static readonly ResourceKey HistoryEmpty = ResourceKey.For("staff.roles.history.empty");

    // --- New role ---------------------------------------------------------

    public static readonly ResourceKey NewTitle = ResourceKey.For("staff.roles.new.title");
    /// <summary>
    /// NewTitle and NewSubtitle are in Labels as new_title and new_subtitle.
    /// </summary>
    public static readonly ResourceKey NewSubtitle = ResourceKey.For("staff.roles.new.subtitle");
    /// <summary>
    /// Labels lists this key as close.
    /// </summary>
    public static readonly ResourceKey Close = ResourceKey.For("staff.roles.new.close");
    /// <summary>
    /// Labels lists this key as new_name.
    /// </summary>
    public static readonly ResourceKey NewName = ResourceKey.For("staff.roles.new.name");
    /// <summary>
    /// Labels lists this key as new_copy_of.
    /// </summary>
    public static readonly ResourceKey NewCopyOf = ResourceKey.For("staff.roles.new.copy_of");
    /// <summary>
    /// Labels lists this key as make_role. Its key ends new.make, while NewRole's ends new.button.
    /// </summary>
    public static readonly ResourceKey MakeRole = ResourceKey.For("staff.roles.new.make");
    /// <summary>
    /// Labels lists this key as new_default_name.
    /// </summary>
    public static readonly ResourceKey NewDefaultName = ResourceKey.For("staff.roles.new.default_name");
    /// <summary>
    /// This key is not in Labels. It takes three placeholders, {count}, {choices} and {limits}, and
    /// NewSentenceRest below has none listed and is in Labels as new_sentence_rest.
    /// </summary>
    public static readonly ResourceKey NewSentence = ResourceKey.For("staff.roles.new.sentence");      // {count} {choices} {limits}
    /// <summary>
    /// Labels lists this key as new_sentence_rest.
    /// </summary>
    public static readonly ResourceKey NewSentenceRest = ResourceKey.For("staff.roles.new.sentence_rest");
    /// <summary>The choices count: <c>{n}</c> plus ONE of the paired form keys beside it.</summary>
    public static readonly ResourceKey ChoiceCount = ResourceKey.For("staff.roles.new.choice_count");
    /// <summary>
    /// This key is used once per item with {line}. It is not in Labels.
    /// </summary>
    public static readonly ResourceKey ChoiceLine = ResourceKey.For("staff.roles.new.choice_line");  // item: {line}
    /// <summary>
    /// This key is not in Labels. It takes both {name} and {n}.
    /// </summary>
    public static readonly ResourceKey Made = ResourceKey.For("staff.roles.new.made");                // {name} {n}

    // --- Archive and refusals ---------------------------------------------

    public static readonly ResourceKey ArchiveTitle = ResourceKey.For("staff.roles.archive.title");    // {name}
    /// <summary>
    /// Labels lists this key as archive_body even though it carries {n}.
    /// </summary>
    public static readonly ResourceKey ArchiveBody = ResourceKey.For("staff.roles.archive.body");      // {n} is X people
    /// <summary>
    /// Labels lists this key as archive_confirm.
    /// </summary>
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("staff.roles.archive.confirm");
    /// <summary>
    /// Labels lists this key as keep_role.
    /// </summary>
    public static readonly ResourceKey KeepRole = ResourceKey.For("staff.roles.archive.keep");
    /// <summary>
    /// InUseTitle and InUseCount are not in Labels. InUseBody and BackToRole are.
    /// </summary>
    public static readonly ResourceKey InUseTitle = ResourceKey.For("staff.roles.in_use.title");
    /// <summary>
    /// The key is staff.roles.in_use.count. Its {n} is filled by the caller.
    /// </summary>
    public static readonly ResourceKey InUseCount = ResourceKey.For("staff.roles.in_use.count");     // {n} is X people
    /// <summary>
    /// Labels lists this key as in_use_body.
    /// </summary>
    public static readonly ResourceKey InUseBody = ResourceKey.For("staff.roles.in_use.body");
    /// <summary>
    /// Labels lists this key as back_to_role. Compare BackRoles, short name back_roles, a different
    /// key.
    /// </summary>
    public static readonly ResourceKey BackToRole = ResourceKey.For("staff.roles.in_use.back");
    /// <summary>
    /// This key is not in Labels. Its key ends archive.done, not archived_notice, so the field name
    /// and key path differ.
    /// </summary>
    public static readonly ResourceKey ArchivedNotice = ResourceKey.For("staff.roles.archive.done"); // {name}

    // --- The second screen ------------------------------------------------

    public static readonly ResourceKey LimitsHeading = ResourceKey.For("staff.roles.limits.heading");  // {number} {name}
    /// <summary>
    /// LimitsNoneOf and LimitsUnboundedFor are not in Labels. LimitsHeading above them is, as
    /// limits_heading, and still needs {number} and {name} filled.
    /// </summary>
    public static readonly ResourceKey LimitsNoneOf = ResourceKey.For("staff.roles.limits.none_of");
    /// <summary>
    /// The key is staff.roles.limits.unbounded_for. It is reached only through this field.
    /// </summary>
    public static readonly ResourceKey LimitsUnboundedFor = ResourceKey.For("staff.roles.limits.unbounded_for");
    /// <summary>
    /// Labels lists this key as column_above.
    /// </summary>
    public static readonly ResourceKey ColumnAbove = ResourceKey.For("staff.roles.limits.column.above");
    /// <summary>
    /// This key and the five below it are in Labels under limit_ names, for example
    /// limit_money_back_help. They are separate from the list's Column… keys and the lines' Line…
    /// keys of the same topic.
    /// </summary>
    public static readonly ResourceKey LimitDiscount = ResourceKey.For("staff.roles.limits.discount");
    /// <summary>
    /// Labels lists this key as limit_discount_help.
    /// </summary>
    public static readonly ResourceKey LimitDiscountHelp = ResourceKey.For("staff.roles.limits.discount_help");
    /// <summary>
    /// Labels lists this key as limit_money_back.
    /// </summary>
    public static readonly ResourceKey LimitMoneyBack = ResourceKey.For("staff.roles.limits.money_back");
    /// <summary>
    /// Labels lists this key as limit_money_back_help.
    /// </summary>
    public static readonly ResourceKey LimitMoneyBackHelp = ResourceKey.For("staff.roles.limits.money_back_help");
    /// <summary>
    /// Labels lists this key as limit_stock.
    /// </summary>
    public static readonly ResourceKey LimitStock = ResourceKey.For("staff.roles.limits.stock");
    /// <summary>
    /// Labels lists this key as limit_stock_help.
    /// </summary>
    public static readonly ResourceKey LimitStockHelp = ResourceKey.For("staff.roles.limits.stock_help");
    /// <summary>
    /// This key is not in Labels and takes {n}. AboveNobody below is the count-free wording and is
    /// in Labels as above_nobody.
    /// </summary>
    public static readonly ResourceKey AboveBy = ResourceKey.For("staff.roles.limits.above_by");   // {n}
    /// <summary>
    /// Labels lists this key as above_nobody.
    /// </summary>
    public static readonly ResourceKey AboveNobody = ResourceKey.For("staff.roles.limits.above_nobody");

    /// <summary>
    /// This key is not in Labels. Its {name} must be filled.
    /// </summary>
    public static readonly ResourceKey BoxName = ResourceKey.For("staff.roles.limits.box_name");     // {name}

    /// <summary>
    /// Labels lists this key as second_heading. The keys from SecondHeading to WhoLead all sit
    /// under staff.roles.limits.second except WhoLead, which is under limits.who.
    /// </summary>
    public static readonly ResourceKey SecondHeading = ResourceKey.For("staff.roles.limits.second.heading");
    /// <summary>
    /// Labels lists this key as lost_theft.
    /// </summary>
    public static readonly ResourceKey LostTheft = ResourceKey.For("staff.roles.limits.second.lost");
    /// <summary>
    /// Labels lists this key as lost_theft_help.
    /// </summary>
    public static readonly ResourceKey LostTheftHelp = ResourceKey.For("staff.roles.limits.second.lost_help");
    /// <summary>
    /// Labels lists this key as count_over. The key is limits.second.count, not the line key
    /// staff.roles.line.count.
    /// </summary>
    public static readonly ResourceKey CountOver = ResourceKey.For("staff.roles.limits.second.count");
    /// <summary>
    /// Labels lists this key as count_over_help.
    /// </summary>
    public static readonly ResourceKey CountOverHelp = ResourceKey.For("staff.roles.limits.second.count_help");
    /// <summary>
    /// Labels lists this key as count_differs.
    /// </summary>
    public static readonly ResourceKey CountDiffers = ResourceKey.For("staff.roles.limits.second.count_differs");
    /// <summary>
    /// Labels lists this key as count_none.
    /// </summary>
    public static readonly ResourceKey CountNone = ResourceKey.For("staff.roles.limits.second.count_none");
    /// <summary>
    /// Labels lists this key as own_approval.
    /// </summary>
    public static readonly ResourceKey OwnApproval = ResourceKey.For("staff.roles.limits.second.own");
    /// <summary>
    /// Labels lists this key as own_approval_help.
    /// </summary>
    public static readonly ResourceKey OwnApprovalHelp = ResourceKey.For("staff.roles.limits.second.own_help");
    /// <summary>
    /// Labels lists this key as who_lead.
    /// </summary>
    public static readonly ResourceKey WhoLead = ResourceKey.For("staff.roles.limits.who.lead");
    /// <summary>
    /// WhoFirst takes {first} and WhoNext takes {first} and {second}. Neither is in Labels.
    /// </summary>
    public static readonly ResourceKey WhoFirst = ResourceKey.For("staff.roles.limits.who.first"); // {first}
    /// <summary>
    /// The key is staff.roles.limits.who.next. It is reached only through this field.
    /// </summary>
    public static readonly ResourceKey WhoNext = ResourceKey.For("staff.roles.limits.who.next");   // {first} {second}
    /// <summary>
    /// This key is not in Labels, while WhoNone just below is, under who_none. The two names are
    /// close, but the keys differ.
    /// </summary>
    public static readonly ResourceKey WhoNobody = ResourceKey.For("staff.roles.limits.who.nobody");
    /// <summary>
    /// Labels lists this key as who_none.
    /// </summary>
    public static readonly ResourceKey WhoNone = ResourceKey.For("staff.roles.limits.who.none");

    /// <summary>
    /// Labels lists this key as limits_saved even though it carries {name}.
    /// </summary>
    public static readonly ResourceKey LimitsSaved = ResourceKey.For("staff.roles.limits.saved"); // {name}

    // --- Captions ---------------------------------------------------------

    /// <summary>Menu labels.</summary>
    public static readonly ResourceKey MenuSelling = ResourceKey.For("staff.roles.menu.selling");
    /// <summary>
    /// Menus keys this caption and the rest by capitalised names such as "Orders", with an ordinal
    /// comparer, so a lookup of "orders" finds nothing.
    /// </summary>
    public static readonly ResourceKey MenuOrders = ResourceKey.For("staff.roles.menu.orders");
    /// <summary>
    /// Menus lists this caption under "Products".
    /// </summary>
    public static readonly ResourceKey MenuProducts = ResourceKey.For("staff.roles.menu.products");
    /// <summary>
    /// Menus lists this caption under "Stock". A lookup of "stock" in LineLabels or Labels finds
    /// nothing, because those tables use other names.
    /// </summary>
    public static readonly ResourceKey MenuStock = ResourceKey.For("staff.roles.menu.stock");
    /// <summary>
    /// Menus lists this caption under "Purchases".
    /// </summary>
    public static readonly ResourceKey MenuPurchases = ResourceKey.For("staff.roles.menu.purchases");
    /// <summary>
    /// Menus lists this caption under "Customers".
    /// </summary>
    public static readonly ResourceKey MenuCustomers = ResourceKey.For("staff.roles.menu.customers");
    /// <summary>
    /// Menus lists this caption under "Money".
    /// </summary>
    public static readonly ResourceKey MenuMoney = ResourceKey.For("staff.roles.menu.money");
    /// <summary>
    /// Menus lists this caption under "Reports".
    /// </summary>
    public static readonly ResourceKey MenuReports = ResourceKey.For("staff.roles.menu.reports");
    /// <summary>
    /// Menus lists this caption under "Staff". This key differs from LineStaffLabel
    /// (staff.roles.line.staff), which LineLabels holds under lower-case "staff".
    /// </summary>
    public static readonly ResourceKey MenuStaff = ResourceKey.For("staff.roles.menu.staff");
    /// <summary>
    /// Menus lists this caption under "Setup".
    /// </summary>
    public static readonly ResourceKey MenuSetup = ResourceKey.For("staff.roles.menu.setup");

    /// <summary>Each permission line's label, tip and phrase.</summary>
    public static readonly ResourceKey LineSellLabel = ResourceKey.For("staff.roles.line.sell");
    /// <summary>
    /// Each line name has a key path staff.roles.line.&lt;name&gt;, with .help for its tip and
    /// .phrase for its items phrase, under that same name in LineLabels, LineHelps and LinePhrases.
    /// For example, "sell" gives staff.roles.line.sell.help. The tables use indexer initialisers,
    /// so a repeated name would silently replace the earlier entry rather than throw.
    /// </summary>
    public static readonly ResourceKey LineSellHelp = ResourceKey.For("staff.roles.line.sell.help");
    /// <summary>
    /// LinePhrases lists this phrase under "sell".
    /// </summary>
    public static readonly ResourceKey LineSellPhrase = ResourceKey.For("staff.roles.line.sell.phrase");
    /// <summary>
    /// The line name is "hold". Like "sell", it has a label, tip and phrase in all three line
    /// tables.
    /// </summary>
    public static readonly ResourceKey LineHoldLabel = ResourceKey.For("staff.roles.line.hold");
    /// <summary>
    /// LineHelps lists this tip under "hold".
    /// </summary>
    public static readonly ResourceKey LineHoldHelp = ResourceKey.For("staff.roles.line.hold.help");
    /// <summary>
    /// LinePhrases lists this phrase under "hold".
    /// </summary>
    public static readonly ResourceKey LineHoldPhrase = ResourceKey.For("staff.roles.line.hold.phrase");
    /// <summary>
    /// The line name is "discount". It is one of the three lines that LineLimitPhrases also lists.
    /// </summary>
    public static readonly ResourceKey LineDiscountLabel = ResourceKey.For("staff.roles.line.discount");
    /// <summary>
    /// LineHelps lists this tip under "discount".
    /// </summary>
    public static readonly ResourceKey LineDiscountHelp = ResourceKey.For("staff.roles.line.discount.help");
    public static readonly ResourceKey LineDiscountPhrase = ResourceKey.For("staff.roles.line.discount.phrase"); // bare; limit below
    /// <summary>
    /// LineLimitPhrases lists this phrase under "discount". Its key ends phrase_limit, and the
    /// plain phrase above stays in LinePhrases under the same name.
    /// </summary>
    public static readonly ResourceKey LineDiscountLimitPhrase = ResourceKey.For("staff.roles.line.discount.phrase_limit"); // {limit}
    /// <summary>
    /// The line name is "other_item". The fields declare it before change_price while the tables
    /// list change_price first, but dictionary lookups do not depend on order.
    /// </summary>
    public static readonly ResourceKey LineOtherItemLabel = ResourceKey.For("staff.roles.line.other_item");
    public static readonly ResourceKey LineOtherItemHelp = ResourceKey.For("staff.roles.line.other_item.help");
    /// <summary>
    /// LinePhrases lists this phrase under "other_item".
    /// </summary>
    public static readonly ResourceKey LineOtherItemPhrase = ResourceKey.For("staff.roles.line.other_item.phrase");
    /// <summary>
    /// The line name is "change_price". It is different from "prices" further down, which is its
    /// own line with its own keys.
    /// </summary>
    public static readonly ResourceKey LineChangePriceLabel = ResourceKey.For("staff.roles.line.change_price");
    public static readonly ResourceKey LineChangePriceHelp = ResourceKey.For("staff.roles.line.change_price.help");
    /// <summary>
    /// LinePhrases lists this phrase under "change_price".
    /// </summary>
    public static readonly ResourceKey LineChangePricePhrase = ResourceKey.For("staff.roles.line.change_price.phrase");
    /// <summary>
    /// The line name is "credit". It is a separate line from "credit_limit", whose phrase is
    /// LineCreditLimitPhrase. LineLimitPhrases has no "credit" entry.
    /// </summary>
    public static readonly ResourceKey LineCreditLabel = ResourceKey.For("staff.roles.line.credit");
    public static readonly ResourceKey LineCreditHelp = ResourceKey.For("staff.roles.line.credit.help");
    /// <summary>
    /// LinePhrases lists this phrase under "credit".
    /// </summary>
    public static readonly ResourceKey LineCreditPhrase = ResourceKey.For("staff.roles.line.credit.phrase");
    /// <summary>
    /// The line name is "void_line". Its keys end void_line, although "line" is also the segment
    /// that groups every permission line.
    /// </summary>
    public static readonly ResourceKey LineVoidLineLabel = ResourceKey.For("staff.roles.line.void_line");
    public static readonly ResourceKey LineVoidLineHelp = ResourceKey.For("staff.roles.line.void_line.help");
    public static readonly ResourceKey LineVoidLinePhrase = ResourceKey.For("staff.roles.line.void_line.phrase");
    /// <summary>
    /// The line name is "void_sale".
    /// </summary>
    public static readonly ResourceKey LineVoidSaleLabel = ResourceKey.For("staff.roles.line.void_sale");
    public static readonly ResourceKey LineVoidSaleHelp = ResourceKey.For("staff.roles.line.void_sale.help");
    public static readonly ResourceKey LineVoidSalePhrase = ResourceKey.For("staff.roles.line.void_sale.phrase");
    /// <summary>
    /// The line name is "returns". It is the second line with a limited phrase.
    /// </summary>
    public static readonly ResourceKey LineReturnsLabel = ResourceKey.For("staff.roles.line.returns");
    public static readonly ResourceKey LineReturnsHelp = ResourceKey.For("staff.roles.line.returns.help");
    /// <summary>
    /// LinePhrases lists the plain phrase under "returns". The phrase_limit variant below is in
    /// LineLimitPhrases under the same name.
    /// </summary>
    public static readonly ResourceKey LineReturnsPhrase = ResourceKey.For("staff.roles.line.returns.phrase");
    /// <summary>
    /// LineLimitPhrases lists this phrase under "returns". Per that table's note, it carries
    /// {limit}.
    /// </summary>
    public static readonly ResourceKey LineReturnsLimitPhrase = ResourceKey.For("staff.roles.line.returns.phrase_limit");
    /// <summary>
    /// The line name is "reprint".
    /// </summary>
    public static readonly ResourceKey LineReprintLabel = ResourceKey.For("staff.roles.line.reprint");
    public static readonly ResourceKey LineReprintHelp = ResourceKey.For("staff.roles.line.reprint.help");
    public static readonly ResourceKey LineReprintPhrase = ResourceKey.For("staff.roles.line.reprint.phrase");
    /// <summary>
    /// The line name is "past_sales". It is separate from "all_sales" just below.
    /// </summary>
    public static readonly ResourceKey LinePastSalesLabel = ResourceKey.For("staff.roles.line.past_sales");
    public static readonly ResourceKey LinePastSalesHelp = ResourceKey.For("staff.roles.line.past_sales.help");
    public static readonly ResourceKey LinePastSalesPhrase = ResourceKey.For("staff.roles.line.past_sales.phrase");
    /// <summary>
    /// The line name is "all_sales".
    /// </summary>
    public static readonly ResourceKey LineAllSalesLabel = ResourceKey.For("staff.roles.line.all_sales");
    public static readonly ResourceKey LineAllSalesHelp = ResourceKey.For("staff.roles.line.all_sales.help");
    public static readonly ResourceKey LineAllSalesPhrase = ResourceKey.For("staff.roles.line.all_sales.phrase");
    /// <summary>
    /// The "export_sales" line has a label and phrase but no tip, so LineHelps has no export_sales
    /// entry. Reading LineHelps with its indexer for such a name throws KeyNotFoundException;
    /// TryGetValue does not.
    /// </summary>
    public static readonly ResourceKey LineExportSalesLabel = ResourceKey.For("staff.roles.line.export_sales");
    /// <summary>
    /// LinePhrases lists this phrase under "export_sales".
    /// </summary>
    public static readonly ResourceKey LineExportSalesPhrase = ResourceKey.For("staff.roles.line.export_sales.phrase");
    /// <summary>
    /// The line name is "see_products". The products lines follow in the order see_products,
    /// edit_products, prices, see_cost, archive_products, labels, promotions, while the tables put
    /// promotions before see_cost.
    /// </summary>
    public static readonly ResourceKey LineSeeProductsLabel = ResourceKey.For("staff.roles.line.see_products");
    public static readonly ResourceKey LineSeeProductsHelp = ResourceKey.For("staff.roles.line.see_products.help");
    public static readonly ResourceKey LineSeeProductsPhrase = ResourceKey.For("staff.roles.line.see_products.phrase");
    /// <summary>
    /// The line name is "edit_products".
    /// </summary>
    public static readonly ResourceKey LineEditProductsLabel = ResourceKey.For("staff.roles.line.edit_products");
    public static readonly ResourceKey LineEditProductsHelp = ResourceKey.For("staff.roles.line.edit_products.help");
    public static readonly ResourceKey LineEditProductsPhrase = ResourceKey.For("staff.roles.line.edit_products.phrase");
    /// <summary>
    /// The line name is "prices".
    /// </summary>
    public static readonly ResourceKey LinePricesLabel = ResourceKey.For("staff.roles.line.prices");
    public static readonly ResourceKey LinePricesHelp = ResourceKey.For("staff.roles.line.prices.help");
    public static readonly ResourceKey LinePricesPhrase = ResourceKey.For("staff.roles.line.prices.phrase");
    /// <summary>
    /// The line name is "see_cost". It is different from the list column key column.sees_cost and
    /// the values CostShown and CostHidden.
    /// </summary>
    public static readonly ResourceKey LineSeeCostLabel = ResourceKey.For("staff.roles.line.see_cost");
    public static readonly ResourceKey LineSeeCostHelp = ResourceKey.For("staff.roles.line.see_cost.help");
    public static readonly ResourceKey LineSeeCostPhrase = ResourceKey.For("staff.roles.line.see_cost.phrase");
    /// <summary>
    /// The line name is "archive_products". It is unrelated to ArchiveRole and the archive dialog
    /// keys.
    /// </summary>
    public static readonly ResourceKey LineArchiveProductsLabel = ResourceKey.For("staff.roles.line.archive_products");
    public static readonly ResourceKey LineArchiveProductsHelp = ResourceKey.For("staff.roles.line.archive_products.help");
    public static readonly ResourceKey LineArchiveProductsPhrase = ResourceKey.For("staff.roles.line.archive_products.phrase");
    /// <summary>
    /// The line name is "labels", so LineLabels["labels"] returns this field. The line has no tip,
    /// and LineHelps has no "labels" entry.
    /// </summary>
    public static readonly ResourceKey LineLabelsLabel = ResourceKey.For("staff.roles.line.labels");
    /// <summary>
    /// LinePhrases lists this phrase under "labels".
    /// </summary>
    public static readonly ResourceKey LineLabelsPhrase = ResourceKey.For("staff.roles.line.labels.phrase");
    /// <summary>
    /// The line name is "promotions".
    /// </summary>
    public static readonly ResourceKey LinePromotionsLabel = ResourceKey.For("staff.roles.line.promotions");
    public static readonly ResourceKey LinePromotionsHelp = ResourceKey.For("staff.roles.line.promotions.help");
    public static readonly ResourceKey LinePromotionsPhrase = ResourceKey.For("staff.roles.line.promotions.phrase");
    /// <summary>
    /// The line name is "see_stock".
    /// </summary>
    public static readonly ResourceKey LineSeeStockLabel = ResourceKey.For("staff.roles.line.see_stock");
    public static readonly ResourceKey LineSeeStockHelp = ResourceKey.For("staff.roles.line.see_stock.help");
    public static readonly ResourceKey LineSeeStockPhrase = ResourceKey.For("staff.roles.line.see_stock.phrase");
    /// <summary>
    /// The line name is "adjust". It is the third line with a limited phrase in LineLimitPhrases.
    /// </summary>
    public static readonly ResourceKey LineAdjustLabel = ResourceKey.For("staff.roles.line.adjust");
    public static readonly ResourceKey LineAdjustHelp = ResourceKey.For("staff.roles.line.adjust.help");
    public static readonly ResourceKey LineAdjustPhrase = ResourceKey.For("staff.roles.line.adjust.phrase");
    /// <summary>
    /// LineLimitPhrases lists this phrase under "adjust". Its key ends phrase_limit, like the
    /// discount and returns variants.
    /// </summary>
    public static readonly ResourceKey LineAdjustLimitPhrase = ResourceKey.For("staff.roles.line.adjust.phrase_limit");
    /// <summary>
    /// The line name is "count". Its key staff.roles.line.count is unrelated to FooterCount,
    /// MenuCount, FindCount or CountOver, which each have their own paths.
    /// </summary>
    public static readonly ResourceKey LineCountLabel = ResourceKey.For("staff.roles.line.count");
    public static readonly ResourceKey LineCountHelp = ResourceKey.For("staff.roles.line.count.help");
    public static readonly ResourceKey LineCountPhrase = ResourceKey.For("staff.roles.line.count.phrase");
    /// <summary>
    /// The line name is "apply_count".
    /// </summary>
    public static readonly ResourceKey LineApplyCountLabel = ResourceKey.For("staff.roles.line.apply_count");
    public static readonly ResourceKey LineApplyCountHelp = ResourceKey.For("staff.roles.line.apply_count.help");
    public static readonly ResourceKey LineApplyCountPhrase = ResourceKey.For("staff.roles.line.apply_count.phrase");
    /// <summary>
    /// The line name is "product_suppliers". The fields declare it before reorder, and the tables
    /// list reorder first; lookups are unaffected.
    /// </summary>
    public static readonly ResourceKey LineProductSuppliersLabel = ResourceKey.For("staff.roles.line.product_suppliers");
    public static readonly ResourceKey LineProductSuppliersHelp = ResourceKey.For("staff.roles.line.product_suppliers.help");
    public static readonly ResourceKey LineProductSuppliersPhrase = ResourceKey.For("staff.roles.line.product_suppliers.phrase");
    /// <summary>
    /// The line name is "reorder".
    /// </summary>
    public static readonly ResourceKey LineReorderLabel = ResourceKey.For("staff.roles.line.reorder");
    public static readonly ResourceKey LineReorderHelp = ResourceKey.For("staff.roles.line.reorder.help");
    public static readonly ResourceKey LineReorderPhrase = ResourceKey.For("staff.roles.line.reorder.phrase");
    /// <summary>
    /// The line name is "valuation".
    /// </summary>
    public static readonly ResourceKey LineValuationLabel = ResourceKey.For("staff.roles.line.valuation");
    public static readonly ResourceKey LineValuationHelp = ResourceKey.For("staff.roles.line.valuation.help");
    public static readonly ResourceKey LineValuationPhrase = ResourceKey.For("staff.roles.line.valuation.phrase");
    /// <summary>
    /// The line name is "see_purchases". This line and purchase_orders have no tip, so LineHelps
    /// lacks both names.
    /// </summary>
    public static readonly ResourceKey LineSeePurchasesLabel = ResourceKey.For("staff.roles.line.see_purchases");
    public static readonly ResourceKey LineSeePurchasesPhrase = ResourceKey.For("staff.roles.line.see_purchases.phrase");
    /// <summary>
    /// The line name is "purchase_orders".
    /// </summary>
    public static readonly ResourceKey LinePurchaseOrdersLabel = ResourceKey.For("staff.roles.line.purchase_orders");
    public static readonly ResourceKey LinePurchaseOrdersPhrase = ResourceKey.For("staff.roles.line.purchase_orders.phrase");
    /// <summary>
    /// The line name is "receive". It is the only line from see_purchases to credit_limit that
    /// carries a tip. Its keys differ from "receive_payment".
    /// </summary>
    public static readonly ResourceKey LineReceiveLabel = ResourceKey.For("staff.roles.line.receive");
    public static readonly ResourceKey LineReceiveHelp = ResourceKey.For("staff.roles.line.receive.help");
    public static readonly ResourceKey LineReceivePhrase = ResourceKey.For("staff.roles.line.receive.phrase");
    /// <summary>
    /// The line name is "bills". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineBillsLabel = ResourceKey.For("staff.roles.line.bills");
    public static readonly ResourceKey LineBillsPhrase = ResourceKey.For("staff.roles.line.bills.phrase");
    /// <summary>
    /// The line name is "pay_suppliers". It has no tip.
    /// </summary>
    public static readonly ResourceKey LinePaySuppliersLabel = ResourceKey.For("staff.roles.line.pay_suppliers");
    public static readonly ResourceKey LinePaySuppliersPhrase = ResourceKey.For("staff.roles.line.pay_suppliers.phrase");
    /// <summary>
    /// The line name is "supplier_balance". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineSupplierBalanceLabel = ResourceKey.For("staff.roles.line.supplier_balance");
    public static readonly ResourceKey LineSupplierBalancePhrase = ResourceKey.For("staff.roles.line.supplier_balance.phrase");
    /// <summary>
    /// The line name is "see_customers". The five customer lines that follow it have no tips.
    /// </summary>
    public static readonly ResourceKey LineSeeCustomersLabel = ResourceKey.For("staff.roles.line.see_customers");
    public static readonly ResourceKey LineSeeCustomersPhrase = ResourceKey.For("staff.roles.line.see_customers.phrase");
    /// <summary>
    /// The line name is "edit_customers".
    /// </summary>
    public static readonly ResourceKey LineEditCustomersLabel = ResourceKey.For("staff.roles.line.edit_customers");
    public static readonly ResourceKey LineEditCustomersPhrase = ResourceKey.For("staff.roles.line.edit_customers.phrase");
    /// <summary>
    /// The line name is "customer_balance".
    /// </summary>
    public static readonly ResourceKey LineCustomerBalanceLabel = ResourceKey.For("staff.roles.line.customer_balance");
    public static readonly ResourceKey LineCustomerBalancePhrase = ResourceKey.For("staff.roles.line.customer_balance.phrase");
    /// <summary>
    /// The line name is "receive_payment", which is separate from "receive".
    /// </summary>
    public static readonly ResourceKey LineReceivePaymentLabel = ResourceKey.For("staff.roles.line.receive_payment");
    public static readonly ResourceKey LineReceivePaymentPhrase = ResourceKey.For("staff.roles.line.receive_payment.phrase");
    /// <summary>
    /// The line name is "credit_limit". LineCreditLimitPhrase just below is this line's ordinary
    /// phrase in LinePhrases, not a {limit} variant of "credit". LineLimitPhrases holds only
    /// discount, returns and adjust.
    /// </summary>
    public static readonly ResourceKey LineCreditLimitLabel = ResourceKey.For("staff.roles.line.credit_limit");
    /// <summary>
    /// LinePhrases lists this phrase under "credit_limit". Its key ends .phrase, not phrase_limit.
    /// </summary>
    public static readonly ResourceKey LineCreditLimitPhrase = ResourceKey.For("staff.roles.line.credit_limit.phrase");
    /// <summary>
    /// The line name is "accounts". It carries a tip, unlike the money lines that follow.
    /// </summary>
    public static readonly ResourceKey LineAccountsLabel = ResourceKey.For("staff.roles.line.accounts");
    public static readonly ResourceKey LineAccountsHelp = ResourceKey.For("staff.roles.line.accounts.help");
    public static readonly ResourceKey LineAccountsPhrase = ResourceKey.For("staff.roles.line.accounts.phrase");
    /// <summary>
    /// The line name is "expense". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineExpenseLabel = ResourceKey.For("staff.roles.line.expense");
    public static readonly ResourceKey LineExpensePhrase = ResourceKey.For("staff.roles.line.expense.phrase");
    /// <summary>
    /// The line name is "cash_out". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineCashOutLabel = ResourceKey.For("staff.roles.line.cash_out");
    public static readonly ResourceKey LineCashOutPhrase = ResourceKey.For("staff.roles.line.cash_out.phrase");
    /// <summary>
    /// The line name is "transfer". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineTransferLabel = ResourceKey.For("staff.roles.line.transfer");
    public static readonly ResourceKey LineTransferPhrase = ResourceKey.For("staff.roles.line.transfer.phrase");
    /// <summary>
    /// The line name is "profit_loss". It is separate from "report_profit" further down.
    /// </summary>
    public static readonly ResourceKey LineProfitLossLabel = ResourceKey.For("staff.roles.line.profit_loss");
    public static readonly ResourceKey LineProfitLossPhrase = ResourceKey.For("staff.roles.line.profit_loss.phrase");
    /// <summary>
    /// The line name is "sales_reports". Neither it nor stock_reports has a tip.
    /// </summary>
    public static readonly ResourceKey LineSalesReportsLabel = ResourceKey.For("staff.roles.line.sales_reports");
    public static readonly ResourceKey LineSalesReportsPhrase = ResourceKey.For("staff.roles.line.sales_reports.phrase");
    /// <summary>
    /// The line name is "stock_reports".
    /// </summary>
    public static readonly ResourceKey LineStockReportsLabel = ResourceKey.For("staff.roles.line.stock_reports");
    public static readonly ResourceKey LineStockReportsPhrase = ResourceKey.For("staff.roles.line.stock_reports.phrase");
    /// <summary>
    /// The line name is "staff_reports". It carries a tip in LineHelps.
    /// </summary>
    public static readonly ResourceKey LineStaffReportsLabel = ResourceKey.For("staff.roles.line.staff_reports");
    public static readonly ResourceKey LineStaffReportsHelp = ResourceKey.For("staff.roles.line.staff_reports.help");
    public static readonly ResourceKey LineStaffReportsPhrase = ResourceKey.For("staff.roles.line.staff_reports.phrase");
    /// <summary>
    /// The line name is "report_profit". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineReportProfitLabel = ResourceKey.For("staff.roles.line.report_profit");
    public static readonly ResourceKey LineReportProfitPhrase = ResourceKey.For("staff.roles.line.report_profit.phrase");
    /// <summary>
    /// The line name is "export_reports". It carries a tip, unlike "export_sales".
    /// </summary>
    public static readonly ResourceKey LineExportReportsLabel = ResourceKey.For("staff.roles.line.export_reports");
    public static readonly ResourceKey LineExportReportsHelp = ResourceKey.For("staff.roles.line.export_reports.help");
    public static readonly ResourceKey LineExportReportsPhrase = ResourceKey.For("staff.roles.line.export_reports.phrase");
    /// <summary>
    /// The line name is "staff". It is looked up in lower case in the line tables, while Menus uses
    /// "Staff".
    /// </summary>
    public static readonly ResourceKey LineStaffLabel = ResourceKey.For("staff.roles.line.staff");
    public static readonly ResourceKey LineStaffHelp = ResourceKey.For("staff.roles.line.staff.help");
    public static readonly ResourceKey LineStaffPhrase = ResourceKey.For("staff.roles.line.staff.phrase");
    /// <summary>
    /// The line name is "roles". It has no tip.
    /// </summary>
    public static readonly ResourceKey LineRolesLabel = ResourceKey.For("staff.roles.line.roles");
    public static readonly ResourceKey LineRolesPhrase = ResourceKey.For("staff.roles.line.roles.phrase");
    /// <summary>
    /// The line name is "settings". It carries a tip.
    /// </summary>
    public static readonly ResourceKey LineSettingsLabel = ResourceKey.For("staff.roles.line.settings");
    public static readonly ResourceKey LineSettingsHelp = ResourceKey.For("staff.roles.line.settings.help");
    public static readonly ResourceKey LineSettingsPhrase = ResourceKey.For("staff.roles.line.settings.phrase");
    /// <summary>
    /// The line name is "hardware". Neither it nor backup has a tip.
    /// </summary>
    public static readonly ResourceKey LineHardwareLabel = ResourceKey.For("staff.roles.line.hardware");
    public static readonly ResourceKey LineHardwarePhrase = ResourceKey.For("staff.roles.line.hardware.phrase");
    /// <summary>
    /// The line name is "backup".
    /// </summary>
    public static readonly ResourceKey LineBackupLabel = ResourceKey.For("staff.roles.line.backup");
    public static readonly ResourceKey LineBackupPhrase = ResourceKey.For("staff.roles.line.backup.phrase");
    /// <summary>
    /// The line name is "updates". It carries a tip.
    /// </summary>
    public static readonly ResourceKey LineUpdatesLabel = ResourceKey.For("staff.roles.line.updates");
    public static readonly ResourceKey LineUpdatesHelp = ResourceKey.For("staff.roles.line.updates.help");
    public static readonly ResourceKey LineUpdatesPhrase = ResourceKey.For("staff.roles.line.updates.phrase");
    /// <summary>
    /// The line name is "audit". Its key staff.roles.line.audit is separate from the Audit… row
    /// keys under staff.roles.audit and from SaveAuditHeading.
    /// </summary>
    public static readonly ResourceKey LineAuditLabel = ResourceKey.For("staff.roles.line.audit");
    public static readonly ResourceKey LineAuditHelp = ResourceKey.For("staff.roles.line.audit.help");
    public static readonly ResourceKey LineAuditPhrase = ResourceKey.For("staff.roles.line.audit.phrase");

    /// <summary>
    /// The find keys from FindPlaceholder to FindEmpty are not in Labels or any other table here,
    /// so they are reached only through these fields.
    /// </summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("staff.roles.find.placeholder");
    /// <summary>
    /// The key is staff.roles.find.name. Unlike TabsName, it has no short name in Labels.
    /// </summary>
    public static readonly ResourceKey FindName = ResourceKey.For("staff.roles.find.name");
    /// <summary>
    /// The key is staff.roles.find.clear.
    /// </summary>
    public static readonly ResourceKey FindClear = ResourceKey.For("staff.roles.find.clear");
    /// <summary>
    /// The key is staff.roles.find.heading.
    /// </summary>
    public static readonly ResourceKey FindHeading = ResourceKey.For("staff.roles.find.heading");
    /// <summary>
    /// The caller must fill {n}. FindEmpty below is the find wording with no count.
    /// </summary>
    public static readonly ResourceKey FindCount = ResourceKey.For("staff.roles.find.count");   // {n}
    /// <summary>
    /// The key is staff.roles.find.empty. It is the last field declared, and the lookup tables
    /// built after it read only fields declared above them.
    /// </summary>
    public static readonly ResourceKey FindEmpty = ResourceKey.For("staff.roles.find.empty");

    /// <summary>Short label names mapped to their keys.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["tab_roles"] = TabRoles,
        ["tab_limits"] = TabLimits,
        ["tabs_name"] = TabsName,
        ["new_role"] = NewRole,
        ["column_role"] = ColumnRole,
        ["column_people"] = ColumnPeople,
        ["column_discount"] = ColumnDiscount,
        ["column_money_back"] = ColumnMoneyBack,
        ["column_stock_change"] = ColumnStockChange,
        ["column_sees_cost"] = ColumnSeesCost,
        ["column_changed"] = ColumnChanged,
        ["cost_shown"] = CostShown,
        ["cost_hidden"] = CostHidden,
        ["no_limit"] = NoLimit,
        ["dash"] = NotHeld,
        ["list_note"] = ListNote,
        ["owner_name"] = OwnerName,
        ["owner_line"] = OwnerLine,
        ["fixed"] = Fixed,
        ["archived"] = Archived,
        ["back_roles"] = BackRoles,
        ["made_at_setup"] = MadeAtSetup,
        ["archive_role"] = ArchiveRole,
        ["save_changes"] = SaveChanges,
        ["cancel"] = Cancel,
        ["required"] = CommonStringKeys.Required,
        ["tab_permissions"] = TabPermissions,
        ["tab_history"] = TabHistory,
        ["role_tabs_name"] = RoleTabsName,
        ["sentence_everything"] = SentenceEverything,
        ["owner_lead"] = OwnerLead,
        ["owner_rest"] = OwnerRest,
        ["menu_none"] = MenuNone,
        ["menus_name"] = MenusName,
        ["group_all_on"] = GroupAllOn,
        ["up_to"] = UpTo,
        ["always_on"] = AlwaysOn,
        ["partly"] = Partly,
        ["limit_both"] = LimitBoth,
        ["was_off"] = WasOff,
        ["was_on"] = WasOn,
        ["was_partly"] = WasPartly,
        ["people_heading"] = PeopleHeading,
        ["people_none"] = PeopleNone,
        ["footer_changes"] = FooterChanges,
        ["footer_affects"] = FooterAffects,
        ["footer_nobody"] = FooterNobody,
        ["undo"] = Undo,
        ["invalid_percent"] = InvalidPercent,
        ["invalid_money"] = InvalidMoney,
        ["nothing_changed"] = NothingChanged,
        ["refused_permission"] = RefusedPermission,
        ["refused_self"] = RefusedSelf,
        ["refused_core"] = RefusedCore,
        ["refused_undeclared"] = RefusedUndeclared,
        ["refused_unknown"] = RefusedUnknown,
        ["refused_name"] = RefusedName,
        ["save_nobody"] = SaveNobody,
        ["save_effect"] = SaveEffect,
        ["save_audit_heading"] = SaveAuditHeading,
        ["save_audit_note"] = SaveAuditNote,
        ["go_back"] = GoBack,
        ["this_computer"] = ThisComputer,
        ["history_when"] = HistoryWhen,
        ["history_who"] = HistoryWho,
        ["history_what"] = HistoryWhat,
        ["history_before"] = HistoryBefore,
        ["history_after"] = HistoryAfter,
        ["history_computer"] = HistoryComputer,
        ["off"] = HistoryOff,
        ["on"] = HistoryOn,
        ["history_created_setup"] = HistoryCreatedSetup,
        ["history_created"] = HistoryCreated,
        ["history_archived"] = HistoryArchived,
        ["someone"] = HistorySomeone,
        ["history_setup"] = HistorySetup,
        ["history_note"] = HistoryNote,
        ["history_empty"] = HistoryEmpty,
        ["new_title"] = NewTitle,
        ["new_subtitle"] = NewSubtitle,
        ["close"] = Close,
        ["new_name"] = NewName,
        ["new_copy_of"] = NewCopyOf,
        ["make_role"] = MakeRole,
        ["new_default_name"] = NewDefaultName,
        ["new_sentence_rest"] = NewSentenceRest,
        ["archive_body"] = ArchiveBody,
        ["archive_confirm"] = ArchiveConfirm,
        ["keep_role"] = KeepRole,
        ["in_use_body"] = InUseBody,
        ["back_to_role"] = BackToRole,
        ["limits_heading"] = LimitsHeading,
        ["column_above"] = ColumnAbove,
        ["limit_discount"] = LimitDiscount,
        ["limit_discount_help"] = LimitDiscountHelp,
        ["limit_money_back"] = LimitMoneyBack,
        ["limit_money_back_help"] = LimitMoneyBackHelp,
        ["limit_stock"] = LimitStock,
        ["limit_stock_help"] = LimitStockHelp,
        ["above_nobody"] = AboveNobody,
        ["second_heading"] = SecondHeading,
        ["lost_theft"] = LostTheft,
        ["lost_theft_help"] = LostTheftHelp,
        ["count_over"] = CountOver,
        ["count_over_help"] = CountOverHelp,
        ["count_differs"] = CountDiffers,
        ["count_none"] = CountNone,
        ["own_approval"] = OwnApproval,
        ["own_approval_help"] = OwnApprovalHelp,
        ["who_lead"] = WhoLead,
        ["who_none"] = WhoNone,
        ["limits_saved"] = LimitsSaved
    };

    /// <summary>The lines' labels, keyed by line name.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> LineLabels { get; } = new Dictionary<string, ResourceKey>(StringComparer.Ordinal)
    {["sell"] = LineSellLabel,["hold"] = LineHoldLabel,["discount"] = LineDiscountLabel,["change_price"] = LineChangePriceLabel,["other_item"] = LineOtherItemLabel,["credit"] = LineCreditLabel,["void_line"] = LineVoidLineLabel,["void_sale"] = LineVoidSaleLabel,["returns"] = LineReturnsLabel,["reprint"] = LineReprintLabel,["past_sales"] = LinePastSalesLabel,["all_sales"] = LineAllSalesLabel,["export_sales"] = LineExportSalesLabel,["see_products"] = LineSeeProductsLabel,["edit_products"] = LineEditProductsLabel,["prices"] = LinePricesLabel,["promotions"] = LinePromotionsLabel,["see_cost"] = LineSeeCostLabel,["archive_products"] = LineArchiveProductsLabel,["labels"] = LineLabelsLabel,["see_stock"] = LineSeeStockLabel,["adjust"] = LineAdjustLabel,["count"] = LineCountLabel,["apply_count"] = LineApplyCountLabel,["reorder"] = LineReorderLabel,["product_suppliers"] = LineProductSuppliersLabel,["valuation"] = LineValuationLabel,["see_purchases"] = LineSeePurchasesLabel,["purchase_orders"] = LinePurchaseOrdersLabel,["receive"] = LineReceiveLabel,["bills"] = LineBillsLabel,["pay_suppliers"] = LinePaySuppliersLabel,["supplier_balance"] = LineSupplierBalanceLabel,["see_customers"] = LineSeeCustomersLabel,["edit_customers"] = LineEditCustomersLabel,["customer_balance"] = LineCustomerBalanceLabel,["receive_payment"] = LineReceivePaymentLabel,["credit_limit"] = LineCreditLimitLabel,["accounts"] = LineAccountsLabel,["expense"] = LineExpenseLabel,["cash_out"] = LineCashOutLabel,["transfer"] = LineTransferLabel,["profit_loss"] = LineProfitLossLabel,["sales_reports"] = LineSalesReportsLabel,["stock_reports"] = LineStockReportsLabel,["staff_reports"] = LineStaffReportsLabel,["report_profit"] = LineReportProfitLabel,["export_reports"] = LineExportReportsLabel,["staff"] = LineStaffLabel,["roles"] = LineRolesLabel,["settings"] = LineSettingsLabel,["hardware"] = LineHardwareLabel,["backup"] = LineBackupLabel,["updates"] = LineUpdatesLabel,["audit"] = LineAuditLabel};

    /// <summary>Lines that carry a tip; the others have none.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> LineHelps { get; } = new Dictionary<string, ResourceKey>(StringComparer.Ordinal)
    {["sell"] = LineSellHelp,["hold"] = LineHoldHelp,["discount"] = LineDiscountHelp,["change_price"] = LineChangePriceHelp,["other_item"] = LineOtherItemHelp,["credit"] = LineCreditHelp,["void_line"] = LineVoidLineHelp,["void_sale"] = LineVoidSaleHelp,["returns"] = LineReturnsHelp,["reprint"] = LineReprintHelp,["past_sales"] = LinePastSalesHelp,["all_sales"] = LineAllSalesHelp,["see_products"] = LineSeeProductsHelp,["edit_products"] = LineEditProductsHelp,["prices"] = LinePricesHelp,["promotions"] = LinePromotionsHelp,["see_cost"] = LineSeeCostHelp,["archive_products"] = LineArchiveProductsHelp,["see_stock"] = LineSeeStockHelp,["adjust"] = LineAdjustHelp,["count"] = LineCountHelp,["apply_count"] = LineApplyCountHelp,["reorder"] = LineReorderHelp,["product_suppliers"] = LineProductSuppliersHelp,["valuation"] = LineValuationHelp,["receive"] = LineReceiveHelp,["accounts"] = LineAccountsHelp,["staff_reports"] = LineStaffReportsHelp,["export_reports"] = LineExportReportsHelp,["staff"] = LineStaffHelp,["settings"] = LineSettingsHelp,["updates"] = LineUpdatesHelp,["audit"] = LineAuditHelp};

    /// <summary>Every line's items phrase, keyed by line name.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> LinePhrases { get; } = new Dictionary<string, ResourceKey>(StringComparer.Ordinal)
    {["sell"] = LineSellPhrase,["hold"] = LineHoldPhrase,["discount"] = LineDiscountPhrase,["change_price"] = LineChangePricePhrase,["other_item"] = LineOtherItemPhrase,["credit"] = LineCreditPhrase,["void_line"] = LineVoidLinePhrase,["void_sale"] = LineVoidSalePhrase,["returns"] = LineReturnsPhrase,["reprint"] = LineReprintPhrase,["past_sales"] = LinePastSalesPhrase,["all_sales"] = LineAllSalesPhrase,["export_sales"] = LineExportSalesPhrase,["see_products"] = LineSeeProductsPhrase,["edit_products"] = LineEditProductsPhrase,["prices"] = LinePricesPhrase,["promotions"] = LinePromotionsPhrase,["see_cost"] = LineSeeCostPhrase,["archive_products"] = LineArchiveProductsPhrase,["labels"] = LineLabelsPhrase,["see_stock"] = LineSeeStockPhrase,["adjust"] = LineAdjustPhrase,["count"] = LineCountPhrase,["apply_count"] = LineApplyCountPhrase,["reorder"] = LineReorderPhrase,["product_suppliers"] = LineProductSuppliersPhrase,["valuation"] = LineValuationPhrase,["see_purchases"] = LineSeePurchasesPhrase,["purchase_orders"] = LinePurchaseOrdersPhrase,["receive"] = LineReceivePhrase,["bills"] = LineBillsPhrase,["pay_suppliers"] = LinePaySuppliersPhrase,["supplier_balance"] = LineSupplierBalancePhrase,["see_customers"] = LineSeeCustomersPhrase,["edit_customers"] = LineEditCustomersPhrase,["customer_balance"] = LineCustomerBalancePhrase,["receive_payment"] = LineReceivePaymentPhrase,["credit_limit"] = LineCreditLimitPhrase,["accounts"] = LineAccountsPhrase,["expense"] = LineExpensePhrase,["cash_out"] = LineCashOutPhrase,["transfer"] = LineTransferPhrase,["profit_loss"] = LineProfitLossPhrase,["sales_reports"] = LineSalesReportsPhrase,["stock_reports"] = LineStockReportsPhrase,["staff_reports"] = LineStaffReportsPhrase,["report_profit"] = LineReportProfitPhrase,["export_reports"] = LineExportReportsPhrase,["staff"] = LineStaffPhrase,["roles"] = LineRolesPhrase,["settings"] = LineSettingsPhrase,["hardware"] = LineHardwarePhrase,["backup"] = LineBackupPhrase,["updates"] = LineUpdatesPhrase,["audit"] = LineAuditPhrase};

    /// <summary>The limited lines' items phrases, which carry <c>{limit}</c>.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> LineLimitPhrases { get; } = new Dictionary<string, ResourceKey>(StringComparer.Ordinal)
    {["discount"] = LineDiscountLimitPhrase,["returns"] = LineReturnsLimitPhrase,["adjust"] = LineAdjustLimitPhrase};

    /// <summary>Menu labels by menu key.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Menus { get; } = new Dictionary<string, ResourceKey>(StringComparer.Ordinal)
    {["Selling"] = MenuSelling,["Orders"] = MenuOrders,["Products"] = MenuProducts,["Stock"] = MenuStock,["Purchases"] = MenuPurchases,["Customers"] = MenuCustomers,["Money"] = MenuMoney,["Reports"] = MenuReports,["Staff"] = MenuStaff,["Setup"] = MenuSetup};
}
