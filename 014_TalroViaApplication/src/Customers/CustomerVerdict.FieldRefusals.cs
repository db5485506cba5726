namespace TalroVia.Application.Customers;

/// <summary>
/// What a customer edit amounted to, as a value the presentation layer can phrase rather than one
/// already turned into text. Every non-applied verdict names the one field that was refused, so the
/// sheet can say which thing is wrong instead of just refusing to save.
/// </summary>
public enum CustomerVerdict
{
    /// <summary>Stored.</summary>
    Applied = 0,

    /// <summary>Nobody is stored under that uid.</summary>
    UnknownCustomer = 1,

    /// <summary>The walk-in placeholder is reserved: it identifies nobody, so it cannot be edited.</summary>
    WalkInIsReadOnly = 2,

    /// <summary>A person; the name is the one thing that has to be there.</summary>
    NameRequired = 3,

    /// <summary>A name too long to display.</summary>
    NameTooLong = 4,

    /// <summary>A phone number that is not a phone number.</summary>
    InvalidPhone = 5,

    /// <summary>A phone number shared with so many other people that it identifies nobody.</summary>
    PhoneTooBroad = 6,

    /// <summary>An email address that is not one.</summary>
    InvalidEmail = 7,

    /// <summary>A location too long to fit the column and the one-line list that shows it.</summary>
    LocationTooLong = 8,

    /// <summary>A registration number, trade licence or file reference too long to be one.</summary>
    IdentifierTooLong = 9,

    /// <summary>An address longer than any customer's address can be.</summary>
    AddressTooLong = 10,
}
