/*
 * Three business states with implicit values 0 to 2; Active is the default.
 */
namespace TelmeZo.Contracts;

public enum BusinessStatus
{
    Active,
    Suspended,
    Churned,
}
