using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Результат разрешения пути категории.
/// <para>
/// <c>Resolved</c> — <c>Uid</c> указывает на существующую категорию, <c>Path</c> — её путь.
/// </para>
/// <para>
/// <c>NeedsNewCategory</c> — путь новый. <c>Chain</c> — цепочка
/// сегментов, которые нужно создать.
/// </para>
/// <para>
/// <c>Ambiguous</c> — путь неоднозначен. Пользователь должен выбрать полный путь.
/// <c>AmbiguousPaths</c> — кандидаты для UI.
/// </para>
/// </summary>
[EditionFeature(Feature.Products)]
internal sealed record CategoryResolution(
    ResolutionOutcome Outcome,
    Guid? Uid,
    string Path,
    IReadOnlyList<NewCategoryStep> Chain,
    IReadOnlyList<string> AmbiguousPaths)
{
    /// <summary>
    /// Builds a result with no identifier, an empty path and empty chain and candidate lists, so
    /// callers can read Chain and AmbiguousPaths without null checks. Any outcome can be passed in;
    /// the method does not check that it matches the empty fields. Callers that need Uid, Path,
    /// Chain or AmbiguousPaths filled must use the full constructor or a with expression.
    /// </summary>
    internal static CategoryResolution Of(ResolutionOutcome outcome)
        => new(outcome, null, string.Empty,
               Array.Empty<NewCategoryStep>(),
               Array.Empty<string>());
}

/// <summary>Результат разрешения значения brand.</summary>
[EditionFeature(Feature.Products)]
internal sealed record BrandResolution(ResolutionOutcome Outcome, Guid? Uid, string Name);

/// <summary>
/// Результат разрешения пары атрибут+значение координаты.
/// </summary>
[EditionFeature(Feature.Products)]
internal sealed record CoordinateResolution(
    bool AttributeIsNew,
    bool ValueIsNew,
    string Attribute,
    string Value,
    Guid? AttributeUid,
    Guid? ValueUid)
{
    /// <summary>Нужно ли создавать хотя бы одну сущность перед мутацией.</summary>
    internal bool NeedsCreation => AttributeIsNew || ValueIsNew;
}
