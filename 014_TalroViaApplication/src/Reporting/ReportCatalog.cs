/*
 * Holds the application-wide list of report definitions. A static initializer composes the
 * built-in families, Register appends further families at runtime, and All, For and Find read
 * whichever list is current. Writers take a lock and publish a newly built list through a volatile
 * field, so readers never lock and see the old or the new list whole. Ids compare without regard
 * to case, so "Sales-X" and "sales-x" count as one report.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Every report the application ships. Each entry is a contract twin of a report
/// operation already guarded by the effects matrix, not a permission grant of its own.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class ReportCatalog
{
    private static readonly object Gate = new();
    
    /// <summary>
    /// Built on first use of the class, so a clash found by Compose surfaces as a type
    /// initialization failure.
    /// </summary>
    private static volatile IReadOnlyList<ReportDefinition> allDefinitions = Compose();

    private static IReadOnlyList<ReportDefinition> AllDefinitions => allDefinitions;
    
    public static IReadOnlyList<ReportDefinition> All() => AllDefinitions;

    /// <summary>
    /// Adds a report family behind the catalogue. A definition whose id is already listed
    /// is skipped.
    /// </summary>
    public static void Register(IReportFamilyCatalog family)
    {
        ArgumentNullException.ThrowIfNull(family);
        // Serializes registrations so two families cannot copy the same list and lose one
        // another's additions.
        lock (Gate)
        {
            var contributed = allDefinitions.ToList();
            foreach (var definition in family.Definitions)
            {
                definition.Validate();
                if (definition.Family != family.Family)
                {
                    throw new InvalidOperationException($"Report '{definition.Id}' is listed under {family.Family} and declares {definition.Family}.");
                }

                // Unlike Compose, a repeated id is skipped here rather than thrown, and the check
                // also covers ids added earlier in this same loop.
                if (!contributed.Any(existing => existing.Id == definition.Id))
                {
                    contributed.Add(definition);
                }
            }
            // Published in one write after every definition passes, so a throw above leaves the
            // catalogue unchanged.
            allDefinitions = contributed;
        }
    }
    
    public static IReadOnlyList<ReportDefinition> For(UserActor actor)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Copies the matching definitions into a new list, so later registrations do not alter a
        // result already handed out.
        return [.. AllDefinitions.Where(d => d.IsVisibleTo(actor.Permissions.Has))];
    }
    
    /// <summary>
    /// Returns null when no id matches.
    /// </summary>
    public static ReportDefinition? Find(ReportId id) => AllDefinitions.FirstOrDefault(d => d.Id == id);

    private static List<ReportDefinition> Compose()
    {
        IReportFamilyCatalog[] families = [new SalesReportCatalog(), new InventoryReportCatalog(), new CustomerReportCatalog(), new SupplierReportCatalog(), new FinancialReportCatalog(), new EmployeeReportCatalog()];
        var all = new List<ReportDefinition>();
        var seen = new HashSet<ReportId>();
        foreach (var family in families)
        {
            foreach (var definition in family.Definitions)
            {
                definition.Validate();
                if (definition.Family != family.Family)
                {
                    throw new InvalidOperationException($"Report '{definition.Id}' is listed under {family.Family} and declares {definition.Family}.");
                }

                if (!seen.Add(definition.Id))
                {
                    throw new InvalidOperationException($"Report id '{definition.Id}' is registered twice.");
                }

                all.Add(definition);
            }
        }

        return all;
    }
}
