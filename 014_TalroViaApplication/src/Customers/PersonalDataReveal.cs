/*
 * Result of a personal-data lookup; Found tells a real customer apart from the empty NotFound
 * value.
 */
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public readonly record struct PersonalDataReveal(
 bool Found,
 IReadOnlyList<CustomerPhone> Phones,
 IReadOnlyList<CustomerAddress> Addresses,
 string Email,
 string Cnic,
 string Ntn)
{
 /// <summary>
 /// Uses empty collections and strings rather than nulls.
 /// </summary>
 public static PersonalDataReveal NotFound { get; } = new(
 false,
 Array.Empty<CustomerPhone>(),
 Array.Empty<CustomerAddress>(),
 string.Empty, string.Empty, string.Empty);
}
