/*
 * Code-behind for a backup settings panel: each handler takes the BackupSettingsViewModel from
 * DataContext and forwards the click to one of its methods, and does nothing if the context is
 * null or of another type. Only the folder and file choices do UI work here: they open the
 * platform storage picker, start it in the view model's folder when that directory exists, and
 * pass the first picked item's local path back. All state, such as confirmations, purge progress
 * and history order, lives in the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;
using System.IO;
using System.Linq;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.AutomaticBackup)]
public sealed partial class BackupSettingsView : UserControl
{
    /// <summary>
    /// Rejects a null view model before building the control tree, so this path never yields a view
    /// with no context.
    /// </summary>
    public BackupSettingsView(BackupSettingsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Leaves DataContext unset, so every handler returns without effect until a
    /// BackupSettingsViewModel is assigned.
    /// </summary>
    public BackupSettingsView()
    {
        InitializeComponent();
    }

    private async void OnTakeBackup(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            await vm.TakeAsync();
        }
    }

    private async void OnChangeFolder(object? sender, RoutedEventArgs e)
    {
        // Both a view model and a TopLevel are required, since the picker comes from the
        // TopLevel's StorageProvider; without either the click is ignored.
        if (DataContext is not BackupSettingsViewModel screen ||
            TopLevel.GetTopLevel(this) is not { } top) return;
        // A start folder is requested only for an existing directory; otherwise null lets the
        // picker choose where to open.
        IStorageFolder? suggested = Directory.Exists(screen.FolderPath)
            ? await top.StorageProvider.TryGetFolderFromPathAsync(screen.FolderPath)
            : null;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = screen.ChangeFolderTitle,
            AllowMultiple = false,
            SuggestedStartLocation = suggested
        });
        if (folders.Count > 0)
        {
            // TryGetLocalPath can give null for items with no file-system path, and such picks are
            // dropped instead of sent on.
            string? chosen = folders[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(chosen))
            {
                await screen.ChangeFolderAsync(chosen);
            }
        }
    }

    private void OnHistoryWhenClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            vm.ToggleHistoryOrder();
        }
    }

    private void OnWizardNext(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            vm.BeginRestoreConfirm();
        }
    }

    private void OnCloseRestore(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            // Closing clears both pending restore confirmation and start-over state, so neither
            // survives a reopen.
            vm.CancelRestoreConfirm();
            vm.CancelStartOver();
        }
    }

    private async void OnCountPurge(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            await vm.CountAsync();
        }
    }

    private void OnBeginPurge(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            vm.BeginPurgeConfirm();
        }
    }

    private async void OnPurgeBackUp(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            await vm.TakeBackupForPurgeAsync();
        }
    }

    private void OnPurgeDone(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            vm.FinishPurgeResult();
        }
    }

    private void OnUseNewest(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            vm.UseNewest();
        }
    }

    private void OnBackToList(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BackupSettingsViewModel vm)
        {
            vm.BackToList();
        }
    }

    private async void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BackupSettingsViewModel screen ||
            TopLevel.GetTopLevel(this) is not { } top) return;
        // Starts from DialogFolder, not the backup FolderPath used for changing folders.
        IStorageFolder? suggested = Directory.Exists(screen.DialogFolder)
            ? await top.StorageProvider.TryGetFolderFromPathAsync(screen.DialogFolder)
            : null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = screen.FileDialogTitle,
            AllowMultiple = false,
            SuggestedStartLocation = suggested,
            FileTypeFilter = [new FilePickerFileType(screen.FileFilterName) { Patterns = ["*.sellybak"] }]
        });
        if (files.Count > 0)
        {
            string? path = files[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                screen.ChooseFile(path);
            }
        }
    }
}
