namespace TalroVia.Core.Formatting;

/// <summary>
/// Where the group separators fall in the whole part of a number. The separator itself is the
/// profile's <see cref="FormatProfile.GroupSeparator"/>.
/// </summary>
public enum GroupingStyle
{
    /// <summary>Every three digits: <c>12,581,068</c>.</summary>
    Western,

    /// <summary>The last three digits, then every two (lakh and crore): <c>1,25,81,068</c>.</summary>
    LakhCrore,
}
