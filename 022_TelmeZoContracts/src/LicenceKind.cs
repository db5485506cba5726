/*
 * Two licence kinds: Trial is 0 and the default, Paid is 1.
 */
namespace TelmeZo.Contracts;

public enum LicenceKind
{
    Trial,
    Paid,
}
