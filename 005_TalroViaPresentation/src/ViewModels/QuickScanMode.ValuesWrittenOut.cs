/*
 * Quick scan modes: step by step or keep scanning.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Purchasing)]
public enum QuickScanMode
{
    Steps = 1,
    KeepScanning = 2,
}
