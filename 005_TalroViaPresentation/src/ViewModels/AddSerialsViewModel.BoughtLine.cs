/*
 * Nested helper types: a record pairing device unit entries with their row view models, and a
 * value struct counting listed and blocking devices.
 */
using System.Collections.Generic;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    private sealed partial record BoughtLine
    {
        /// <summary>
        /// Seeded from the same-named primary constructor parameter, so an object initializer can
        /// still replace it.
        /// </summary>
        public List<DeviceUnitEntry> Devices { get; init; } = Devices;

        public List<DeviceRowViewModel> Rows { get; init; } = Rows;
    }

    private readonly record struct DeviceTally(int Listed, int Blocking, DeviceRowViewModel FirstBlocking);
}
