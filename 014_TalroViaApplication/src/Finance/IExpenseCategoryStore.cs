/*
 * Finds expense categories by uid or by code, lists them with archived ones optional, and adds or
 * updates them.
 */
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Stores expense categories.</summary>
public interface IExpenseCategoryStore
{
    ExpenseCategory Find(Guid uid);

    ExpenseCategory FindByCode(string code);

    IReadOnlyList<ExpenseCategory> List(bool includeArchived);

    void Add(ExpenseCategory category);

    void Update(ExpenseCategory category);
}
