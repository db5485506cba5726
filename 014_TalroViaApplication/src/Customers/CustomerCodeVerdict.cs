using TalroVia.Application.Sync;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// How giving a customer its printed account code came out.
/// </summary>
public enum CustomerCodeVerdict
{
    /// <summary>A code was issued.</summary>
    Issued = 1,

    /// <summary>Nothing to issue: no code scheme is configured.</summary>
    NoSchemeConfigured = 2,

    /// <summary>
    /// The series refused to issue a number.
    /// </summary>
    Exhausted = 3,

    /// <summary>
    /// This device is not granted customer code numbering. The account
    /// saves without a code.
    /// </summary>
    NotGranted = 4,
}
