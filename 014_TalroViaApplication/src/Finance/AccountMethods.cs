/*
 * Picks the payment method wired to an account, or null when none qualifies. Candidates must hold
 * money and point at the account; selectable ones rank first, then one whose code matches the
 * account's system-key mapping, then unarchived ones, lower display order and lower id.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using System.ComponentModel.DataAnnotations;

namespace TalroVia.Application.Finance;

public static class AccountMethods
{
    public static PaymentMethod? Of(FinancialAccount account, IEnumerable<PaymentMethod> methods)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(methods);

        // An unknown key maps to an empty string, which the length check treats as matching no
        // method.
        var shippedCode = account.SystemKey switch
        {
            "cash" => "cash",
            "card" => "card",
            "bank" => "bank_transfer",
            "wallet" => "mobile_wallet",
            _ => string.Empty,
        };

        return methods
            .Where(method => method.HoldsMoney && method.AccountUid == account.Uid)
            .OrderByDescending(method => method.IsSelectable)
            .ThenByDescending(method => shippedCode.Length > 0
                && string.Equals(method.Code, shippedCode, StringComparison.Ordinal))
            // An unselectable method that still points at the account must
            // not hide the live one, and an archived method comes after a
            // live one.
            .ThenBy(method => method.IsArchived)
            .ThenBy(method => method.DisplayOrder)
            .ThenBy(method => method.Uid)
            .FirstOrDefault();
    }
}
