/*
 * Subscription codes stored as a ushort and valued 1 to 4; zero names no member.
 */
namespace TelmeZo.Contracts;

public enum SlytSubscriptionCode : ushort
{
    Fbr = 1,
    Pra = 2,
    Foodpanda = 3,
    CloudSync = 4,
}
