using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>The document a pay-register row refers to, with the staff member it pays and the
/// period it covers. <c>PayslipUid</c> is set when the row also points at a payslip.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayDocumentRef(
    int SourceType,
    Guid SourceUid,
    string DocumentNumber,
    Guid StaffUid,
    string StaffName,
    DateOnly? From,
    DateOnly? To,
    Guid? PayslipUid = null);
