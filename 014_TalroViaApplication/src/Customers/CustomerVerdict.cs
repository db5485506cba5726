/*
 * Lists the seventeen outcomes a customer edit can report, each with its own fixed number from one
 * to seventeen.
 */
namespace TalroVia.Application.Customers;

public enum CustomerVerdict
{
    /// <summary>
    /// Numbering starts at one, so a default value of zero matches none of these members.
    /// </summary>
    Applied = 1,
    NameOrPhoneRequired = 2,
    CnicMalformed = 3,
    NtnMalformed = 4,
    DuplicateCode = 5,
    Unknown = 6,
    NoChange = 7,
    WalkInIsPermanent = 8,
    ConfirmationRequired = 9,
    GroupHasCustomers = 10,
    DiscountOutOfRange = 11,
    GroupUnavailable = 12,
    SelectionEmpty = 13,
    SelectionTooLarge = 14,
    CreditLimitOutOfRange = 15,
    CreditLimitNeedsPermission = 16,
    DuplicatePhone = 17,
}
