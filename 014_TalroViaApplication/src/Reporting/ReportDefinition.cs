using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Everything a screen is allowed to know about one report — the report contract.
/// <para>
/// The screen holds no report vocabulary of its own. It asks the catalogue
/// whether <see cref="View"/> is held, it asks the catalogue how to designate a
/// filter, and it asks the catalogue what happens when a row is pressed.
/// A changed threshold, a renamed export key,
/// a new family — each is a change to this one place and to the pack.
/// </para>
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public sealed record ReportDefinition
{
    public ReportDefinition(
        ReportId Id,
        ReportFamily Family,
        PermissionKey View,
        PermissionKey Export,
        string NameKey,
        string DescriptionKey,
        ReportDimensions Honours,
        Type OperationType,
        ReportId? DrillTo = null,
        bool DeclaresNoDrill = false,
        string? UnavailableNoticeKey = null)
    {
        this.Id = Id;
        this.Family = Family;
        this.View = View;
        this.Export = Export;
        this.NameKey = NameKey;
        this.DescriptionKey = DescriptionKey;
        this.Honours = Honours;
        this.OperationType = OperationType;
        this.DrillTo = DrillTo;
        this.DeclaresNoDrill = DeclaresNoDrill;
        this.UnavailableNoticeKey = UnavailableNoticeKey;
    }

    /// <summary>Stable code.</summary>
    public ReportId Id { get; init; }

    /// <summary>
    /// Decides which view and export keys Validate will accept.
    /// </summary>
    public ReportFamily Family { get; init; }

    /// <summary>The permission that lets a caller work this report's result, and
    /// see this report in the library at all.</summary>
    public PermissionKey View { get; init; }

    /// <summary>
    /// The permission to export this report's result; Validate holds it to its family's export key.
    /// </summary>
    public PermissionKey Export { get; init; }

    public string NameKey { get; init; }
    public string DescriptionKey { get; init; }

    /// <summary>The filters this report honours and renders.</summary>
    public ReportDimensions Honours { get; init; }

    /// <summary>
    /// The operation this report runs. It is a type rather than a name so
    /// that the catalogue cannot point at something that is not there.
    /// </summary>
    public Type OperationType { get; init; }

    /// <summary>
    /// Where the one qualifying interaction lands, or nothing.
    /// </summary>
    public ReportId? DrillTo { get; init; }

    /// <summary>
    /// "This report has no drill." Required where there is none, so that a report
    /// cannot be registered without a declaration of it.
    /// </summary>
    public bool DeclaresNoDrill { get; init; }

    /// <summary>
    /// Set where a report exists in the catalogue but cannot be run from where it
    /// is shown — its harness has not landed. The row is shown and
    /// disabled; it is not omitted, so the next release changes a flag rather
    /// than a screen.
    /// </summary>
    public string? UnavailableNoticeKey { get; init; }

    /// <summary>
    /// A DrillTo that is present but empty gives no drill, the same as null.
    /// </summary>
    public bool CanDrill => DrillTo is { IsEmpty: false };
    /// <summary>
    /// Availability rests only on the notice key being null; an empty string still marks the report
    /// unavailable.
    /// </summary>
    public bool IsAvailable => UnavailableNoticeKey is null;

    /// <summary>
    /// Set where a report that narrows by cashier shows a reader without
    /// <c>report.view.staff_performance</c> only their own row.
    /// </summary>
    public bool NarrowsToOwnRow { get; init; }

    /// <summary>
    /// True only when every flag in the argument is honoured, so a combined mask asks for all of
    /// them, not any; an empty mask always gives true.
    /// </summary>
    public bool Narrows(ReportDimensions dimension) => (Honours & dimension) == dimension;

    /// <summary>
    /// A second permission the report requires besides <see cref="View"/>, or
    /// nothing.
    /// </summary>
    public PermissionKey? AlsoRequires { get; init; }

    /// <summary>
    /// What the library and a run ask the gate, in one place: the view permission,
    /// and the second one when a report declares that it holds one.
    /// </summary>
    public bool IsVisibleTo(Func<PermissionKey, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);
        // The second permission is asked only when one is declared; with none, holding View alone
        // is enough.
        return has(View) && (AlsoRequires is not { } also || has(also));
    }

    /// <summary>Refuses the catalogue declarations that break a named rule.</summary>
    public void Validate()
    {
        // Checked first so the later messages can name the report by its id.
        if (Id.IsEmpty)
        {
            throw new InvalidOperationException("A report definition must carry an id.");
        }

        if (string.IsNullOrWhiteSpace(NameKey) || string.IsNullOrWhiteSpace(DescriptionKey))
        {
            throw new InvalidOperationException(
                $"Report '{Id}' must carry a name key and a description key (RPT-PLT-015).");
        }

        // Drill is declared one way or the other, never both and never neither: a DrillTo that is
        // empty counts as no drill, so it must be paired with DeclaresNoDrill.
        if (!CanDrill && !DeclaresNoDrill)
        {
            throw new InvalidOperationException(
                $"Report '{Id}' must either name a drill target or declare it has none (BR17).");
        }

        if (CanDrill && DeclaresNoDrill)
        {
            throw new InvalidOperationException(
                $"Report '{Id}' both names a drill target and declares it has none (BR17).");
        }

        // A cashier-narrowing report passes only by requiring report.view.staff_performance or by
        // narrowing readers to their own row; setting NarrowsToOwnRow is what lets such a report
        // keep its family's view key.
        if (Narrows(ReportDimensions.Cashier)
            && View != Permissions.ReportViewStaffPerformance
            && !NarrowsToOwnRow)
        {
            throw new InvalidOperationException(
                $"Report '{Id}' narrows by cashier and must require report.view.staff_performance " +
                $"rather than its family's key (FEAT-RPT-006 §4.5), or narrow a reader without it to their own row (FEAT-RPT-017).");
        }

        // At most one exception, and only that one.
        if (View != PermissionFor(Family) && View != Permissions.ReportViewStaffPerformance)
        {
            throw new InvalidOperationException(
                $"Report '{Id}' requires '{View}', which is neither its family's view permission " +
                $"nor report.view.staff_performance (BR7).");
        }

        // Export has no exception like View does: it must be exactly the family's export key.
        if (Export != ExportPermissionFor(Family))
        {
            throw new InvalidOperationException(
                $"Report '{Id}' exports under '{Export}' rather than its family's key (RPT-PLT-007).");
        }
    }

    /// <summary>
    /// Every family needs an arm here and in the export map; a family missing from either throws
    /// when validated or looked up.
    /// </summary>
    public static PermissionKey PermissionFor(ReportFamily family) => family switch
    {
        ReportFamily.Sales      => Permissions.ReportViewSales,
        ReportFamily.Inventory  => Permissions.ReportViewInventory,
        ReportFamily.Customer   => Permissions.ReportViewCustomer,
        ReportFamily.Supplier   => Permissions.ReportViewSupplier,
        ReportFamily.Financial  => Permissions.ReportViewFinancial,
        ReportFamily.Employee   => Permissions.ReportViewEmployee,
        ReportFamily.Tax        => Permissions.ReportViewTax,
        _ => throw new ArgumentOutOfRangeException(nameof(family)),
    };

    public static PermissionKey ExportPermissionFor(ReportFamily family) => family switch
    {
        ReportFamily.Sales      => Permissions.ReportExportSales,
        ReportFamily.Inventory  => Permissions.ReportExportInventory,
        ReportFamily.Customer   => Permissions.ReportExportCustomer,
        ReportFamily.Supplier   => Permissions.ReportExportSupplier,
        ReportFamily.Financial  => Permissions.ReportExportFinancial,
        ReportFamily.Employee   => Permissions.ReportExportEmployee,
        ReportFamily.Tax        => Permissions.ReportExportTax,
        _ => throw new ArgumentOutOfRangeException(nameof(family)),
    };

    /// <summary>
    /// Covers only the constructor's parameters; NarrowsToOwnRow and AlsoRequires are set by
    /// initialiser and are not returned.
    /// </summary>
    public void Deconstruct(
        out ReportId Id,
        out ReportFamily Family,
        out PermissionKey View,
        out PermissionKey Export,
        out string NameKey,
        out string DescriptionKey,
        out ReportDimensions Honours,
        out Type OperationType,
        out ReportId? DrillTo,
        out bool DeclaresNoDrill,
        out string? UnavailableNoticeKey)
    {
        Id = this.Id;
        Family = this.Family;
        View = this.View;
        Export = this.Export;
        NameKey = this.NameKey;
        DescriptionKey = this.DescriptionKey;
        Honours = this.Honours;
        OperationType = this.OperationType;
        DrillTo = this.DrillTo;
        DeclaresNoDrill = this.DeclaresNoDrill;
        UnavailableNoticeKey = this.UnavailableNoticeKey;
    }
}

/// <summary>The view and export permission of each report family.</summary>
[EditionFeature(Feature.AdvancedReporting)]
public static class ReportFamilyPermissions
{
    /// <summary>
    /// Extension forms over the same two maps, so there is one table to change per family.
    /// </summary>
    public static PermissionKey ViewPermission(this ReportFamily family) => ReportDefinition.PermissionFor(family);
    public static PermissionKey ExportPermission(this ReportFamily family) => ReportDefinition.ExportPermissionFor(family);
}
