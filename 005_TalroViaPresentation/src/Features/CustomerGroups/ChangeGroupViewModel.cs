using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Customers;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using StringKeys = TalroVia.Presentation.Localisation.StringKeys;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// Raised when <see cref="ChangeGroupViewModel"/>
/// changes a customer's price board.
/// </summary>
[EditionFeature(Feature.Screens)]
public sealed partial class GroupChangedEventArgs : EventArgs
{
    /// <summary>The customer whose board changed.</summary>
    public Guid CustomerUid { get; }

    /// <summary>The price board the customer's now on.</summary>
    public Guid? GroupUid { get; }

    public GroupChangedEventArgs(Guid customerUid, Guid? groupUid)
    {
        CustomerUid = customerUid;
        GroupUid = groupUid;
    }
}

/// <summary>
/// Change a customer's price board: pick another, and
/// the chooser says what that buys them.
/// </summary>
/// <remarks>
/// Only boards that aren't archived are offered, plus the
/// customer's present board even when it's archived since,
/// so the pulldown never silently blanks their value. The
/// control's disabled unless this terminal originates
/// writes and the user may edit customers.
/// </remarks>
[EditionFeature(Feature.Screens)]
public sealed class ChangeGroupViewModel : LocalisedViewModel
{
    private readonly ViewCustomerGroupsOperation listGroups;
    private readonly ViewCustomerMembershipOperation membership;
    private readonly ChangeCustomerGroupOperation change;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    private readonly Func<TalroVia.Application.Security.UserActor?> actor;

    private readonly IWriteOwnershipQuery? writeOwnership;
    private CoordinatorStanding standing = CoordinatorStanding.Solo;

    private CustomerMembership? customer;
    private GroupChoiceViewModel? selected;
    private Guid? currentGroupUid;
    private bool isOpen;
    private bool isBusy;
    private int generation;
    private string banner = string.Empty;

    private readonly Dictionary<Guid, long> discounts = new();

    /// <summary>Create a change-group view model.</summary>
    public ChangeGroupViewModel(
        ViewCustomerGroupsOperation listGroups,
        ViewCustomerMembershipOperation membership,
        ChangeCustomerGroupOperation change,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        Func<TalroVia.Application.Security.UserActor?> actor,
        IWriteOwnershipQuery? writeOwnership = null)
    {
        ArgumentNullException.ThrowIfNull(listGroups);
        ArgumentNullException.ThrowIfNull(membership);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);

        this.listGroups = listGroups;
        this.membership = membership;
        this.change = change;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        this.actor = actor;
        this.writeOwnership = writeOwnership;

        Resolve();
    }

    /// <summary>
    /// Raised when the change is applied. The sheet's
    /// closed by the time this lands.
    /// </summary>
    public event EventHandler<GroupChangedEventArgs>? Changed;

    /// <summary>Raised when the panel closes.</summary>
    public event EventHandler? Closed;

    /// <summary>The price boards the customer can move between.</summary>
    public ObservableCollection<GroupChoiceViewModel> Choices { get; } = new();

    /// <summary>The panel's title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// What the chosen move says the customer'll get,
    /// and any balance they owe.
    /// Empty while the current board is selected.
    /// </summary>
    public string Notice { get; private set; } = string.Empty;

    /// <summary>The confirm button.</summary>
    public string MoveLabel { get; private set; } = string.Empty;

    /// <summary>The cancel button.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The cancel key's label, in the prompt bar.</summary>
    public string KeyEscape { get; private set; } = string.Empty;

    /// <summary>The confirm key's label, in the prompt bar.</summary>
    public string KeyEnter { get; private set; } = string.Empty;

    /// <summary>Whether the panel's open.</summary>
    public bool IsOpen => isOpen;

    /// <summary>Whether work's in flight.</summary>
    public bool IsBusy => isBusy;

    /// <summary>
    /// Whether this terminal originates writes and the
    /// signed-in user may edit customers.
    /// </summary>
    public bool CanChange
    {
        get
        {
            // With no ownership query, the terminal counts as Solo and whatever Solo reports about
            // originating decides.
            var ownership = writeOwnership?.Read() ?? CoordinatorStanding.Solo;
            bool ownsHistoryAndCurrentLineage = ownership.ThisTerminalOriginates;
            return ownsHistoryAndCurrentLineage &&
                (actor()?.Permissions.Has(Permissions.CustomerEdit) ?? false);
        }
    }

    /// <summary>Whether there's a notice to show.</summary>
    public bool HasNotice => Notice.Length > 0;

    /// <summary>A standing reason the control's disabled.</summary>
    public string Banner => banner;

    /// <summary>Whether there's a banner.</summary>
    public bool HasBanner => banner.Length > 0;

    /// <summary>
    /// Whether there's a move to make: the control's
    /// open and unbusy, the customer's loaded, a
    /// choice's selected, and it isn't the one they're
    /// already on.
    /// </summary>
    public bool CanMove
    {
        get
        {
            if (!isOpen || isBusy || customer is null || selected is null)
            {
                return false;
            }

            // Moving to the board the customer is already on isn't a move; the null no-group
            // choice matches a customer with no board too.
            return selected.GroupUid != currentGroupUid;
        }
    }

    /// <summary>The choice the pulldown's showing.</summary>
    public GroupChoiceViewModel? SelectedChoice
    {
        get => selected;
        set
        {
            // Re-selecting the same choice keeps any banner; a new choice clears it because the
            // earlier error no longer applies.
            if (Equals(selected, value))
            {
                return;
            }

            selected = value;
            banner = string.Empty;
            Rebuild();
        }
    }

    /// <summary>
    /// Read the customer's roster and their current
    /// board.
    /// </summary>
    public async Task BeginAsync(Guid customerUid)
    {
        // Opening is refused outright, without a banner, when this terminal doesn't originate
        // writes or no user is signed in.
        if (!CanChange || actor() is not { } user)
        {
            return;
        }

        // Standing is captured at open and reused when a coordinator-required refusal is worded,
        // so the sentence matches what was read when the panel opened.
        standing = writeOwnership?.Read() ?? CoordinatorStanding.Solo;

        // Each open bumps the generation; an await that resolves after a later open or a close
        // sees a different number and leaves the newer state alone.
        int mine = ++generation;
        customer = null;
        selected = null;
        currentGroupUid = null;
        banner = string.Empty;
        Choices.Clear();
        isOpen = true;
        isBusy = true;

        Rebuild();

        try
        {
            // Both reads run off the UI thread; ConfigureAwait(true) brings the continuation back
            // so the collection and fields are touched on the original context.
            var read = await Task
                .Run(() => membership.InvokeAsync(user, customerUid))
                .ConfigureAwait(true);

            var listing = await Task
                .Run(() => listGroups.InvokeAsync(user, true))
                .ConfigureAwait(true);

            // A late resolution after a reopen never writes
            // through.
            if (mine != generation)
            {
                return;
            }

            // Any guard refusal or missing result shows the unavailable banner, leaves the
            // customer unset, and the panel open with no choices, so CanMove stays false.
            if (read.Verdict != GuardVerdict.Executed ||
                listing.Verdict != GuardVerdict.Executed ||
                read.Result is not { } found ||
                listing.Result is not { } roster)
            {
                banner = localiser.Text(CustomerGroupsStringKeys.ChangeUnavailable);
                return;
            }

            customer = found;
            currentGroupUid = found.GroupUid;

            // Every board that isn't archived, plus the
            // customer's own even if it's archived since:
            // a pulldown that quietly dropped their board
            // would be surfacing a stale world.
            foreach (var row in roster.Groups
                .Where(row => !row.Group.IsArchived || row.Group.Uid == found.GroupUid))
            {
                Choices.Add(new GroupChoiceViewModel(
                    row.Group.Uid,
                    row.Group.Name,
                    LineOf(row.Group)));
            }

            // The no-group entry is always appended last, so a customer without a board still
            // finds their current value (a null id) in the list.
            Choices.Add(new GroupChoiceViewModel(
                null,
                localiser.Text(CustomerGroupsStringKeys.ChangeNoGroup),
                localiser.Text(CustomerGroupsStringKeys.ChangeNoGroupLine)));

            // Selection goes straight to the field rather than through SelectedChoice, so no
            // rebuild runs here; the finally block rebuilds once with busy cleared. If nothing
            // matches, selection stays null and nothing can be moved.
            selected = Choices.FirstOrDefault(choice => choice.GroupUid == found.GroupUid);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the current generation may set the banner; a stale failure after a reopen is
            // swallowed silently.
            if (mine == generation)
            {
                banner = localiser.Text(CustomerGroupsStringKeys.ChangeUnavailable);
            }
        }
        finally
        {
            // Busy is cleared only for the current generation, since a newer open owns the busy
            // flag now.
            if (mine == generation)
            {
                isBusy = false;
                Rebuild();
            }
        }
    }

    /// <summary>
    /// Apply the change.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when it was applied;
    /// <see langword="false"/> when there was nothing to
    /// move or the operation declined it.
    /// </returns>
    public async Task<bool> ChangeAsync()
    {
        // CanMove is checked again here because the button state can lag; it also requires the
        // panel open and not busy, which blocks a second submit while one is in flight.
        if (!CanMove || customer is not { } who || selected is not { } choice ||
            actor() is not { } user)
        {
            return false;
        }

        isBusy = true;
        banner = string.Empty;
        Rebuild();

        try
        {
            var outcome = await Task
                .Run(() => change.InvokeAsync(user, new ChangeCustomerGroupRequest(
                    who.CustomerUid,
                    choice.GroupUid)))
                .ConfigureAwait(true);

            switch (outcome.Verdict)
            {
                case GuardVerdict.Executed
                    when outcome.Result is { Verdict: CustomerVerdict.Applied }:
                    notifier.Info(choice.GroupUid is null
                        ? localiser.Text(
                            CustomerGroupsStringKeys.ChangeToastNone,
                            new Dictionary<string, string> { ["name"] = who.Name })
                        : localiser.Text(
                            CustomerGroupsStringKeys.ChangeToast,
                            new Dictionary<string, string>
                            {
                                ["name"] = who.Name,
                                ["group"] = choice.Title,
                            }));
                    // Close runs before Changed is raised, so handlers already see the panel
                    // closed and its state cleared.
                    Close();
                    Changed?.Invoke(this, new GroupChangedEventArgs(who.CustomerUid, choice.GroupUid));
                    return true;

                // NoChange closes the sheet but reports false, since nothing was written.
                case GuardVerdict.Executed
                    when outcome.Result is { Verdict: CustomerVerdict.NoChange }:
                    // Already on that board; the sheet closes.
                    Close();
                    return false;

                case GuardVerdict.Executed
                    when outcome.Result is { Verdict: CustomerVerdict.GroupUnavailable }:
                    banner = localiser.Text(CustomerGroupsStringKeys.ChangeErrorGroup);
                    return false;

                case GuardVerdict.Executed
                    when outcome.Result is { Verdict: CustomerVerdict.Unknown }:
                    banner = localiser.Text(CustomerGroupsStringKeys.ChangeErrorCustomer);
                    return false;

                case GuardVerdict.Executed
                    when outcome.Result is { Verdict: CustomerVerdict.CreditLimitNeedsPermission }:
                    banner = localiser.Text(CustomerGroupsStringKeys.ErrorCreditPermission);
                    return false;

                // Any other successful-guard result, including a null result, falls back to the
                // generic failure banner.
                case GuardVerdict.Executed:
                    banner = localiser.Text(CustomerGroupsStringKeys.ChangeErrorFailed);
                    return false;

                case GuardVerdict.NotCoordinator:
                case GuardVerdict.LicenceLocked:
                    // The inner default arm can't be reached from the two cases above; it only
                    // keeps the switch expression exhaustive.
                    banner = outcome.Verdict switch
                    {
                        GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, localiser),
                        GuardVerdict.LicenceLocked =>
                            localiser.Text(TalroVia.Presentation.Localisation.AccessStringKeys.LockedBackOffice),
                        _ => localiser.Text(CustomerGroupsStringKeys.ChangeErrorPermission),
                    };
                    return false;

                default:
                    banner = localiser.Text(CustomerGroupsStringKeys.ChangeErrorPermission);
                    return false;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            banner = localiser.Text(CustomerGroupsStringKeys.ChangeErrorFailed);
            return false;
        }
        finally
        {
            isBusy = false;
            // If a success or an Unchanged result already closed the panel, Close has rebuilt;
            // rebuilding here would be redundant.
            if (isOpen)
            {
                Rebuild();
            }
        }
    }

    /// <summary>
    /// Close the panel without changing anything.
    /// </summary>
    public void Cancel() => Close();

    /// <summary>Resolve every label.</summary>
    protected override void Resolve()
    {
        CancelLabel = localiser.Text(CustomerGroupsStringKeys.ChangeCancel);
        KeyEscape = localiser.Text(StringKeys.SalesKeyEscape);
        KeyEnter = localiser.Text(StringKeys.SalesKeyEnter);
        Rebuild();
    }

    private void Close()
    {
        if (!isOpen)
        {
            return;
        }

        // Bumping the generation makes any open that is still loading drop its result instead of
        // refilling a closed panel.
        generation++;
        isOpen = false;
        isBusy = false;
        customer = null;
        selected = null;
        Choices.Clear();
        banner = string.Empty;
        Rebuild();
        // Closed fires after every field is reset, so a handler that reopens at once starts from
        // an empty state.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void Rebuild()
    {
        Title = customer is null
            ? string.Empty
            : localiser.Text(CustomerGroupsStringKeys.ChangeTitle,
                Args(("name", customer.Name)));

        // The notice and a named move label appear only for a real change; otherwise the label
        // falls back to the no-group wording.
        if (customer is not null && selected is not null && selected.GroupUid != currentGroupUid)
        {
            Notice = NoticeFor(customer, selected);
            MoveLabel = selected.GroupUid is null
                ? localiser.Text(CustomerGroupsStringKeys.ChangeMoveNone)
                : localiser.Text(CustomerGroupsStringKeys.ChangeMove,
                    Args(("group", selected.Title)));
        }
        else
        {
            Notice = string.Empty;
            MoveLabel = localiser.Text(CustomerGroupsStringKeys.ChangeMoveNone);
        }

        // An empty name tells listeners that every property may have changed.
        Notify(string.Empty);
    }

    // What the pulldown tells a clerk before they move
    // anyone: the discount the customer's about to get,
    // and the balance they owe when they owe one.
    private string NoticeFor(CustomerMembership who, GroupChoiceViewModel choice)
    {
        // Discounts are scaled by a million, so 12_500_000 becomes 12.5m before it reaches the
        // formatter. The no-group choice, or a board never listed, counts as no discount.
        long discountScaled = choice.GroupUid is { } groupUid ? DiscountOf(groupUid) : 0L;
        string discount = discountScaled == 0
            ? localiser.Text(CustomerGroupsStringKeys.ChangeGetsNone)
            : localiser.Text(CustomerGroupsStringKeys.ChangeGetsPercent,
                Args(("percent", formatter.Percent(discountScaled / 1_000_000m))));

        // The balance appears only when the customer owes it; a balance in the other direction
        // uses the shorter notice.
        if (who.Balance is { Direction: BalanceDirection.CustomerOwes } balance)
        {
            return localiser.Text(CustomerGroupsStringKeys.ChangeNotice,
                Args(("name", who.Name), ("discount", discount), ("balance", formatter.Amount(balance.Amount))));
        }

        return localiser.Text(CustomerGroupsStringKeys.ChangeNoticeNoBalance,
            Args(("name", who.Name), ("discount", discount)));
    }

    private long DiscountOf(Guid groupUid) =>
        discounts.TryGetValue(groupUid, out long discount) ? discount : 0L;

    private string LineOf(CustomerGroup group)
    {
        // Listing a board records its discount, so the notice can look it up by id later without
        // the roster.
        discounts[group.Uid] = group.DiscountScaledPercentage;
        return group.DiscountScaledPercentage == 0
            ? localiser.Text(CustomerGroupsStringKeys.ChangeLineNone)
            : localiser.Text(CustomerGroupsStringKeys.ChangeLineDiscount,
                Args(("percent", formatter.Percent(group.DiscountScaledPercentage / 1_000_000m))));
    }

    /// <summary>
    /// ToDictionary throws on a duplicate key, so each call must pass distinct names.
    /// </summary>
    private static Dictionary<string, string> Args(
        params (string Key, string Value)[] values) =>
        values.ToDictionary(value => value.Key, value => value.Value);
}
