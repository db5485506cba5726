namespace TalroVia.Domain.Finance;

/// <summary>One row of the expense category tree (<c>expense_categories</c>).</summary>
/// <remarks>
/// The tree is JOURNAL-ONLY for now: the operations that change it write a business-journal intent
/// but no current-state row — exactly as a new shift's
/// compartments are journalled but not yet shaped as a compartment record.
/// </remarks>
/// <param name="Uid">Its stable identity.</param>
/// <param name="Code">A human-readable alphanumeric code, unique among categories.</param>
/// <param name="Name">Its display name.</param>
/// <param name="ParentUid">The parent category, or no parent at a branch's root.</param>
/// <param name="IsArchived">Retired — kept for history, hidden from new entries.</param>
public sealed record ExpenseCategory(Guid Uid, string Code, string Name, Guid? ParentUid, bool IsArchived = false);
