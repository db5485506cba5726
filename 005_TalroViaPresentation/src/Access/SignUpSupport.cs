using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access;

/// <summary>
/// What every sign-up and access page shares: the support number, the WhatsApp chat with a message already typed, and
/// the five sign-up steps with the "step n of 5" name.
/// </summary>
public static class SignUpSupport
{
    /// <summary>The support number, grouped for reading.</summary>
    public static string Number => TelmeZoSupport.Grouped(TelmeZoSupport.WhatsAppE164);

    /// <summary>
    /// Opens a WhatsApp chat with <paramref name="number"/> and <paramref name="message"/> typed in: the app link first,
    /// the web link when the app took nothing. False when the number cannot be dialled or nothing took either link.
    /// </summary>
    public static async Task<bool> OpenChatAsync(IExternalLauncher launcher, string number, string message)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        if (!SupportLink.TryWhatsAppUris(number ?? string.Empty, out Uri? app, out Uri? web))
        {
            return false;
        }

        string text = Uri.EscapeDataString(message ?? string.Empty);
        if (app is not null)
        {
            var withText = new Uri(app.AbsoluteUri + "&text=" + text, UriKind.Absolute);
            if (launcher.CanLaunch(withText) && await launcher.LaunchAsync(withText).ConfigureAwait(true))
            {
                return true;
            }
        }

        return web is not null && await launcher.LaunchAsync(new Uri(web.AbsoluteUri + "?text=" + text, UriKind.Absolute)).ConfigureAwait(true);
    }

    /// <summary>The sign-up steps' names, in order.</summary>
    public static IReadOnlyList<string> Steps(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return
        [
            localiser.Text(SignUpStringKeys.StepGoogle),
            localiser.Text(SignUpStringKeys.StepBusinessType),
            localiser.Text(SignUpStringKeys.StepCountry),
            localiser.Text(SignUpStringKeys.StepBusiness),
            localiser.Text(SignUpStringKeys.StepAdministrator),
        ];
    }

    /// <summary>"Step n of 5: name" for the first step, which the pages that call this stand on.</summary>
    public static string StepsName(ILocaliser localiser, IReadOnlyList<string> steps)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0)
        {
            return string.Empty;
        }

        return localiser.Text(AccessStringKeys.StepOf, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["current"] = 1.ToString(CultureInfo.InvariantCulture),
            ["total"] = steps.Count.ToString(CultureInfo.InvariantCulture),
            ["name"] = steps[0],
        });
    }
}
