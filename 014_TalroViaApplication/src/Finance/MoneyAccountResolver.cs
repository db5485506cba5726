using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>Resolves the ledger account a counter payment posts to: the account a method names, or the branch default for its behaviour class.</summary>
public sealed class MoneyAccountResolver
{
    private readonly IFinancialAccountStore accounts;
    private readonly Guid branchUid;

    public MoneyAccountResolver(IFinancialAccountStore accounts, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        this.accounts = accounts;
        this.branchUid = branchUid;
    }

    /// <summary>The branch default for a behaviour-class money account code. Null when the class has no account seeded for it.</summary>
    public FinancialAccount? DefaultFor(int code)
    {
        // Archived accounts are included, so the default for a code can be an account that has
        // been archived.
        return MoneyAccountKeys.DefaultOf(code, accounts.ListOf(branchUid, includeArchived: true));
    }

    /// <summary>Over an already-materialised account list — callers that already own the list need no second query.</summary>
    public static FinancialAccount? DefaultFor(int code, IEnumerable<FinancialAccount> accountsInHand)
    {
        return MoneyAccountKeys.DefaultOf(code, accountsInHand);
    }

    public FinancialAccount? DefaultForClass(PaymentBehaviourClass behaviourClass)
    {
        // Only Cash and CardOrTransfer have a default code here; every other class maps to 0 and
        // resolves to null without querying the store.
        var code = behaviourClass switch
        {
            PaymentBehaviourClass.Cash => 1000,
            PaymentBehaviourClass.CardOrTransfer => 1100,
            _ => 0,
        };
        return code == 0 ? null : DefaultFor(code);
    }

    /// <summary>The account a method names directly, when it does. Null when the method is unassigned or its account is not here.</summary>
    public FinancialAccount? AccountOf(PaymentMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);
        // An unassigned method returns null with no lookup; an assigned uid not found in the store
        // also returns null.
        return method.AccountUid is { } uid ? accounts.Find(uid) : null;
    }

    /// <summary>The code a behaviour class falls back to when its default account isn't seeded — 0 for every other class.</summary>
    public static int CodeOfClassWithoutAccount(PaymentBehaviourClass behaviourClass) => behaviourClass switch
    {
        PaymentBehaviourClass.OpenDebt => 1200,
        PaymentBehaviourClass.Deposit or PaymentBehaviourClass.Voucher => 2100,
        _ => 0,
    };
}
