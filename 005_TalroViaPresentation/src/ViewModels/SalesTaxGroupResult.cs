using System;

namespace TalroVia.Presentation.ViewModels;

/// <summary>What the tax-group dialog hands its question: the verdict, and the group it refers to when there is one.</summary>
/// <param name="Verdict">Whether to sell, turn tax off, or stop.</param>
/// <param name="GroupUid">The picked group. Set only on a sell, and only where a group was picked; <see langword="null"/> leaves the sale's group alone.</param>
public readonly record struct SalesTaxGroupResult(SalesTaxGroupVerdict Verdict, Guid? GroupUid);
