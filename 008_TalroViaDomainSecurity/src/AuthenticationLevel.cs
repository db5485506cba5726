/*
 * Lists the three authentication levels, numbered from one.
 */
namespace TalroVia.Domain.Security;

public enum AuthenticationLevel
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no member.
    /// </summary>
    None = 1,
    Password = 2,
    Pin = 3,
}
