/*
 * When to print: always, on asking, never, or above a value. It is numbered from one.
 */
namespace TalroVia.Application.Printing;

public enum PrintPolicy
{
    Always = 1,
    Ask = 2,
    Never = 3,
    AboveValue = 4,
}
