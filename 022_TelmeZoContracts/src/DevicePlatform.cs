/*
 * Three device platforms, numbered 0 to 2 in declaration order.
 */
namespace TelmeZo.Contracts;

public enum DevicePlatform
{
    Windows,
    Macos,
    Linux,
}
