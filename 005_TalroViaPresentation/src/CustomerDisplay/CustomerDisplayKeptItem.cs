using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The behaviour every kept item of the customer display shares:
/// notifying from a settable property, and taking a new presentation
/// through <see cref="CopyFrom"/> instead of being recreated.
///
/// One property's notification per change, named from its caller, plus
/// the property derived from it when there is one.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public abstract class CustomerDisplayKeptItem<TSelf> : INotifyPropertyChanged
    where TSelf : CustomerDisplayKeptItem<TSelf>
{
    /// <summary>
    /// Takes the values of another item, notifying only for what changed.
    /// </summary>
    internal abstract void CopyFrom(TSelf other);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set(ref string field, string value,
        string? derived = null,
        [CallerMemberName] string? name = null)
    {
        // Ordinal comparison, so a change in case or culture-equivalent text still counts as a
        // change and is shown.
        if (string.Equals(field, value, StringComparison.Ordinal))
        {
            return;
        }

        field = value;
        // name comes from CallerMemberName, so Set must be called directly from the property's
        // setter; called elsewhere it would notify the wrong name.
        Raise(name);
        if (derived is not null)
        {
            // The derived property is raised after its source, so a handler reading it then sees
            // the new value.
            Raise(derived);
        }
    }

    protected void Set(ref bool field, bool value,
        string? derived = null,
        [CallerMemberName] string? name = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        Raise(name);
        if (derived is not null)
        {
            Raise(derived);
        }
    }

    /// <summary>
    /// Reads the event once through ?., so no handlers means no call and no failure.
    /// </summary>
    protected void Raise(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
