/*
 * Names the outcomes of saving a payment method: applied, or one of seven refusals.
 */
namespace TalroVia.Application.Payments;

public enum PaymentMethodSaveVerdict
{
    Applied = 1,
    Unbacked = 2,
    NameRequired = 3,
    ShortcutTaken = 4,
    ShortcutUnreadable = 5,
    ClassChanged = 6,
    LastSelectableMethod = 7,
    AccountRequired = 8,
}
