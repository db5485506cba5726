/*
 * Declares contracts for settings screens. Hosted screens refresh and report unsaved edits.
 * Point-of-sale sections register rows with a host and collect changes. Page sections count edits
 * and save with cancellation. A search index returns hits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Setup;

public interface IHostedSettingsScreen
{
    bool HoldsUnsavedEdits { get; }

    Task RefreshAsync();
}

[EditionFeature(Feature.PointOfSaleSettings)]
public interface IPointOfSaleSection
{
    IReadOnlyList<SettingSpec> Specs { get; }

    Control View { get; }

    void Attach(IPointOfSaleSectionHost host);

    /// <summary>
    /// invalid is passed by reference, so a section can read and update a count that the caller
    /// keeps across calls.
    /// </summary>
    IReadOnlyList<PointOfSaleSectionChange> Collect(ref int invalid);

    void Discard();
}

[EditionFeature(Feature.PointOfSaleSettings)]
public interface IPointOfSaleSectionHost
{
    SettingRowViewModel Register(SettingSpec spec, Func<bool> isDirty, Func<bool> differsFromShipped, Action reset);

    void Reevaluate();
}

public interface ISettingsPageSection
{
    event EventHandler Edited;

    int EditCount { get; }

    Task<SettingsSaveResult> SaveAsync(CancellationToken cancellationToken);

    void Discard();

    void OnTabSelected(string tabKey);
}

public interface ISettingsSearchIndex
{
    int Count { get; }

    IReadOnlyList<SettingsSearchHit> Search(string text, int limit = 12);
}

/// <summary>
/// This delegate has the same signature as IPointOfSaleSectionHost.Register, so that method can be
/// passed wherever the delegate is expected.
/// </summary>
public delegate SettingRowViewModel RegisterSettingRow(SettingSpec spec, Func<bool> isDirty, Func<bool> differsFromShipped, Action reset);
