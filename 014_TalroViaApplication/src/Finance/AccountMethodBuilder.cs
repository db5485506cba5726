/*
 * Derives the payment method for a financial account. Cash accounts get the cash behaviour class
 * and no reference fields. Card accounts get two optional fields, card last four and terminal
 * reference. Any other kind gets a single transaction-id field. Behaviour starts from the class
 * defaults, the counter name becomes the custom name, and code and name key stay empty.
 */
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>Builds the payment method linked to an account: its class, reference fields and
/// drawer behaviour follow the account's kind.</summary>
internal static class AccountMethodBuilder
{
    internal static PaymentMethod New(
        FinancialAccount account, string counterName, bool usedAtCounter, Guid uid, int displayOrder, bool? opensDrawer = null)
    {
        var behaviourClass = account.Kind == AccountKind.Cash ? PaymentBehaviourClass.Cash : PaymentBehaviourClass.Electronic;

        PaymentReferenceField[] referenceFields;
        if (behaviourClass == PaymentBehaviourClass.Cash)
            referenceFields = [];
        else if (account.Kind == AccountKind.Card)
            referenceFields =
            [
                new PaymentReferenceField("card_last4", "payment.reference.card_last4", false, 1),
                new PaymentReferenceField("terminal_ref", "payment.reference.terminal_ref", false, 2),
            ];
        else
            referenceFields = [new PaymentReferenceField("transaction_id", "payment.reference.transaction_id", false, 1)];

        var defaults = PaymentMethod.WithClassDefaults(behaviourClass);

        // When opensDrawer is null the class defaults are kept as they are; passing a value
        // overrides only OpensDrawer on a copy of those defaults.
        return new PaymentMethod
        {
            Uid = uid, Code = string.Empty, NameKey = string.Empty, CustomName = counterName,
            BehaviourClass = behaviourClass,
            Behaviour = opensDrawer is { } drawer ? defaults with { OpensDrawer = drawer } : defaults,
            AccountUid = account.Uid, AccountCode = account.Code,
            DisplayOrder = displayOrder, IsEnabled = usedAtCounter,
            ReferenceFields = referenceFields,
        };
    }
}
