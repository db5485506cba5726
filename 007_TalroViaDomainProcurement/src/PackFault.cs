namespace TalroVia.Domain.Procurement;

/// <summary>
/// Why a purchase line's pack disagrees with itself. Defined here rather than on <c>Pack</c> because rejecting it is a
/// decision this domain makes: the receiving screen can only show that three arrived as four, and a zero-size carton
/// would divide the quantity received by nothing.
/// </summary>
public enum PackFault
{
    /// <summary>
    /// None is the default, so an unset fault reads as a consistent pack.
    /// </summary>
    None,
    Inconsistent,
}
