using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Names the business feature one <see cref="NumberedDocumentType"/> belongs to, so a document the shipped
/// edition cannot reach never gets a series of its own.
///
/// A type with NO feature answers <c>null</c>, which means "no feature gate": it is seeded on every build.
/// The payslip and staff-money types belong to the staff feature, and the customer refund to its own.
/// </summary>
public static class DocumentTypeFeature
{
    /// <summary>The feature the type belongs to, or <c>null</c> when the type is universal.</summary>
    public static Feature? Of(NumberedDocumentType documentType) => documentType switch
    {
        NumberedDocumentType.Payslip or NumberedDocumentType.StaffPayment or
            NumberedDocumentType.StaffAdvance or NumberedDocumentType.StaffLoan
            => Feature.HumanResources,

        NumberedDocumentType.CustomerRefund => Feature.CustomerRefunds,

        _ => null,
    };

    /// <summary>True when the shipped edition can ever allocate <paramref name="documentType"/>, i.e. its feature is in the build.</summary>
    public static bool IsInBuild(NumberedDocumentType documentType)
        => EditionFeatures.Has(Of(documentType));
}
