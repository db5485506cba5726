using System;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The words an <see cref="AccountPicker"/> shows, read from the shop's language when the picker draws them.
/// </summary>
public sealed class AccountPickerText
{
    private AccountPickerText(ILocaliser localiser)
    {
        Localiser = localiser;
    }

    /// <summary>The language the picker's words come from.</summary>
    public ILocaliser Localiser { get; }

    public static AccountPickerText From(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return new AccountPickerText(localiser);
    }
}
