using System;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// One cell of a variant matrix: a value on a specific attribute axis.
/// </summary>
/// <param name="AttributeUid">The axis.</param>
/// <param name="ValueUid">The value carried on that axis, for example red on colour.</param>
public readonly record struct VariantCoordinate(Guid AttributeUid, Guid ValueUid);
