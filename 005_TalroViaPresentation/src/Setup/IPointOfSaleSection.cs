/*
 * Point-of-sale settings section that exposes specs and an Avalonia view, and offers Attach to a
 * host, Collect and Discard.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

[EditionFeature(Feature.ConfigurableCounter)]
public interface IPointOfSaleSection
{
    IReadOnlyList<SettingSpec> Specs { get; }

    Control View { get; }

    void Attach(IPointOfSaleSectionHost host);

    /// <summary>
    /// Because invalid is passed by ref, one counter can be passed through several sections'
    /// Collect calls.
    /// </summary>
    IReadOnlyList<PointOfSaleSectionChange> Collect(ref int invalid);

    void Discard();
}
