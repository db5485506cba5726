using System;
using System.ComponentModel;
using System.Windows.Input;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The till's standing warning that the customer screen is set to the cashier's own display — a
/// duplicated screen, or plain "shut off" — so the customer is not being shown the sale.
/// </summary>
/// <remarks>
/// <para>
/// It is the second face of the same standing
/// (<see cref="CustomerDisplayStanding.OnMainDisplay"/>) — the status strip's chip is the first.
/// </para>
/// <para>
/// <b>The action is not this class's to decide.</b> It takes an opener for where the operating system
/// states the fix; it never names bitmasks or OS flags.
/// </para>
/// </remarks>
[EditionFeature(Feature.CustomerDisplayScreen)]
public sealed class CustomerDisplayMainDisplayNotice : INotifyPropertyChanged
{
    /// <summary>
    /// The empty-name change that means every property at once: the warning flips with the standing,
    /// and the wording rereads with the language.
    /// </summary>
    private static readonly PropertyChangedEventArgs EveryProperty = new(string.Empty);

    private readonly ILocaliser _localiser;
    private readonly IDisplaySettingsOpener _opener;
    private readonly Action<string> _notify;
    private readonly SetupPartCommand _openCommand;
    private bool _warn;

    public CustomerDisplayMainDisplayNotice(
        ILocaliser localiser,
        IDisplaySettingsOpener opener,
        Action<string> notify)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(notify);

        _localiser = localiser;
        _opener = opener;
        _notify = notify;
        // The command calls Open, which checks CanOpen itself, so a press from a stale binding
        // does nothing rather than opening anyway.
        _openCommand = new SetupPartCommand(Open);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the notice is visible at all — the binding the shell flips.</summary>
    public bool IsVisible => _warn;

    /// <summary>The warning — states the impact, not the mechanism.</summary>
    public string Warning => _localiser.Text(SetupDisplayStringKeys.MainScreenWarning);

    /// <summary>Where the fix lives.</summary>
    public string Fix => _localiser.Text(SetupDisplayStringKeys.MainScreenFix);

    /// <summary>The action's own label — named by the action, not derived from the warning.</summary>
    public string OpenText => _localiser.Text(SetupDisplayStringKeys.OpenDisplaySettings);

    /// <summary>Whether the action is available — a capability check, distinct from the notice's own visibility.</summary>
    public bool CanOpen => _warn && _opener.CanOpen;

    /// <summary>The command the shell binds to the action's own button.</summary>
    public ICommand OpenCommand => _openCommand;

    /// <summary>Sets the standing and raises only on a change.</summary>
    public void Update(bool warn)
    {
        // Nothing is raised when the standing is the same, so the shell can call this on every
        // poll for free.
        if (_warn == warn)
            return;
        _warn = warn;
        // One empty-name event rereads every member, since flipping the warning changes both
        // IsVisible and CanOpen.
        PropertyChanged?.Invoke(this, EveryProperty);
    }

    /// <summary>Rereads every member, after the language changes.</summary>
    public void Reread() => PropertyChanged?.Invoke(this, EveryProperty);

    /// <summary>
    /// Opens where the operating system states the correction. A failure is reported through the
    /// return, not an exception.
    /// </summary>
    public void Open()
    {
        // The check is repeated here because the command runs this without looking at CanOpen
        // first.
        if (!CanOpen)
            return;

        // A false return is shown to the cashier as a localised message through the notify
        // callback; nothing is thrown.
        if (!_opener.Open())
            _notify(_localiser.Text(SetupDisplayStringKeys.OpenDisplaySettingsFailed));
    }
}
