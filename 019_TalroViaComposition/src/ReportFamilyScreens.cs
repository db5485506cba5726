using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>The one screen delegate for all <see cref="ReportFamilyDefinition"/>
/// presenters, keyed by destination and definition.</summary>
[EditionFeature(Feature.ReportsAndAnalytics)]
internal static class ReportFamilyScreens
{
    public static Control? Create(ApplicationHost host, NavigationDestination destination, ReportFamilyDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Only the host is checked; destination and definition pass through unchecked.
        return host.ComposeReportFamilyPage(destination, definition);
    }
}
