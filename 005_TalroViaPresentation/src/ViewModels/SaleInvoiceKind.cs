namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The result of a tax-invoice request: where it happens is the shell's, but what the answer means
/// is nobody's but the rule's — every shell maps the one existing refusal of the document the same way.
/// A sale that does not exist yet is spelled in the words of confirming one, which is what the door
/// in front of it asks for. An answer that distinguishes none of these shows the customer the wrong
/// next step: a refusal is unreadable (Cause.cs <c>NotReadable</c>) until the requester who can run it
/// is known, and only then does it translate into the needs-approval outcome below.
/// </summary>
public enum SaleInvoiceKind { Produced = 1, Refused = 2, NeedsApproval = 3, Failed = 4 }
