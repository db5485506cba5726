using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One entry of a supplier row's cost-unit picker: a unit of the
/// product the supplier's agreed cost can be stated against.</summary>
/// <param name="UnitName">The unit's name.</param>
/// <param name="RootFactor">Base units of this unit per one of it (<c>1</c> for
/// the base unit; <c>12</c> for <c>CTN of 12</c>).</param>
/// <param name="PackUid">The pack behind this unit, where there is one.</param>
[TalroVia.Core.Editions.EditionFeature(Feature.Procurement)]
public sealed record CostUnitChoice(string UnitName, long RootFactor, Guid? PackUid);
