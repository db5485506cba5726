using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Opening the credit limit editor on one customer, and reading the typed limit.</summary>
public sealed partial class CreditLimitViewModel
{
    /// <summary>
    /// Opens the editor on the customer's credit as it stands: whether the limit is inherited from the
    /// group or shop, their own figure, or none; the policy on a breach; and what they owe now. A customer
    /// that cannot be found opens nothing.
    /// </summary>
    public Task BeginAsync(Guid customerUid)
    {
        if (busy || credit.Customers.Find(customerUid) is not { } customer) return Task.CompletedTask;

        opened = customer;
        // A balance in the customer's favour is floored at zero, as the till's credit check does,
        // so it never shows as room beyond the limit.
        var net = credit.Ledger.NetBefore(customer.Uid, null, PartyKind.Customer);
        owesNow = net.IsNegative ? Money.Zero(currency) : net;
        // What the limit would be if the customer inherited it, so the Inherit choice can name it.
        inheritedLimit = credit.Limits.Resolve(customer with { Credit = customer.Credit with { InheritsLimit = true } });
        inheritedGroupName = customer.GroupUid is { } groupUid && groups.Find(groupUid) is { } group ? group.Name : string.Empty;
        mode = customer.Credit.InheritsLimit ? CreditLimitMode.Inherit
            : customer.Credit.Limit is null ? CreditLimitMode.Unlimited
            : CreditLimitMode.Fixed;
        limitText = mode == CreditLimitMode.Fixed && customer.Credit.Limit is { } own ? Formatter.Editable(own) : string.Empty;
        refusal = string.Empty;
        limitRefusal = false;

        ReconcileChoices();
        var policy = customer.Credit.Policy ?? credit.BusinessDefaultPolicy;
        selectedPolicy = Policies.FirstOrDefault(choice => choice.Policy == policy);

        IsOpen = true;
        Refresh();
        // Taken after the refresh, so the baseline for IsDirty is exactly what the editor shows.
        openedSignature = Signature();
        return Task.CompletedTask;
    }

    /// <summary>Reads the typed limit in the business's number format; blank or negative text reads as nothing.</summary>
    private bool TryReadLimit(string text, out Money limit)
    {
        limit = Money.Zero(currency);
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (!Formatter.TryParseAmount(text, out var read) || read.IsNegative) return false;
        limit = read;
        return true;
    }
}
