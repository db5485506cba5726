/*
 * A report tab's Avalonia control, plus an Opened notification method.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Reports)]
public interface IReportTabContent
{
    Control View { get; }

    void Opened();
}
