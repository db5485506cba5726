/*
 * Four release states valued 0 to 3; Draft is the default.
 */
namespace TelmeZo.Contracts;

public enum ReleaseStatus
{
    Draft,
    Published,
    Halted,
    Superseded,
}
