using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

/// <summary>A group of file lines that make up one product family, led by a main line, with the category and
/// brand it goes under and how many products and variants it yields.</summary>
[EditionFeature(Feature.BulkImport)]
public sealed record ImportFamily(
    int MainLine,
    IReadOnlyList<int> Lines,
    string CategoryPath,
    string Brand,
    int Products,
    int Variants,
    string CategoryGroupPath = "",
    string BrandGroupName = "");

/// <summary>One typed category path, as it will be created.</summary>
[EditionFeature(Feature.BulkImport)]
public sealed record ImportCategoryGroup(
    string Path,
    string Name,
    string ParentPath,
    bool Exists,
    bool Ambiguous,
    int Products,
    int Variants,
    int TotalProducts,
    int TotalVariants,
    bool Unusable = false);

/// <summary>One typed brand, as it will be created.</summary>
[EditionFeature(Feature.BulkImport)]
public sealed record ImportBrandGroup(
    string Name,
    bool Exists,
    int Products,
    int Variants,
    bool Archived = false);

/// <summary>One distinct attribute name from the file, with the rows using it and a suggested match.</summary>
[EditionFeature(Feature.BulkImport)]
public sealed record ImportNameToMatch(string Typed, int Rows, string? Suggestion);

/// <summary>One distinct typed value of an attribute, with the rows using it and a suggested match.</summary>
[EditionFeature(Feature.BulkImport)]
public sealed record ImportValueToMatch(string Attribute, string Typed, int Rows, string? Suggestion);
