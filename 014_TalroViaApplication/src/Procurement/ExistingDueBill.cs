using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// An open bill together with the supplier it is owed to — the row the Suppliers
/// screen's Due tab is built from.
/// </summary>
/// <remarks>
/// <para>
/// A view shape rather than the aggregate, because the tab is keyed on WHO the
/// money is owed to. Carrying the supplier's name and phone with the bill means
/// the screen does not join in a view.
/// </para>
/// </remarks>
public readonly record struct DueBill(
    BillBalance Balance,
    string? SupplierName,
    string? SupplierPhone);

/// <summary>
/// One row of the Bills tab — an open bill as it is owed today, carrying the
/// supplier's name.
/// </summary>
/// <remarks>
/// <para>
/// A view shape for the same reason <see cref="DueBill"/> is one: the tab cards a
/// bill even when the paying supplier has been deleted, so the name is optional and
/// the row cannot come from the aggregate.
/// </para>
/// <para>
/// <see cref="Status"/> and <see cref="DaysOverdue"/> are read against the SAME
/// business day as the balance. They are not recomputed on the client and carry no
/// wall clock — a till that cuts the day "three days overdue" from its own
/// <c>DateTime.Now</c> would already disagree with the rest of the row.
/// </para>
/// </remarks>
public readonly record struct ListedBill(
    BillBalance Balance,
    string? SupplierName,
    BillStatus Status,
    int DaysOverdue);
