using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

// The Limits editor: a grid of the roles by the limited permission rules. The cells' edits go through the same
// RolePermissionEditor the permission checkboxes use.
[EditionFeature(Feature.LimitsGridAuditLog)]
public sealed class ApprovalLimitsViewModel : INotifyPropertyChanged
{
    // The stock count permission whose per-day limit is the count box under the grid.
    static readonly PermissionKey CountApply = PermissionKey.For("inventory.count.apply");

    readonly StaffRoleWording words;
    readonly List<Role> countRoles;     // non-owner roles holding a bounded count limit
    readonly long? countCeiling;        // smallest of countRoles; null when they are empty
    readonly PermissionLimit countHeld; // UpTo(countCeiling); NotHeld when countCeiling is null
    string countText;

    public ApprovalLimitsViewModel(IReadOnlyList<Role> roles, StaffRoleWording words, bool writeAllowed,
        (string Text, bool Before) moneyAffix)
    {
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(words);
        this.words = words;
        IsEditable = writeAllowed;

        // Archived roles are not in use, so the grid shows active roles only.
        var active = roles.Where(role => !role.IsArchived).ToList();
        // Only the first owner among the active roles becomes a column. Any others are left out of
        // both the columns and the gap lines.
        Role? owner = active.FirstOrDefault(StaffRoleWording.IsOwner);
        var all = active.Where(role => !StaffRoleWording.IsOwner(role)).ToList();
        // The two gap lines: roles holding no limit at all, and roles whose held limits are all unbounded.
        var none = all.Where(role => !AnyLimitHeld(role)).ToList();
        // A role that holds a limit without bounds on every one of them. A role with a bounded
        // limit anywhere gets a column instead.
        var unbounded = all.Where(role => AnyLimitHeld(role) && !AnyAnswer(role)).ToList();
        // An empty string means no gap, as HasNoneOf and HasUnboundedFor rely on the length.
        NoneOf = none.Count == 0 ? string.Empty
            : words.T(StaffRolesStringKeys.LimitsNoneOf, ("roles", words.Join(none.Select(words.RoleName).ToList(), false)));
        UnboundedFor = unbounded.Count == 0 ? string.Empty
            : words.T(StaffRolesStringKeys.LimitsUnboundedFor, ("roles", words.Join(unbounded.Select(words.RoleName).ToList(), false)));

        // Columns: the roles other than the owner that hold a bounded limit, then the owner when there is one.
        var columnRoles = all.Where(AnyAnswer).ToList();
        if (owner is not null) columnRoles.Add(owner);
        Columns = columnRoles.Select(role => new LimitColumn(words.RoleName(role))).ToList();

        // Rows come from the map of limited permission pairs.
        foreach (var pair in PermissionLabelMap.LimitedPermissionPairs)
        {
            string label = words.T(pair.Kind switch
            {
                PermissionLimitKind.Discount => StaffRolesStringKeys.LimitDiscount,
                PermissionLimitKind.MoneyBack => StaffRolesStringKeys.LimitMoneyBack,
                _ => StaffRolesStringKeys.LimitStock,
            });
            string help = words.T(pair.Kind switch
            {
                PermissionLimitKind.Discount => StaffRolesStringKeys.LimitDiscountHelp,
                PermissionLimitKind.MoneyBack => StaffRolesStringKeys.LimitMoneyBackHelp,
                _ => StaffRolesStringKeys.LimitStockHelp,
            });
            var cells = new List<LimitCell>();
            foreach (Role role in columnRoles)
            {
                PermissionLimit limit = PermissionLabelMap.LimitOf(role.Permissions, pair.Kind);
                bool ownerCell = StaffRoleWording.IsOwner(role);
                // Owner cells and limits the role does not hold stay read-only. Editing one would
                // grant a permission through the limits grid.
                bool editable = writeAllowed && !ownerCell && limit.IsHeld;
                var cell = new LimitCell(role, pair.Kind, limit, words.LimitBoxText(pair.Kind, limit),
                    ownerCell ? words.T(StaffRolesStringKeys.NoLimit) : words.LimitText(pair.Kind, limit),
                    editable,
                    words.T(StaffRolesStringKeys.BoxName, ("row", label), ("role", words.RoleName(role))))
                {
                    Placeholder = words.T(StaffRolesStringKeys.NoLimit),
                    Reader = text => words.TryReadLimit(pair.Kind, text, out PermissionLimit value) ? value : null,
                };
                // Money and stock limits share the currency affix. Only the discount takes a
                // percent sign after the number.
                if (pair.Kind != PermissionLimitKind.Discount) (cell.Affix, cell.AffixBefore) = moneyAffix;
                else { cell.Affix = "%"; cell.AffixBefore = false; } // 5% after the number
                cell.Edited += OnEdited;
                cells.Add(cell);
            }
            // The ladder is built from every role passed in, archived ones included, not only the
            // shown columns. Only its first step feeds the row's line.
            IReadOnlyList<ApprovalStep> ladder = ApprovalLadder.For(roles, pair);
            string stops = ladder.Count == 0 ? words.T(StaffRolesStringKeys.NotHeld)
                : ladder[0].Approvers.Count > 0
                    ? words.T(StaffRolesStringKeys.AboveBy,
                        ("roles", words.Join(ladder[0].Approvers.Select(words.RoleName).ToList(), or: false)))
                    : words.T(StaffRolesStringKeys.AboveNobody);
            Rows.Add(new LimitRow(pair.Kind, label, help, cells, stops));
        }

        // The count's per-day limit has no row of its own: one box under the grid, shared by every non-owner role
        // that holds it bounded.
        countRoles = active.Where(role => !StaffRoleWording.IsOwner(role)
            && role.Permissions.TryGetValue(CountApply, out PermissionLimit limit) && limit.IsHeld && !limit.IsUnbounded).ToList();
        // Distinct before Min lets CountDiffers tell "several roles, one number" from "several
        // numbers". For example, 40, 40 and 25 give counts {40, 25}, a ceiling of 25, and
        // CountDiffers true.
        List<long> counts = countRoles.Select(role => role.Permissions[CountApply].ScaledUnits).Distinct().ToList();
        countCeiling = counts.Count == 0 ? null : counts.Min();
        CountOriginal = countCeiling is null ? string.Empty : words.LimitBoxText(PermissionLimitKind.StockChange, PermissionLimit.UpTo(countCeiling.Value));
        countText = CountOriginal;
        // The stored limit that CountChanged compares the box against. If the box is left at the
        // smallest number, nothing changes, even for roles that stored a larger one.
        countHeld = countCeiling is null ? PermissionLimit.NotHeld : PermissionLimit.UpTo(countCeiling.Value);
        CountDiffers = counts.Count > 1;
        (CountAffix, CountAffixBefore) = moneyAffix;
        WhoApproves = Who(roles);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // Raised on any edit of a cell or of the count box.
    public event EventHandler? Edited;

    // Whether the grid accepts input.
    public bool IsEditable { get; }

    public IReadOnlyList<LimitColumn> Columns { get; }
    public List<LimitRow> Rows { get; } = new List<LimitRow>();

    // The two gap lines; empty when there is no gap.
    public string NoneOf { get; }
    public bool HasNoneOf => NoneOf.Length > 0;
    public string UnboundedFor { get; }
    public bool HasUnboundedFor => UnboundedFor.Length > 0;

    // The count box's text as loaded.
    public string CountOriginal { get; }

    // The count's box, untrimmed.
    public string CountText
    {
        get => countText;
        set
        {
            // A null from the binding is treated as an empty box, so comparisons and reads never
            // meet null.
            value ??= string.Empty;
            // An unchanged text raises nothing, so a rebinding does not mark the screen edited.
            if (string.Equals(countText, value, StringComparison.Ordinal)) return;
            countText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountText)));
            // Runs the same path as a cell edit, so HasChanges is re-queried and Edited fires for
            // both kinds of input.
            OnEdited(this, EventArgs.Empty);
        }
    }

    // Three exclusive treatments: a box when editable, a figure when read-only, a none line when nobody below the
    // owner holds it.
    public bool ShowsCountBox => countRoles.Count > 0 && IsEditable;
    public bool ShowsCountFigure => countRoles.Count > 0 && !IsEditable;
    public bool ShowsCountNone => countRoles.Count == 0;

    // Held by more than one role at different numbers; the box shows the smallest.
    public bool CountDiffers { get; }

    public string CountAffix { get; }
    public bool CountAffixBefore { get; }

    // The read-only answer, in the count's own words.
    public string CountFigure => countCeiling is { } number ? words.LimitText(PermissionLimitKind.StockChange, PermissionLimit.UpTo(number)) : string.Empty;

    // The count's approval chain, its first two steps.
    public string WhoApproves { get; }

    // Any grid number (or the count's box) differs from what is stored.
    public bool HasChanges => Rows.Any(row => row.Cells.Any(cell => cell.IsChanged)) || CountChanged;

    // Each changed role with its permissions replaced by the grid's edits, and the count holders with the box's
    // number; null when any changed value does not read (no partial write happens).
    public IReadOnlyList<(Role Role, IReadOnlyDictionary<PermissionKey, PermissionLimit> Permissions)>? Changes(
        Func<Guid, Role?> current, out PermissionLimitKind? invalid)
    {
        ArgumentNullException.ThrowIfNull(current);
        invalid = null;
        // Edits grouped per role in the editor's own terms.
        var editsByRole = new Dictionary<Guid, List<PermissionLineEdit>>();
        foreach (LimitRow row in Rows)
        {
            PermissionLine line = TalroVia.Application.Security.PermissionLabelMap.Lines.First(line => line.Limit == row.Kind);
            foreach (LimitCell cell in row.Cells.Where(cell => cell.IsChanged))
            {
                // The cells are read again here rather than trusting each cell's own reader. The
                // first unreadable value stops everything, so nothing is returned for roles that
                // did read.
                if (!words.TryReadLimit(row.Kind, cell.Text, out PermissionLimit limit))
                {
                    invalid = row.Kind;
                    return null;
                }
                if (!editsByRole.TryGetValue(cell.Role.Uid, out List<PermissionLineEdit>? edits))
                    editsByRole[cell.Role.Uid] = edits = new List<PermissionLineEdit>();
                // Every edited cell goes in as held, because only held, non-owner cells were made
                // editable.
                edits.Add(new PermissionLineEdit(line, On: true, limit));
            }
        }
        PermissionLimit? newCount = null;
        if (CountChanged)
        {
            if (!words.TryReadLimit(PermissionLimitKind.StockChange, countText, out PermissionLimit count))
            {
                invalid = PermissionLimitKind.StockChange;
                return null;
            }
            newCount = count;
        }
        // The union: every edited role plus every count holder when the count changed.
        var result = new List<(Role, IReadOnlyDictionary<PermissionKey, PermissionLimit>)>();
        // Distinct keeps a role that both has cell edits and holds the count from being written
        // twice. When the count is unchanged, only roles with cell edits take part.
        foreach (Guid uid in editsByRole.Keys.Concat(newCount is null ? Array.Empty<Guid>() : countRoles.Select(role => role.Uid)).Distinct())
        {
            Role? role = current(uid);
            // A role that no longer exists by the time of saving is skipped rather than failing
            // the whole batch.
            if (role is null) continue;
            var permissions = editsByRole.TryGetValue(uid, out List<PermissionLineEdit>? edits)
                ? new Dictionary<PermissionKey, PermissionLimit>(RolePermissionEditor.Apply(role.Permissions, edits, RolePermissionEditor.FailClosed))
                : new Dictionary<PermissionKey, PermissionLimit>(role.Permissions);
            // Only roles that held the count bounded at load get the box's number, and only while
            // the rebuilt permissions still hold the key. A role whose row edits dropped the count
            // is not given it back.
            if (newCount is { } number && countRoles.Any(held => held.Uid == uid) && permissions.ContainsKey(CountApply))
                permissions[CountApply] = number;
            result.Add((role, permissions));
        }
        return result;
    }

    string Who(IReadOnlyList<Role> roles)
    {
        LimitedPermissionPair pair = PermissionLabelMap.PairFor(PermissionLimitKind.StockChange);
        IReadOnlyList<ApprovalStep> ladder = ApprovalLadder.For(roles, pair);
        if (ladder.Count == 0) return words.T(StaffRolesStringKeys.WhoNone);
        var parts = new List<string>();
        // At most the first two steps are worded. The first step uses the opening phrasing and the
        // second the follow-on phrasing.
        for (int i = 0; i < Math.Min(2, ladder.Count); i++)
        {
            ApprovalStep step = ladder[i];
            string limit = words.LimitText(PermissionLimitKind.StockChange, PermissionLimit.UpTo(step.Ceiling));
            string doer = words.RoleName(step.Doer);
            parts.Add(step.Approvers.Count > 0
                ? words.T(i == 0 ? StaffRolesStringKeys.WhoFirst : StaffRolesStringKeys.WhoNext,
                    ("limit", limit), ("role", doer), ("roles", words.Join(step.Approvers.Select(words.RoleName).ToList(), or: false)))
                : words.T(StaffRolesStringKeys.WhoNobody, ("limit", limit), ("role", doer)));
        }
        // The steps are joined with a space into one sentence run.
        return string.Join(" ", parts);
    }

    void OnEdited(object? sender, EventArgs e)
    {
        // HasChanges is computed on demand, so it is announced on every edit rather than tracked.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasChanges)));
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A text that reads to the stored limit counts as unchanged. Whitespace or formatting
    /// differences then do not mark the count as edited.
    /// </summary>
    bool CountChanged => !LimitCell.SameAsStored(countText, CountOriginal, countHeld,
        text => words.TryReadLimit(PermissionLimitKind.StockChange, text, out PermissionLimit value) ? value : null);

    internal static bool AnyLimitHeld(Role role) => TalroVia.Application.Security.PermissionLabelMap.LimitedPermissionPairs
        .Select(pair => PermissionLabelMap.LimitOf(role.Permissions, pair.Kind)).Any(limit => limit.IsHeld);

    // A column's reason to stand: a held, bounded limit.
    internal static bool AnyAnswer(Role role) => TalroVia.Application.Security.PermissionLabelMap.LimitedPermissionPairs
        .Select(pair => PermissionLabelMap.LimitOf(role.Permissions, pair.Kind)).Any(limit => limit.IsHeld && !limit.IsUnbounded);
}
