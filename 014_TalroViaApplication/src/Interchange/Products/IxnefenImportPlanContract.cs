/*
 * Declares four immutable records: attributes to create, ambiguous categories with candidate
 * names, and shop units and tax groups, each marked with the ProProducts edition feature and
 * compared by value.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.ProProducts)]
public sealed record ImportAttributeToCreate(string Name, int Rows);

[EditionFeature(Feature.ProProducts)]
public sealed record ImportAmbiguousCategory(string Typed, int Rows, IReadOnlyList<string> Candidates);

[EditionFeature(Feature.ProProducts)]
public sealed record ImportShopUnit(string Code, string Name, string Abbreviation);

[EditionFeature(Feature.ProProducts)]
public sealed record ImportShopTaxGroup(string Code, string Name);
