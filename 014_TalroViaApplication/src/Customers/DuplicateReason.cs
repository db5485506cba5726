/*
 * Which Duplicates input matched: phone, CNIC, NTN or customer code.
 */
namespace TalroVia.Application.Customers;

public enum DuplicateReason
{
    Phone = 1,
    Cnic = 2,
    Ntn = 3,
    Code = 4,
}
