/*
 * Backs the share prompt for a WhatsApp copy: the customer's numbers on file, a new-number entry
 * after them, the typed number, the editable message and the invalid-number error. One index,
 * _shareSelection, holds the choice. Values 0 to Phones.Count−1 pick a number on file, and
 * Phones.Count picks the new-number row. Each change that moves the selection or clears the error
 * calls Refresh.
 */
namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;

using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    #region Sharing with the customer: asked for a number, answered for the copy

    public string ShareTitle => _localiser.Text(PaymentStringKeys.CompletionShareTitle);

    /// <summary>The format of the copy being shared.</summary>
    public string ShareFormat
        => _localiser.Text(
            _sharing == CompletionDestination.WhatsAppJpg
                ? PaymentStringKeys.CompletionFormatJpg
                : PaymentStringKeys.CompletionFormatPdf);

    public string ShareNumbersHeading
        => _localiser.Text(PaymentStringKeys.CompletionShareCustomerNumbers);

    /// <summary>The numbers kept with the customer, with the selected one marked as such.</summary>
    public IReadOnlyList<CompletionSharePhoneViewModel> ShareNumbers
    {
        get
        {
            // Rebuilt on every read, with each number keyed by its position. The row whose index
            // equals _shareSelection is marked selected, so no row is marked when the new-number
            // entry is chosen.
            List<CompletionSharePhoneViewModel> list = new();
            list.AddRange(
                _shareContext.Phones.Select((phone, index) => new CompletionSharePhoneViewModel(index, phone, _shareContext.CustomerName, index == _shareSelection)));
            return new KeyedList<CompletionSharePhoneViewModel>(list);
        }
    }

    public bool HasShareNumbers => _shareContext.Phones.Count > 0;

    public string ShareNewNumberLabel => _localiser.Text(PaymentStringKeys.CompletionShareNewNumber);
    public string ShareNumberWatermark => _localiser.Text(PaymentStringKeys.CompletionShareNumberWatermark);
    /// <summary>
    /// The new-number row sits just past the last number: with two numbers on file, a selection of
    /// 2 is that row.
    /// </summary>
    public bool IsShareNewNumberSelected => _shareSelection >= _shareContext.Phones.Count;

    /// <summary>What is being typed for a number not yet on file. Typing moves the selection to
    /// that row.</summary>
    public string ShareNumberText
    {
        get => _shareNumberText;
        set
        {
            // Null is taken as empty, and an unchanged value returns below without a refresh.
            string typed = value ?? string.Empty;

            if (string.Equals(typed, _shareNumberText, StringComparison.Ordinal))
            {
                return;
            }

            _shareNumberText = typed;

            // Typing moves the selection onto the new-number row unless it is already there.
            // Clearing the box leaves the selection where it is.
            bool selectsNewRow = typed.Length > 0 && !IsShareNewNumberSelected;
            bool invalidClears = _shareInvalid;

            if (selectsNewRow)
            {
                _shareSelection = _shareContext.Phones.Count;
            }

            // Any edit clears the invalid-number error, but Refresh runs only if the selection
            // moved or an error was showing.
            _shareInvalid = false;

            if (selectsNewRow || invalidClears)
            {
                Refresh();
            }
        }
    }

    public string ShareMessageLabel => _localiser.Text(PaymentStringKeys.CompletionShareMessage);

    /// <summary>The message the cashier can edit before it is sent.</summary>
    public string ShareMessage
    {
        get => _shareMessage;
        // Stored without a refresh; null becomes empty.
        set => _shareMessage = value ?? string.Empty;
    }

    public string ShareError
        => _shareInvalid
            ? _localiser.Text(PaymentStringKeys.CompletionShareInvalidNumber)
            : string.Empty;

    public bool HasShareError => _shareInvalid;

    public string ShareSendLabel => _localiser.Text(PaymentStringKeys.CompletionShareSend);
    public string ShareCancelLabel => _localiser.Text(PaymentStringKeys.CompletionShareCancel);

    /// <summary>Moves the selection between the contacts and the new-number entry at its end.</summary>
    public void MoveShareSelection(int step)
    {
        if (!IsSharePromptOpen)
        {
            return;
        }

        // Only the sign of step counts, so each call moves one row. The clamp stops it at the
        // first number or at the new-number row: with two numbers, 2 plus 1 stays 2.
        _shareSelection = Math.Clamp(_shareSelection + Math.Sign(step), 0, _shareContext.Phones.Count);
        _shareInvalid = false;
        Refresh();
    }

    public void SelectShareNumber(int index)
    {
        // An index equal to Phones.Count is accepted and picks the new-number row. Anything
        // outside 0 to Count, or any call while the prompt is closed, is ignored.
        if (!IsSharePromptOpen || index < 0 || index > _shareContext.Phones.Count)
        {
            return;
        }

        _shareSelection = index;
        _shareInvalid = false;
        Refresh();
    }

    /// <summary>Closes the share prompt without sending anything.</summary>
    public void CloseSharePrompt()
    {
        if (_sharing is null)
        {
            return;
        }

        // Clearing _sharing is what closes the prompt. The typed number and the message stay until
        // OpenSharePrompt resets them on the next open.
        _sharing = null;
        _shareInvalid = false;
        Refresh();
    }

    #endregion
}
