using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One device's warranty verdict: what is missing, the warranty that applies, where it ends
/// and the name the printed terms use for it.
/// </summary>
/// <param name="Problem">What is missing; <see cref="DeviceWarrantyProblem.None"/> is a fine device.</param>
/// <param name="Cover">The warranty that applies; <see langword="null"/> when there is none.</param>
/// <param name="LatestEnd">Where the warranty stops; <see langword="null"/> when unknown.</param>
/// <param name="CoverName">The word the printed terms read for that warranty.</param>
[EditionFeature(Feature.CoreInventory)]
public sealed record DeviceWarrantyJudgement(DeviceWarrantyProblem Problem,WarrantyCover? Cover=null,DateOnly? LatestEnd=null,string? CoverName=null)
{
    /// <summary>A device that is owed nothing more than it already has.</summary>
    public static DeviceWarrantyJudgement Fine { get; }=new(DeviceWarrantyProblem.None);
}
