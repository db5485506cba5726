/*
 * Editions stored as a byte and valued 1 to 4, so the default zero names no member.
 */
namespace TelmeZo.Contracts;

public enum SlytEdition : byte
{
    Lite = 1,
    Basic = 2,
    Professional = 3,
    MultiFranchise = 4,
}
