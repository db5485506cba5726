namespace TalroVia.Application.Printing;

/// <summary>
/// The no-receipt part of a committed return: who approved taking goods back without a receipt.
/// </summary>
/// <param name="ApprovedByName">The display name of the approver.</param>
public sealed record FinalisedNoReceipt(string ApprovedByName);
