/*
 * Turns a computed label run plan into on-screen wording and figures for the barcode labels print
 * tab, and runs the dialog that sends a test sheet. Hold-back reasons, plain-paper cards, label
 * counts, preview position and page stepping are all read from the shared plan, the Rows
 * collection, selectedRow and pageIndex. Sending keeps its state in dialog, the dialog texts and
 * sendCts. Dialog texts must be set before SetDialog is called, because SetDialog is what raises
 * their change notices. Resolve reworks every localised text after a language change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels
{
    public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
    {
        /// <summary>
        /// Tests the planned hold reason in a fixed order: wrong paper, level, weighed, undrawn
        /// level code. Only when none of these apply does it look at the Unsuitable detail. Wrong
        /// paper wording depends on the current output, so a roll says wrong roll and anything else
        /// says wrong sheet.
        /// </summary>
        private string WordHeldBack(LabelRunPlanRow planned, DesignedLabelRequest request)
        {
            LabelLevel? level;

            if (planned.Held == LabelHeldBackReason.WrongPaper)
            {
                return localiser.Text(output == BarcodeLabelsOutput.Roll ? BarcodeLabelsPrintStringKeys.HoldWrongRoll : BarcodeLabelsPrintStringKeys.HoldWrongSheet);
            }

            if (planned.Held == LabelHeldBackReason.LevelUnavailable)
            {
                level = request.Subject.Level;

                // A missing level is worded the same as a withdrawn one. Any other level problem
                // is passed to LevelReason.
                if (level is null || level.Problem == LabelLevelProblem.Withdrawn)
                {
                    return T(BarcodeLabelsLevelStringKeys.HoldWithdrawn);
                }

                return LevelReason(level.Problem);
            }

            if (planned.Held == LabelHeldBackReason.WeighedUnavailable)
            {
                return WordWeighed(request.Subject.Weighed);
            }

            if (planned.Held == LabelHeldBackReason.LevelCodeNotDrawn)
            {
                return localiser.Text(BarcodeLabelsLevelStringKeys.HoldCodeNotDrawn,
                    Args(("design", request.Design.Name), ("code", request.Subject.Barcode)));
            }

            // A row whose hold reason is none of the four above and which has no Unsuitable detail
            // gets an empty string, so no reason text is shown for it.
            LabelUnsuitable? problem = planned.Unsuitable;

            if (problem is null)
            {
                return string.Empty;
            }

            switch (problem.Reason)
            {
                case LabelUnsuitableReason.NoBarcodeFits:
                    // The needed, label width and available sizes are all held in micrometres and
                    // pass through Millimetres before they reach the text.
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldNoBarcode,
                        Args(("needed", Millimetres(problem.RequiredMicrometres)), ("width", Millimetres(request.Design.WidthMicrometres)), ("available", Millimetres(problem.AvailableMicrometres))));
                case LabelUnsuitableReason.PaperTooSmall:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldPaperSmall,
                        Args(("width", Millimetres(problem.MinimumWidthMicrometres)), ("height", Millimetres(problem.MinimumHeightMicrometres))));
                case LabelUnsuitableReason.QrTooLarge:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldQrTooLarge,
                        Args(("needed", Millimetres(problem.RequiredMicrometres)), ("available", Millimetres(problem.AvailableMicrometres))));
                // Any reason not listed here, including PaperTooSmall's neighbours added later,
                // falls back to the generic no-room text.
                default:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldNoRoom);
            }
        }

        /// <summary>
        /// Words the weighed-item problem for a held row. A null weighed record yields an empty
        /// string rather than a reason.
        /// </summary>
        private string WordWeighed(WeighedLabel? weighed)
        {
            if (weighed is null)
            {
                return string.Empty;
            }

            switch (weighed.Problem)
            {
                case WeighedLabelProblem.NoWeight:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedNoWeight);
                case WeighedLabelProblem.NotSoldByKilogram:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedNotKg);
                case WeighedLabelProblem.NoPrice:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedNoPrice);
                case WeighedLabelProblem.NoItemCode:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedNoItemCode, Args(("digits", formatter.Count(weighed.Digits))));
                case WeighedLabelProblem.NoScaleLayout:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedNoLayout);
                case WeighedLabelProblem.PriceTooLarge:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedPriceTooLarge,
                        Args(("price", weighed.Price is Money price ? formatter.Amount(price) : string.Empty), ("digits", formatter.Count(weighed.Digits))));
                case WeighedLabelProblem.WeightTooLarge:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedWeightTooLarge, Args(("digits", formatter.Count(weighed.Digits))));
                // Every remaining weighed problem shares one generic layout message.
                default:
                    return localiser.Text(BarcodeLabelsPrintStringKeys.HoldWeighedLayout);
            }
        }

        /// <summary>
        /// Empties and refills PlainCards with one card per plain-paper option, in the plan's
        /// order. Per-page uses the plural form chosen by the count, and only an option flagged
        /// IsBest gets the most-labels badge; the others get an empty badge.
        /// </summary>
        private void BuildPlainCards(LabelRunPlan computed)
        {
            PlainCards.Clear();

            foreach (LabelPlainOption option in computed.PlainOptions)
            {
                PlainCards.Add(new BarcodeLabelsPlainCard(option,
                    localiser.Text(option.Orientation == LabelPageOrientation.Upright ? BarcodeLabelsPrintStringKeys.Upright : BarcodeLabelsPrintStringKeys.Turned),
                    localiser.Plural(BarcodeLabelsPrintStringKeys.PerPage, option.PerPage, Args(("count", formatter.Count(option.PerPage)))),
                    localiser.Text(BarcodeLabelsPrintStringKeys.AcrossDown, Args(("columns", formatter.Count(option.Columns)), ("rows", formatter.Count(option.Rows)))),
                    option.IsBest ? localiser.Text(BarcodeLabelsPrintStringKeys.MostLabels) : string.Empty));
            }
        }

        /// <summary>
        /// Total copies asked for across all rows, whether or not they fit.
        /// </summary>
        private int AskedLabels => Rows.Sum(row => row.Copies);

        /// <summary>
        /// Copies belonging to rows that cannot be printed.
        /// </summary>
        private int HeldLabels => Rows.Where(row => !row.Fits).Sum(row => row.Copies);

        public int PrintingLabels
        {
            get
            {
                LabelRunPlan? computed = plan;

                // The plan's own count is used only when a plan exists and covers as many rows as
                // the list. Otherwise the count is estimated as asked minus held. Example: rows of
                // 3, 2 (held) and 5 copies give 10 − 2 = 8.
                return computed is null || computed.Rows.Count != Rows.Count ? AskedLabels - HeldLabels : computed.LabelsInRun;
            }
        }

        public int HeldBackLabels => HeldLabels;

        public int HeldBackProducts => Rows.Count(row => !row.Fits);

        /// <summary>
        /// Position of the previewed label within the run. Copies of fitting rows before the
        /// selected row are summed, and copyIndex is then added. Example: A fits with 3 copies, B
        /// is held with 2, C is selected with copyIndex 1, so the result is 3 + 1 = 4. No selection
        /// or a held selection gives 0.
        /// </summary>
        public int PreviewNumber
        {
            get
            {
                if (selectedRow is null || !selectedRow.Fits)
                {
                    return 0;
                }

                int before = 0;

                foreach (BarcodeLabelsPrintRow row in Rows)
                {
                    if (row == selectedRow)
                    {
                        break;
                    }

                    if (row.Fits)
                    {
                        before += row.Copies;
                    }
                }

                return before + copyIndex;
            }
        }

        /// <summary>
        /// Same figure as PrintingLabels, so the preview reads as a position out of the labels that
        /// will print.
        /// </summary>
        public int PreviewTotal => PrintingLabels;

        /// <summary>
        /// pageIndex is zero-based; the shown number starts at 1.
        /// </summary>
        public int PageNumber => pageIndex + 1;

        /// <summary>
        /// With no plan there are no pages, which also makes both page buttons disabled.
        /// </summary>
        public int PageCount => plan?.Pages.Sheets ?? 0;

        public bool HasManyPages => PageCount > 1;

        public bool CanPreviousPage => pageIndex > 0;

        public bool CanNextPage => pageIndex + 1 < PageCount;

        public void StepPage(int delta)
        {
            // Math.Max keeps the upper bound at least 0, so a plan with no pages gives the range
            // 0..0 and Math.Clamp never gets a maximum below its minimum. Example: pageIndex 2,
            // delta +1, PageCount 3 clamps 3 into 0..2, gives 2, and returns without work.
            int next = Math.Clamp(pageIndex + delta, 0, Math.Max(0, PageCount - 1));

            if (next == pageIndex)
            {
                return;
            }

            // Texts and keys are refreshed only when the page really changes.
            pageIndex = next;
            UpdateTexts();
            RefreshKeys();
        }

        /// <summary>
        /// Only pre-cut sheets have a start position. The request is clamped to 1..PerSheet, so 30
        /// on a 24-per-sheet pack becomes 24. The value is stored through the sender and locally,
        /// and a refresh is then scheduled with no delay so the preview moves at once.
        /// </summary>
        public void ChooseStartLabel(int label)
        {
            if (!IsPreCut)
            {
                return;
            }

            int next = Math.Clamp(label, 1, selectedPack.Stock.Pack.PerSheet);

            if (next == startLabel)
            {
                return;
            }

            startLabel = next;
            services.Sender.RememberStartLabel(selectedPack.Stock.Code, next);
            RememberStartLabelHere(selectedPack.Stock.Code, next);
            Notify(nameof(StartLabel));
            UpdateTexts();
            ScheduleRefresh(TimeSpan.Zero);
        }

        public double PreviewZoom
        {
            get => previewZoom;
            set
            {
                // Differences below 0.005 count as no change, so tiny zoom movements do not
                // rebuild the preview texts.
                if (Math.Abs(previewZoom - value) < 0.005)
                {
                    return;
                }

                previewZoom = value;
                UpdatePreviewTexts();
                Notify(nameof(PreviewCaption2));
            }
        }

        public bool ShowsEmptyPreview => Rows.Count == 0;

        /// <summary>
        /// Roll output previews one label only for a selected row that fits and has a preview plan.
        /// A held selection shows the held panel instead, so the two never show together.
        /// </summary>
        public bool ShowsLabel => IsRoll && selectedRow is not null && selectedRow.Fits && Rows.Count > 0 && previewPlan is not null;

        public bool ShowsOneLabel => IsSheet && Rows.Count > 0 && previewPlan is not null;

        public bool ShowsHeldPanel => IsRoll && selectedRow is not null && !selectedRow.Fits;

        /// <summary>
        /// Sheet output shows the page whenever there are rows, even before a preview plan exists.
        /// </summary>
        public bool ShowsPage => IsSheet && Rows.Count > 0;

        public bool ShowsFailure => refreshFailed;

        public bool ShowsSteps => IsRoll && Rows.Count > 0 && selectedRow is not null;

        public BarcodeLabelsDialog Dialog => dialog;

        public bool IsAnyDialogOpen => dialog != BarcodeLabelsDialog.None;

        public bool IsSending => dialog == BarcodeLabelsDialog.Sending;

        /// <summary>
        /// Sent and NotSent are the two result states. NotSent is also used for the pending-save
        /// message.
        /// </summary>
        public bool IsResultOpen => dialog == BarcodeLabelsDialog.Sent || dialog == BarcodeLabelsDialog.NotSent;

        public bool IsSent => dialog == BarcodeLabelsDialog.Sent;

        /// <summary>
        /// Same condition as IsSending, exposed under a second name.
        /// </summary>
        public bool IsBusy => dialog == BarcodeLabelsDialog.Sending;

        public string DialogLead => dialogLead;

        public string DialogText => dialogText;

        public string DialogNext => dialogNext;

        public bool HasDialogNext => dialogNext.Length > 0;

        /// <summary>
        /// While sending, dismissing does not close the dialog: it only cancels the token. The
        /// sending flow catches the cancellation and closes the dialog itself, as
        /// PrintTestSheetAsync does.
        /// </summary>
        public void Dismiss()
        {
            switch (dialog)
            {
                case BarcodeLabelsDialog.None:
                    return;
                case BarcodeLabelsDialog.Sending:
                    sendCts?.Cancel();
                    return;
                default:
                    SetDialog(BarcodeLabelsDialog.None);
                    return;
            }
        }

        public Task PrintAsync()
        {
            return SendRunAsync(false);
        }

        public Task TestOneAsync()
        {
            return SendRunAsync(true);
        }

        /// <summary>
        /// Closes the result dialog, then repeats the last kind of run, test or full, as recorded
        /// in lastWasTest.
        /// </summary>
        public async Task PrintAgainAsync()
        {
            SetDialog(BarcodeLabelsDialog.None);
            await SendRunAsync(lastWasTest);
        }

        /// <summary>
        /// Joins only the non-empty parts with single spaces. Example: ("A", "", "B") gives "A B"
        /// with no double space.
        /// </summary>
        private static string Sentence(params string[] parts)
        {
            return string.Join(" ", parts.Where(part => part.Length > 0));
        }

        /// <summary>
        /// Clears dialogNext so HasDialogNext turns false for the failure dialog.
        /// </summary>
        private void ShowNotSent(string reason)
        {
            dialogLead = T(BarcodeLabelsPrintStringKeys.NotSent);
            dialogText = reason;
            dialogNext = string.Empty;
            SetDialog(BarcodeLabelsDialog.NotSent);
        }

        /// <summary>
        /// Composes a test sheet for the selected pack and current output and hands it to the
        /// sender. It then reports where the file was saved. It does nothing when a test sheet is
        /// not allowed, another dialog is open, or no user actor is available.
        /// </summary>
        public async Task PrintTestSheetAsync()
        {
            if (!CanTestSheet || IsAnyDialogOpen)
            {
                return;
            }

            UserActor? actor = services.Actor();

            if (actor is null)
            {
                return;
            }

            // Output, pack and composer are read into locals before any await, so this run keeps
            // using them even if the fields change while it waits.
            LabelRunOutput target = CurrentOutput();
            BarcodeLabelsPackChoice pack = selectedPack;
            DesignedLabelComposer compose = composer;
            Guid runUid = services.NewRunUid();

            // The previous token source is disposed and replaced, so Dismiss cancels only this
            // run.
            sendCts?.Dispose();
            CancellationTokenSource source = new CancellationTokenSource();
            sendCts = source;

            // sendingSheet switches the keep and no-back texts to their saving wording.
            // sheetTestSheet hides print-again for this result.
            sendingSheet = true;
            sheetTestSheet = true;
            lastWasTest = false;
            dialogLead = T(BarcodeLabelsSheetStringKeys.SavingTestSheet);
            dialogText = string.Empty;
            dialogNext = string.Empty;
            SetDialog(BarcodeLabelsDialog.Sending);

            try
            {
                ReceiptDocument document = await OnPoolGated(() => compose.ComposeTestSheet(runUid, pack.Stock, target), source.Token);
                // A dismiss during composing stops here, before the sender is called.
                source.Token.ThrowIfCancellationRequested();

                LabelRunSent? sent = await services.Sender.SendTestSheetAsync(actor, document, source.Token);

                // Both a missing result and any verdict other than Queued count as not sent.
                if (sent is null || sent.Verdict != LabelRunVerdict.Queued)
                {
                    ShowNotSent(T(BarcodeLabelsPrintStringKeys.NotSentText));
                    return;
                }

                // A queued result with an empty file name is also a failure, since the saved path
                // is built from that name.
                if (sent.FileName.Length == 0)
                {
                    ShowNotSent(T(BarcodeLabelsPrintStringKeys.NotSentText));
                    return;
                }

                await ShowSheetSavedAsync(sent, true, source.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes the dialog quietly with no failure message.
                SetDialog(BarcodeLabelsDialog.None);
            }
            catch (Exception)
            {
                // Any other failure is reported with the generic not-sent text, and the exception
                // detail is not shown.
                ShowNotSent(T(BarcodeLabelsPrintStringKeys.NotSentText));
            }
        }

        private void SetDialog(BarcodeLabelsDialog next)
        {
            // Assigns the state first, then raises change notices for the dialog flags, its texts
            // and the command availability that read it.
            dialog = next;

            Notify(nameof(Dialog));
            Notify(nameof(IsAnyDialogOpen));
            Notify(nameof(IsSending));
            Notify(nameof(IsResultOpen));
            Notify(nameof(IsChoosingDevices));
            Notify(nameof(IsSent));
            Notify(nameof(IsBusy));
            Notify(nameof(DialogLead));
            Notify(nameof(DialogText));
            Notify(nameof(DialogNext));
            Notify(nameof(HasDialogNext));
            Notify(nameof(CanPrint));
            Notify(nameof(CanTest));
            Notify(nameof(CanTestSheet));
            Notify(nameof(CanPrintAgain));
            Notify(nameof(SendingKeep));
            Notify(nameof(SendingNoBack));
        }

        /// <summary>
        /// After a test sheet there is no print-again.
        /// </summary>
        public bool CanPrintAgain => !sheetTestSheet;

        public string SendingKeep => T(sendingSheet ? BarcodeLabelsSheetStringKeys.SavingKeep : BarcodeLabelsPrintStringKeys.SendingKeep);

        public string SendingNoBack => T(sendingSheet ? BarcodeLabelsSheetStringKeys.SavingNoBack : BarcodeLabelsPrintStringKeys.SendingNoBack);

        /// <summary>
        /// Works out the saved sheet's path from the target folder and file name. When a saved-file
        /// check is configured it waits for it; with none the file counts as saved. If saved and a
        /// destination is given, the file is copied there. On copy success the path and folder move
        /// to the destination; on failure a copy-failed sentence is added and the original file is
        /// kept.
        /// </summary>
        private async Task ShowSheetSavedAsync(LabelRunSent sent, bool testSheet, CancellationToken cancellationToken, string? destination = null)
        {
            string path = Path.Combine(sent.TargetName, sent.FileName);
            string folder = sent.TargetName;
            string? copyFailure = null;
            bool saved = services.SheetFileSaved is null || await services.SheetFileSaved(path, cancellationToken);

            sheetTestSheet = testSheet;

            if (saved && destination is not null && services.CopySheetFile is not null)
            {
                if (await services.CopySheetFile(path, destination))
                {
                    path = destination;
                    // If the destination has no directory part, the original folder name is kept.
                    folder = Path.GetDirectoryName(destination) ?? folder;
                }
                else
                {
                    copyFailure = localiser.Text(BarcodeLabelsSheetStringKeys.CopyFailed, Args(("destination", destination), ("folder", folder)));
                }
            }

            if (saved)
            {
                // dialogNext is appended last. It is empty when called from PrintTestSheetAsync.
                string saying = Sentence(
                    localiser.Text(BarcodeLabelsSheetStringKeys.Saved, Args(("folder", folder))),
                    copyFailure ?? string.Empty,
                    T(testSheet ? BarcodeLabelsSheetStringKeys.SavedTestText : BarcodeLabelsSheetStringKeys.SavedText),
                    dialogNext);

                // Failing to open the file does not fail the save; a sentence naming the file and
                // folder is added instead.
                if (services.OpenFile is not null && !await services.OpenFile(path))
                {
                    saying = Sentence(saying, localiser.Text(BarcodeLabelsSheetStringKeys.OpenFailed, Args(("file", Path.GetFileName(path)), ("folder", folder))));
                }

                // The dialog closes before the message is announced with Say.
                SetDialog(BarcodeLabelsDialog.None);
                Say(saying);
                return;
            }

            // When the file is not yet confirmed, the pending text names the sender's target
            // folder, not any requested destination.
            dialogLead = T(BarcodeLabelsSheetStringKeys.Pending);
            dialogText = localiser.Text(BarcodeLabelsSheetStringKeys.PendingText, Args(("folder", sent.TargetName)));
            SetDialog(BarcodeLabelsDialog.NotSent);
        }

        /// <summary>
        /// Runs after the language changes. The cached device selection text is dropped so it is
        /// rebuilt. Each row is reworded, its copies are reformatted and it raises its changes.
        /// Then the pack choices and the remaining texts are rebuilt.
        /// </summary>
        protected override void Resolve()
        {
            deviceSelectionText = null;

            foreach (BarcodeLabelsPrintRow row in Rows)
            {
                WordRow(row);
                row.CopiesText = formatter.Count(row.Copies);
                row.RaiseAll();
            }

            RebuildPackChoices();

            UpdateTexts();
        }

        /// <summary>
        /// Shorthand for a localised text with no arguments.
        /// </summary>
        private string T(ResourceKey key)
        {
            return localiser.Text(key);
        }

        public string SearchPlaceholder => T(BarcodeLabelsPrintStringKeys.SearchPlaceholder);

        public string SearchName => T(BarcodeLabelsPrintStringKeys.SearchName);

        public string SearchClearLabel => T(BarcodeLabelsPrintStringKeys.SearchClear);

        /// <summary>
        /// The find key label comes from the page key map, not the localiser.
        /// </summary>
        public string FindKey => PageKeys.Label(SalesCommand.PageFind);

        public string SetAllLabel => T(BarcodeLabelsPrintStringKeys.SetAllLabel);

        public string SetAllName => T(BarcodeLabelsPrintStringKeys.SetAllName);

        public string SetAllButton => T(BarcodeLabelsPrintStringKeys.SetAll);

        public string BestBeforeLabel => T(BarcodeLabelsPrintStringKeys.BestBeforeLabel);

        public string BestBeforeName => T(BarcodeLabelsPrintStringKeys.BestBeforeName);

        public string PackedOnLine => localiser.Text(BarcodeLabelsPrintStringKeys.PackedOnLine, Args(("date", PackedOnText)));

        /// <summary>
        /// The packed-on line is hidden while no packed-on date text exists.
        /// </summary>
        public bool HasPackedOnLine => PackedOnText.Length > 0;

        public string EnterKey => T(BarcodeLabelsPrintStringKeys.KeyEnter);

        public string ClearListLabel => T(BarcodeLabelsPrintStringKeys.ClearList);

        public string ListName => T(BarcodeLabelsPrintStringKeys.ListName);

        public string ColumnProduct => T(BarcodeLabelsPrintStringKeys.ColumnProduct);

        public string ColumnPrice => T(BarcodeLabelsPrintStringKeys.ColumnPrice);

        public string ColumnBatch => T(BarcodeLabelsPrintStringKeys.ColumnBatch);

        public string ColumnCopies => T(BarcodeLabelsPrintStringKeys.ColumnCopies);

        public string SourcesName => T(BarcodeLabelsPrintStringKeys.SourcesName);

        public string GoodsHeading => T(BarcodeLabelsPrintStringKeys.GoodsHeading);

        public string GoodsLine => T(BarcodeLabelsPrintStringKeys.GoodsLine);

        public string CountHeading => T(BarcodeLabelsPrintStringKeys.CountHeading);

        public string ByHeading => T(BarcodeLabelsPrintStringKeys.ByHeading);

        public string ChooseCategory => T(BarcodeLabelsPrintStringKeys.ChooseCategory);

        public string ChooseSupplier => T(BarcodeLabelsPrintStringKeys.ChooseSupplier);

        public string ChooseCategoryName => T(BarcodeLabelsPrintStringKeys.ChooseCategoryName);

        public string ChooseSupplierName => T(BarcodeLabelsPrintStringKeys.ChooseSupplierName);

        public string SourcesNone => T(BarcodeLabelsPrintStringKeys.SourcesNone);

        public string PrintOnLabel => T(BarcodeLabelsPrintStringKeys.PrintOn);

        public string OutputLabelPrinterLabel => T(BarcodeLabelsPrintStringKeys.OutputLabelPrinter);

        public string OutputA4Label => T(BarcodeLabelsPrintStringKeys.OutputA4);

        public string OutputName => T(BarcodeLabelsPrintStringKeys.OutputName);

        public string NoPrinterNote => T(BarcodeLabelsPrintStringKeys.NoPrinterNote);

        public string NoPrinterLink => T(BarcodeLabelsPrintStringKeys.NoPrinterLink);

        public string DesignLabel => T(BarcodeLabelsPrintStringKeys.DesignLabel);

        public string DesignName => T(BarcodeLabelsPrintStringKeys.DesignName);

        public string DesignEditLabel => T(BarcodeLabelsPrintStringKeys.DesignEdit);

        public string DesignNone => T(BarcodeLabelsPrintStringKeys.DesignNone);

        /// <summary>
        /// True when there are no designs to choose, so the no-design note can be shown.
        /// </summary>
        public bool HasNoDesign => DesignChoices.Count == 0;

        public string PaperLabel => T(BarcodeLabelsPrintStringKeys.PaperLabel);

        public string PaperPreCutLabel => T(BarcodeLabelsPrintStringKeys.PaperPreCut);

        public string PaperPlainLabel => T(BarcodeLabelsPrintStringKeys.PaperPlain);

        public string PaperName => T(BarcodeLabelsPrintStringKeys.PaperName);

        public string PackLabel => T(BarcodeLabelsPrintStringKeys.PackLabel);

        public string PackName => T(BarcodeLabelsPrintStringKeys.PackName);
    }
}
