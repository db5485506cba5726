/*
 * Settings section that raises Edited, counts edits, saves with cancellation, discards, and is
 * told which tab key is selected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Setup;

public interface ISettingsPageSection
{
    event EventHandler? Edited;

    int EditCount { get; }

    Task<SettingsSaveResult> SaveAsync(CancellationToken cancellationToken);

    void Discard();

    void OnTabSelected(string tabKey);
}
