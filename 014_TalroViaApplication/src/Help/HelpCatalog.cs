using TalroVia.Application.Security;

namespace TalroVia.Application.Help;

/// <summary>
/// The one place the help articles live, built once and then immutable: every read below is a pure pass over
/// plain data, freely repeatable, so the catalog can be shared freely across threads.
/// </summary>
public sealed class HelpCatalog
{
    private readonly Dictionary<HelpArticleId, HelpArticle> byId;

    private HelpCatalog(IReadOnlyList<HelpArticle> ordered, Dictionary<HelpArticleId, HelpArticle> byId)
    {
        All = ordered;
        this.byId = byId;
    }

    /// <summary>Every article, ordered by topic and then by reading order.</summary>
    public IReadOnlyList<HelpArticle> All { get; }

    /// <summary>The catalog built from <paramref name="articles"/>.</summary>
    /// <exception cref="ArgumentException">
    /// Thrown when two articles share an identifier or when an article names no topic, conditions a catalog builder
    /// should fix rather than a runtime path.
    /// </exception>
    public static HelpCatalog From(IReadOnlyList<HelpArticle> articles)
    {
        ArgumentNullException.ThrowIfNull(articles);

        var byId = new Dictionary<HelpArticleId, HelpArticle>();
        foreach (var article in articles)
        {
            ArgumentNullException.ThrowIfNull(article, nameof(articles));

            // An article with no topic would sort ahead of every real topic and never be reached
            // by topic lookup.
            if (article.Topic == HelpTopic.None)
                throw new ArgumentException(FormattableString.Invariant($"Help article '{article.Id.Value}' has no topic."), nameof(articles));

            if (!byId.TryAdd(article.Id, article))
                throw new ArgumentException(FormattableString.Invariant($"Help article id '{article.Id.Value}' appears more than once."), nameof(articles));
        }

        // Articles are ordered only after every one has been checked, so a bad input throws before
        // any catalog exists; the lookup table keeps insertion order irrelevant.
        return new HelpCatalog(InOrder(articles), byId);
    }

    /// <summary>The articles the shopkeeper may read, in reading order.</summary>
    public IReadOnlyList<HelpArticle> PermittedFor(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);

        // All is already in order, so sorting again only restates it; the filter keeps the
        // relative order either way.
        return InOrder(All.Where(article => IsPermitted(article, permissions)));
    }

    /// <summary>The article with the identity, or <see langword="null"/> when it is unknown or its permission stops the shopkeeper reading it.</summary>
    public HelpArticle? Find(HelpArticleId id, IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);

        return byId.TryGetValue(id, out var article) && IsPermitted(article, permissions)
            ? article : null;
    }

    /// <summary>The first article on the topic the shopkeeper may read, in reading order.</summary>
    public HelpArticle? FirstForTopic(HelpTopic topic, IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);

        // Relies on All being in reading order, so the first match is the lowest position on the
        // topic the shopkeeper may read, skipping any earlier one a permission hides.
        return All.FirstOrDefault(
            article => article.Topic == topic && IsPermitted(article, permissions));
    }

    /// <summary>
    /// An article with no required permission is always readable; only a present permission is
    /// checked against the set.
    /// </summary>
    private static bool IsPermitted(HelpArticle article, IPermissionSet permissions) =>
        article.RequiredPermission is not { } required || permissions.Has(required);

    /// <summary>
    /// The final tie on the identifier, compared ordinally, makes the order total and
    /// culture-independent, so two articles sharing topic and position still sort the same way on
    /// every run.
    /// </summary>
    private static IReadOnlyList<HelpArticle> InOrder(IEnumerable<HelpArticle> articles) =>
        [.. articles.OrderBy(article => article.Topic)
            .ThenBy(article => article.Order)
            .ThenBy(article => article.Id.Value, StringComparer.Ordinal)];
}
