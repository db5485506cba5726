namespace TalroVia.Application.Sales;

/// <summary>
/// The value of the branch's <c>TILL_CLOSE_WITH_CART</c> setting.
/// </summary>
/// <remarks>
/// There is no third value, and there must not be one: there is no "close and silently discard the
/// cart", so a setting that meant that would have to be impossible to select rather than merely
/// discouraged. Fail closed in both directions - a missing, unreadable or unrecognised stored value
/// prompts, because the rule that holds for every other setting holds here too.
/// </remarks>
public enum CloseWithCartAction
{
    /// <summary>Close with no prompt. NOT the default - a surprise with nothing in it.</summary>
    CloseImmediately = 1,

    /// <summary>Ask first, and refuse to close until the cashier has chosen. The default.</summary>
    Prompt = 2,
}
