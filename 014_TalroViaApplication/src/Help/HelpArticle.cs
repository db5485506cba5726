using TalroVia.Application.Security;

namespace TalroVia.Application.Help;

/// <summary>One topic in the help library, in its reading order.</summary>
/// <param name="Id">The article's stable identity, on which links resolve.</param>
/// <param name="Topic">The group the article belongs to.</param>
/// <param name="Order">The position within the topic; ascending order is reading order.</param>
/// <param name="Title">The heading shown above the article and matched by search.</param>
/// <param name="Summary">One sentence within reach when the article is found in a list.</param>
/// <param name="Sections">The body, in order.</param>
/// <param name="Keywords">Synonyms and the terms a shopkeeper would remember the subject by.</param>
/// <param name="RequiredPermission">The permission the topic concerns, omitted from lists when the shopkeeper lacks it; absent when no permission is involved.</param>
public sealed record HelpArticle(
    HelpArticleId Id,
    HelpTopic Topic,
    int Order,
    string Title,
    string Summary,
    IReadOnlyList<HelpSection> Sections,
    IReadOnlyList<string> Keywords,
    PermissionKey? RequiredPermission);
