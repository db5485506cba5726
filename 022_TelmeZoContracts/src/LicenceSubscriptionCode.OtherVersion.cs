/*
 * Four subscription codes valued 0 to 3, one below the same-named SlytSubscriptionCode members.
 */
namespace TelmeZo.Contracts;

public enum LicenceSubscriptionCode
{
    Fbr,
    Pra,
    Foodpanda,
    CloudSync,
}
