/*
 * Immutable record holding a supplier's Guid and name, compared by value.
 */
using System;

namespace TalroVia.Presentation.Suppliers;

public sealed record SupplierCreated(Guid SupplierUid, string Name);
