namespace TalroVia.Presentation.ViewModels;

using System;
using System.Threading.Tasks;

using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

// The drawer's acts: open on a new or existing customer, save (create or edit), the duplicate notice a save
// leaves, a generated code, the personal details revealed, archive or restore.
public sealed partial class CustomersViewModel
{
    /// <summary>Opens the drawer on a new customer.</summary>
    public void BeginCreate()
    {
        if (!CanCreate)
            return;
        Form.BeginNew();
        GroupPicker?.Open(null);
        PartyLink?.Hide();
        Seller?.Hide();
    }

    /// <summary>Opens the drawer on an existing customer, read from the store.</summary>
    public void BeginEdit(Guid uid)
    {
        if (!CanEdit || customers.Find(uid) is not { } customer)
            return;
        Form.BeginEdit(customer);
        GroupPicker?.Open(customer.GroupUid);
        if (PartyLink is { } link)
            _ = link.ShowAsync(uid);
        if (Seller is { } seller)
            _ = seller.ShowAsync(uid, customer.Name);
    }

    /// <summary>Shows the drawer's further fields.</summary>
    public void RevealMoreDetails() => Form.ShowsMoreDetails = true;

    /// <summary>Saves the drawer: a new customer is created, an existing one edited.</summary>
    public async Task<bool> SaveAsync()
    {
        if (!IsFormShowing)
            return false;

        // A name or phone the form refuses stops the save with its message; advice (a number not shaped as a
        // Pakistani mobile) does not.
        if (Form.NameField.Check().Blocks | Form.PhoneField.Check().Blocks)
            return false;

        // An owing answer needs its amount before anything is saved.
        Money opening = default;
        bool owing = Form.IsOpeningAmountVisible;
        if (owing && (Form.OpeningAmount.Check().Blocks || !Form.OpeningAmount.TryGetMoney(currency, out opening) || opening.ScaledUnits <= 0))
        {
            Form.OpeningAmount.Refuse(localiser.Text(CustomerPageStringKeys.OpeningAmountRequired));
            return false;
        }

        var edit = Form.ToEdit() with { GroupUid = GroupPicker is { } picker ? picker.Chosen : Form.GroupUid };
        var operation = Form.IsNew ? (GuardedOperation<CustomerEdit, CustomerOutcome>)admin.Create : admin.Edit;
        var outcome = await operation.InvokeAsync(actors.BeginActionAs(), edit).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Form.SetRefusal(localiser.Text(CustomerPageStringKeys.Failed));
            return false;
        }

        var result = outcome.Result;
        switch (result.Verdict)
        {
            case CustomerVerdict.Applied:
            case CustomerVerdict.NoChange:
                if (owing && khata is not null && now is not null)
                {
                    var set = await khata.SetOpeningBalance.InvokeAsync(actors.BeginActionAs(),
                        new OpeningBalanceEntry(result.Uid, opening, Form.SelectedOpeningChoice?.Kind == 1, now(), string.Empty)).ConfigureAwait(true);
                    if (set.Verdict != GuardVerdict.Executed || set.Result.Verdict != KhataVerdict.Applied)
                        notifier.Warning(localiser.Text(CustomerPageStringKeys.OpeningRefusedLead) + " " + localiser.Text(CustomersStringKeys.OpeningHeading));
                }
                Form.Saved(result.Uid, result.Candidates);
                notifier.Info(localiser.Text(CustomersStringKeys.Saved));
                // A save with no duplicates to look at closes the drawer; one with duplicates stays open on them.
                if (result.Candidates.Count == 0)
                    Form.Close();
                await LoadAsync().ConfigureAwait(true);
                if (Account is { } account)
                    await account.ReloadAsync().ConfigureAwait(true);
                return true;
            case CustomerVerdict.DuplicatePhone:
                Form.ShowDuplicates(result.Candidates);
                Form.SetRefusal(localiser.Text(CustomerPageStringKeys.DuplicateLead));
                return false;
            default:
                Form.SetRefusal(localiser.Text(result.Verdict switch
                {
                    CustomerVerdict.NameOrPhoneRequired => CustomersStringKeys.RefusedNameOrPhone,
                    CustomerVerdict.CnicMalformed => CustomersStringKeys.RefusedCnic,
                    CustomerVerdict.NtnMalformed => CustomersStringKeys.RefusedNtn,
                    CustomerVerdict.DuplicateCode => CustomerPageStringKeys.DuplicateCode,
                    _ => CustomerPageStringKeys.Failed,
                }));
                return false;
        }
    }

    /// <summary>
    /// The save already went through with its duplicates named: keeping it as it is closes the drawer.
    /// </summary>
    public Task SaveAnywayAsync()
    {
        if (IsFormShowing && !Form.IsNew && Form.HasDuplicate)
        {
            Form.ClearDuplicates();
            Form.Close();
        }
        return Task.CompletedTask;
    }

    /// <summary>Opens the customer the duplicate notice names, in the drawer.</summary>
    public Task OpenDuplicateAsync()
    {
        if (Form.DuplicateUid is { } uid)
            BeginEdit(uid);
        return Task.CompletedTask;
    }

    /// <summary>Fills the code field with the next code of the shop's scheme.</summary>
    public async Task GenerateCodeAsync()
    {
        if (admin.GenerateCode is not { } generate || !IsFormShowing)
            return;
        var outcome = await generate.InvokeAsync(actors.BeginActionAs(), Form.Uid).ConfigureAwait(true);
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CustomerCodeVerdict.Issued)
        {
            Form.Code = outcome.Result.Code;
            Form.ShowsMoreDetails = true;
            Form.Refresh();
        }
        else
        {
            Form.SetRefusal(localiser.Text(outcome.Verdict != GuardVerdict.Executed ? CustomerPageStringKeys.Failed : outcome.Result.Verdict switch
            {
                CustomerCodeVerdict.NoSchemeConfigured => CustomersStringKeys.RefusedNoCodeScheme,
                CustomerCodeVerdict.Exhausted => CustomersStringKeys.RefusedCodeExhausted,
                _ => CustomerPageStringKeys.Failed,
            }));
        }
    }

    /// <summary>Reads the customer's concealed personal details into the drawer, for those who may see them.</summary>
    public async Task RevealPersonalDataAsync()
    {
        if (!CanReveal || Form.IsNew)
            return;
        var outcome = await admin.Reveal.InvokeAsync(actors.BeginActionAs(), Form.Uid).ConfigureAwait(true);
        if (outcome.Verdict == GuardVerdict.Executed)
            Form.Reveal(outcome.Result);
        else
            Form.SetRefusal(localiser.Text(CustomerPageStringKeys.Failed));
    }

    /// <summary>Archives the drawer's customer after asking, or restores an archived one at once.</summary>
    public Task ArchiveAsync()
    {
        if (!CanArchive || Form.IsNew)
            return Task.CompletedTask;
        var uid = Form.Uid;
        bool archive = Form.Original?.IsArchived != true;
        if (!archive)
            return SetArchivedAsync(uid, archived: false);
        Confirm.Ask(ConfirmableAction.ArchiveCustomer, Form.NameField.Text.Trim(), () => SetArchivedAsync(uid, archived: true));
        return Task.CompletedTask;
    }

    private async Task SetArchivedAsync(Guid uid, bool archived)
    {
        var outcome = await admin.Archive.InvokeAsync(actors.BeginActionAs(), (uid, archived)).ConfigureAwait(true);
        Confirm.Close();
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict is CustomerVerdict.Applied or CustomerVerdict.NoChange)
        {
            notifier.Info(localiser.Text(archived ? CustomersStringKeys.Archived : CustomersStringKeys.Restored));
            Form.Close();
            await LoadAsync().ConfigureAwait(true);
        }
        else
        {
            Form.SetRefusal(localiser.Text(CustomerPageStringKeys.Failed));
        }
    }
}
