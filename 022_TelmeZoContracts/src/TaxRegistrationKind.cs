/*
 * Six tax registration kinds valued 0 to 5, with Other last.
 */
namespace TelmeZo.Contracts;

public enum TaxRegistrationKind
{
    Ntn,
    Vat,
    Gst,
    Tin,
    Trn,
    Other,
}
