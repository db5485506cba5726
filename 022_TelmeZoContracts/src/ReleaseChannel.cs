/*
 * Three release channels; Stable is value 0 and so the default.
 */
namespace TelmeZo.Contracts;

public enum ReleaseChannel
{
    Stable,
    Beta,
    Hotfix,
}
