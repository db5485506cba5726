/*
 * Applies the family tray's answer on the quick purchase page by sending the chosen ids down one
 * of the page's add paths. The pending familyChoice field is read and cleared before anything
 * else, so each answer is used at most once.
 */
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    // The family tray's answer: a library offer adds its picked options, one pick adds
    // that product, and several picks add only those variants of the parent.
    private async Task ApplyFamilyChoiceAsync(IReadOnlyList<Guid> chosen)
    {
        var choice = familyChoice;
        // Clearing the field before the try means this choice is never applied twice, even if
        // adding throws.
        familyChoice = null;
        try
        {
            // No pending choice, or no picks, adds nothing.
            if (choice is null || chosen.Count == 0)
            {
                return;
            }

            if (choice.Library is { } library)
            {
                AddLibraryOptions(library, chosen);
                return;
            }

            if (chosen.Count == 1)
            {
                await AddProductAsync(chosen[0], false, null, false, null, default);
                return;
            }

            // Several picks need both a parent and a family; without either, nothing is added.
            if (choice.Parent is not { } parent || choice.Family is not { } family)
            {
                return;
            }

            HashSet<Guid> wanted = [.. chosen];
            // The family keeps only its active variants whose Uid was picked, in family order:
            // active A, B, C with picks C, A gives A, C.
            var picked = family with { Active = [.. family.Active.Where(variant => wanted.Contains(variant.Uid))] };
            // A cancellation raised while adding ends the call silently through the catch below.
            await AddEveryVariantAsync(parent, picked, choice.Facts, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
