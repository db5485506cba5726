using TalroVia.Core.Capabilities;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// One branch's own copies of the shipped methods, written into its store
/// before the first sale can need one, and bound to the accounts they post
/// into.
/// </summary>
public sealed class PaymentMethodSeeder
{
    private readonly IPaymentMethodStore store;
    private readonly IIdGenerator idGenerator;

    public PaymentMethodSeeder(IPaymentMethodStore store, IIdGenerator idGenerator)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(idGenerator);
        this.store = store;
        this.idGenerator = idGenerator;
    }

    /// <summary>Writes each shipped method that is not already there (by its
    /// code), and returns the rows it wrote. Naming the method's account is a
    /// second step — <see cref="LinkToAccounts"/>.</summary>
    public IReadOnlyList<PaymentMethod> Seed()
    {
        // Empty codes are left out, so user-made methods without a code never block a shipped
        // method from being seeded.
        var existing = store.List().Select(method => method.Code).Where(code => code.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        var written = new List<PaymentMethod>();
        // Presence is judged by code alone; a shipped method whose code already exists is skipped
        // even if its other values differ.
        foreach (var method in ShippedPaymentMethods.Build(idGenerator))
        {
            if (!existing.Contains(method.Code))
            {
                // Each row is saved as it goes, so a failure partway leaves the earlier shipped
                // methods written.
                store.Save(method);
                written.Add(method);
            }
        }

        return written;
    }

    /// <summary>Names the account every held money method posts into: the
    /// account the method already names, or the default for its code or class.
    /// A method whose account and code already match is left as it is, so
    /// running this again changes nothing.</summary>
    /// <returns>The number of methods that were rewritten.</returns>
    public int LinkToAccounts(IReadOnlyList<FinancialAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        var named = 0;

        foreach (var method in store.List())
        {
            if (!method.HoldsMoney)
            {
                continue;
            }

            // The method's own account, or the default when it names none or
            // names one that is not in the list.
            var account = method.AccountUid is { } named2
                ? accounts.FirstOrDefault(candidate => candidate.Uid == named2)
                : null;
            // When neither the named account nor a default is found the method is left untouched
            // and not counted.
            account ??= DefaultAccountOf(method, accounts);

            if (account is not null)
            {
                // Only a binding that differs is written, so an unchanged pair
                // costs no revision.
                if (method.AccountUid != account.Uid || method.AccountCode != account.Code)
                {
                    store.Save(method with { AccountUid = account.Uid, AccountCode = account.Code });
                    named++;
                }
            }
        }

        return named;
    }

    /// <summary>The shipped method → account pairing, applied when a method
    /// names none: the shipped codes map to their own account keys; any other
    /// method uses its own account code, or its class's default code.</summary>
    private static FinancialAccount? DefaultAccountOf(
        PaymentMethod method, IReadOnlyList<FinancialAccount> accounts)
    {
        var key = method.Code switch
        {
            "cash" => "cash",
            "card" => "card",
            "bank_transfer" => "bank",
            "mobile_wallet" => "wallet",
            _ => MoneyAccountKeys.KeyOf(method.AccountCode != 0
                ? method.AccountCode
                : method.BehaviourClass == PaymentBehaviourClass.StoreCredit
                    ? 1000
                    : 1100),
        };

        // System keys are compared ordinally, so the pairing relies on the accounts carrying these
        // exact keys.
        return accounts.FirstOrDefault(account => string.Equals(account.SystemKey, key, StringComparison.Ordinal));
    }
}
