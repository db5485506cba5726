using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using TalroVia.Application.Updates;

namespace TalroVia.Composition;

/// <summary>Closes the desktop application so the installer the update started can replace it.</summary>
public sealed class AppUpdateLifetime : IUpdateAppLifetime
{
    /// <inheritdoc />
    public void CloseForUpdate() =>
        Dispatcher.UIThread.Post(() =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown();
        });
}
