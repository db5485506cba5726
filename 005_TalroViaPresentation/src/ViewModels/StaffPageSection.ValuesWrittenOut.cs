/*
 * Staff page sections: details, access, activity.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Staff)]
public enum StaffPageSection
{
    Details = 0,
    Access = 1,
    Activity = 2,
}
