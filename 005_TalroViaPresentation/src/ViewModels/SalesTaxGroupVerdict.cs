namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// How fixing a blank tax-group code went — names what the server said, because the answer is worth as much as which flag
/// it came in under: a flag of claiming the option had meant, down where this was removed, that a refusal from the staff
/// permission wall switched off every product-form control whatever type was left there, and written as the old literal
/// means three questions about twenty-three tax scopes at once.
/// </summary>
/// <remarks>
/// Transport states, kept apart from this rather than collapsed into the server's verdicts: the request still produced a
/// definite outcome; only the socket or the daemon failed to answer.
/// </remarks>
public enum SalesTaxGroupVerdict
{
    /// <summary>Already right — proceed with the type left as it is.</summary>
    Found = 1,
    /// <summary>Created just now — proceed.</summary>
    Created = 2,
    /// <summary>Refused for the person taking the sale — name it; switching the sale off would prove nothing.</summary>
    NotPermitted = 3,
    /// <summary>Refused over this shop's own master — proceed, and say what needs fixing.</summary>
    Invalid = 4,
    /// <summary>
    /// The transport failure: the socket or the daemon did not answer, so no verdict was given.
    /// </summary>
    Unavailable = 5
}
