using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>All the text on one document.</summary>
/// <remarks>
/// <para>
/// A document may print in one language or in two, and every piece of it - the channel an item
/// was entered through, a payment method, a payment term, the foot of the page - has to come
/// from <b>the same</b> one of the pair.
/// </para>
/// <para>
/// This is that single thing. It is resolved once, before any text is built, so that no
/// document has to ask which language it is in and for which part of itself.
/// </para>
/// </remarks>
public readonly record struct DocumentLanguages(ILocaliser Primary, ILocaliser? Second);
