/*
 * Pairs a tax registration kind with its value in an immutable record.
 */
namespace TelmeZo.Contracts;

public sealed record TaxRegistration(TaxRegistrationKind Kind, string Value);
