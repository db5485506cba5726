/*
 * Declares, as one static read-only value, the supplier report family that the reports page uses.
 * Each tab is a report id with optional tab options. The family also carries two trailing
 * settings, the second being the same this-month preset the first tab uses.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Reports › Suppliers page definition: seven tabs, the first
/// (RPT-SUP-003) opening on the month period; the subject filter rides
/// the RPT-SUP-004 tab only.
/// </summary>
[EditionFeature(Feature.Procurement)]
public static class SupplierReports
{
    /// <summary>
    /// Built once by the property initializer, so every caller shares the same instance. Tabs are
    /// listed as 003, 001, 005, 002, 004, 006, 007, not in id order. Only two tabs pass options;
    /// the others take the defaults of the single-argument Report call. The subject's label and
    /// prompt are localisation keys, and it is tied to the supplier dimension.
    /// </summary>
    public static ReportFamilyDefinition Definition { get; } = new(
        TalroVia.Application.Reporting.ReportFamily.Supplier,
        new[]
        {
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-003"),
                new ReportTabOptions { Period = TalroVia.Application.Reporting.ReportPreset.ThisMonth }),
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-001")),
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-005")),
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-002")),
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-004"),
                new ReportTabOptions
                {
                    Subject = new ReportSubject(
                        TalroVia.Presentation.Localisation.ReportsSuppliersStringKeys.SubjectLabel,
                        TalroVia.Presentation.Localisation.ReportsSuppliersStringKeys.SubjectPrompt)
                    {
                        Dimension = TalroVia.Application.Reporting.ReportDimensions.Supplier,
                    },
                }),
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-006")),
            ReportTabDefinition.Report(
                TalroVia.Application.Reporting.ReportId.For("RPT-SUP-007")),
        },
        7,
        TalroVia.Application.Reporting.ReportPreset.ThisMonth);
}
