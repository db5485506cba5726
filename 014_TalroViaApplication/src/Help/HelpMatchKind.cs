namespace TalroVia.Application.Help;

/// <summary>Where a search term turned up in an article.</summary>
public enum HelpMatchKind
{
    /// <summary>In the title.</summary>
    Title = 1,

    /// <summary>One of the article's synonyms: the words an operator would use.</summary>
    Keyword = 2,

    /// <summary>In a section heading.</summary>
    Heading = 3,

    /// <summary>In the body text.</summary>
    Body = 4
}
