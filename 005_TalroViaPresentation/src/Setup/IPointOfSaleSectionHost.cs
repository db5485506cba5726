/*
 * Registers a setting spec with three callbacks and returns its row view model; the Register
 * signature matches the RegisterSettingRow delegate.
 */
using System;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

[EditionFeature(Feature.ConfigurableCounter)]
public interface IPointOfSaleSectionHost
{
    SettingRowViewModel Register(
        SettingSpec spec,
        Func<bool> isDirty,
        Func<bool> differsFromShipped,
        Action reset);

    void Reevaluate();
}
