namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The first-run access flow's keys.
/// </summary>
public static class AccessFinishingStringKeys
{
    /// <summary>The stage list's heading for a fresh install.</summary>
    public static readonly ResourceKey Heading = ResourceKey.For("access.finishing.heading");

    /// <summary>The stage list's heading when a returning owner was detected.</summary>
    public static readonly ResourceKey HeadingReturning = ResourceKey.For("access.finishing.heading_returning");

    /// <summary>The account step's label in the stage list.</summary>
    public static readonly ResourceKey StageAccount = ResourceKey.For("access.finishing.stage.account");

    /// <summary>The trial step's label in the stage list.</summary>
    public static readonly ResourceKey StageTrial = ResourceKey.For("access.finishing.stage.trial");

    /// <summary>The adding step's label in the stage list.</summary>
    public static readonly ResourceKey StageAdding = ResourceKey.For("access.finishing.stage.adding");

    /// <summary>The continuing step's label in the stage list.</summary>
    public static readonly ResourceKey StageContinuing = ResourceKey.For("access.finishing.stage.continuing");

    /// <summary>The preparing step's label in the stage list.</summary>
    public static readonly ResourceKey StagePreparing = ResourceKey.For("access.finishing.stage.preparing");

    /// <summary>The heading above the choose-or-set-up-by-phone panel.</summary>
    public static readonly ResourceKey UnreachableHeading = ResourceKey.For("access.finishing.unreachable.heading");

    /// <summary>The plain-language lede on that panel.</summary>
    public static readonly ResourceKey UnreachableLede = ResourceKey.For("access.finishing.unreachable.lede");

    /// <summary>The line shown while it retries on its own.</summary>
    public static readonly ResourceKey Trying = ResourceKey.For("access.finishing.trying");

    /// <summary>The manual hand-off's label.</summary>
    public static readonly ResourceKey SetUpByPhone = ResourceKey.For("access.finishing.set_up_by_phone");

    /// <summary>The still-stuck line next to the hand-off.</summary>
    public static readonly ResourceKey StillStuck = ResourceKey.For("access.finishing.still_stuck");

    /// <summary>The support message handed over.</summary>
    public static readonly ResourceKey SupportMessage = ResourceKey.For("access.finishing.support_message");

    /// <summary>The confirm-before-seeding panel's heading.</summary>
    public static readonly ResourceKey ConfirmHeading = ResourceKey.For("access.finishing.confirm.heading");

    /// <summary>The confirm-before-seeding panel's lede.</summary>
    public static readonly ResourceKey ConfirmLede = ResourceKey.For("access.finishing.confirm.lede");

    /// <summary>The confirm-before-seeding panel's proceed action.</summary>
    public static readonly ResourceKey ConfirmAction = ResourceKey.For("access.finishing.confirm.action");

    /// <summary>The heading over the plain <c>OnHold</c> message.</summary>
    public static readonly ResourceKey OnHoldHeading = ResourceKey.For("access.finishing.on_hold.heading");

    /// <summary>The lede over the plain <c>OnHold</c> message.</summary>
    public static readonly ResourceKey OnHoldLede = ResourceKey.For("access.finishing.on_hold.lede");

    /// <summary>The refusal panel's heading.</summary>
    public static readonly ResourceKey RefusedHeading = ResourceKey.For("access.finishing.refused.heading");

    /// <summary>The refusal panel's line when the computer's clock is far off.</summary>
    public static readonly ResourceKey RefusedClock = ResourceKey.For("access.finishing.refused.clock");

    /// <summary>The refusal panel's line when the account has been revoked.</summary>
    public static readonly ResourceKey RefusedRevoked = ResourceKey.For("access.finishing.refused.revoked");

    /// <summary>The refusal panel's line when the shop is too old a copy to start.</summary>
    public static readonly ResourceKey RefusedUpdate = ResourceKey.For("access.finishing.refused.update");

    /// <summary>The refusal panel's generic lede when none of the specific reasons applies.</summary>
    public static readonly ResourceKey RefusedOther = ResourceKey.For("access.finishing.refused.other");

    /// <summary>The refusal panel's line when the catalogue itself cannot be seeded.</summary>
    public static readonly ResourceKey RefusedSeed = ResourceKey.For("access.finishing.refused.seed");

    /// <summary>The panel's field-level refusal fallback.</summary>
    public static readonly ResourceKey FieldRefused = ResourceKey.For("access.finishing.field_refused");

    /// <summary>The heading on the block shown when earlier program releases' data is found.</summary>
    public static readonly ResourceKey ForeignHeading = ResourceKey.For("access.foreign_data.heading");

    /// <summary>The body saying the old data cannot be opened.</summary>
    public static readonly ResourceKey ForeignBody = ResourceKey.For("access.foreign_data.body");

    /// <summary>The note under that body.</summary>
    public static readonly ResourceKey ForeignNote = ResourceKey.For("access.foreign_data.note");

    /// <summary>The heading on the ready panel.</summary>
    public static readonly ResourceKey ReadyHeading = ResourceKey.For("access.ready.heading");

    /// <summary>The ready panel's line explaining the trial.</summary>
    public static readonly ResourceKey ReadyTrial = ResourceKey.For("access.ready.trial");

    /// <summary>The ready panel's warning when there is no backup yet.</summary>
    public static readonly ResourceKey ReadyNoBackup = ResourceKey.For("access.ready.no_backup");

    /// <summary>The ready panel's start button.</summary>
    public static readonly ResourceKey StartSelling = ResourceKey.For("access.ready.start_selling");

    /// <summary>The ready panel's setup summary's Set-for line.</summary>
    public static readonly ResourceKey ReadySetFor = ResourceKey.For("access.ready.set_for");

    /// <summary>The ready panel's setup summary's tax line when tax is charged.</summary>
    public static readonly ResourceKey ReadySetTax = ResourceKey.For("access.ready.set_tax");

    /// <summary>The ready panel's setup summary's tax line when tax is not charged.</summary>
    public static readonly ResourceKey ReadySetTaxNone = ResourceKey.For("access.ready.set_tax_none");

    /// <summary>The ready panel's setup summary's receipt-size line.</summary>
    public static readonly ResourceKey ReadySetReceipts = ResourceKey.For("access.ready.set_receipts");

    /// <summary>The receipt-size line's value when a receipt printer is set up.</summary>
    public static readonly ResourceKey ReadySetReceiptsValue = ResourceKey.For("access.ready.set_receipts_value");

    /// <summary>The ready panel's setup summary's payments line.</summary>
    public static readonly ResourceKey ReadySetPayment = ResourceKey.For("access.ready.set_payment");

    /// <summary>The payments line's value when only cash is offered.</summary>
    public static readonly ResourceKey ReadySetPaymentCash = ResourceKey.For("access.ready.set_payment_cash");

    /// <summary>The payments line's value when cash plus other methods are on.</summary>
    public static readonly ResourceKey ReadySetPaymentValue = ResourceKey.For("access.ready.set_payment_value");

    /// <summary>The closing line under the setup summary.</summary>
    public static readonly ResourceKey ReadySetFoot = ResourceKey.For("access.ready.set_foot");

    /// <summary>The ready panel's next-time card heading.</summary>
    public static readonly ResourceKey ReadyNextHeading = ResourceKey.For("access.ready.next_heading");

    /// <summary>The card's sub-line describing its choices.</summary>
    public static readonly ResourceKey ReadyNextSub = ResourceKey.For("access.ready.next_sub");

    /// <summary>Label for the key that moves the selection to the choice above.</summary>
    public static readonly ResourceKey ReadyKeyUp = ResourceKey.For("access.ready.key_up");

    /// <summary>Label for the key that moves the selection to the choice below.</summary>
    public static readonly ResourceKey ReadyKeyDown = ResourceKey.For("access.ready.key_down");

    /// <summary>The sentence before the go action.</summary>
    public static readonly ResourceKey ReadyNextChoose = ResourceKey.For("access.ready.next_choose");

    /// <summary>The lead of the go action.</summary>
    public static readonly ResourceKey ReadyNextOpen = ResourceKey.For("access.ready.next_open");

    /// <summary>The first choice's label.</summary>
    public static readonly ResourceKey ReadyNextProducts = ResourceKey.For("access.ready.next_products");

    /// <summary>The first choice's detail line.</summary>
    public static readonly ResourceKey ReadyNextProductsLine = ResourceKey.For("access.ready.next_products_line");

    /// <summary>The printer choice's detail line.</summary>
    public static readonly ResourceKey ReadyNextPrinterLine = ResourceKey.For("access.ready.next_printer_line");

    /// <summary>The payment choice's detail line.</summary>
    public static readonly ResourceKey ReadyNextPaymentLine = ResourceKey.For("access.ready.next_payment_line");

    /// <summary>The staff choice's detail line.</summary>
    public static readonly ResourceKey ReadyNextStaffLine = ResourceKey.For("access.ready.next_staff_line");

    /// <summary>Word for a checklist item that is done.</summary>
    public static readonly ResourceKey ReadyChecklistDone = ResourceKey.For("access.ready.checklist_done");

    /// <summary>Word for a checklist item still to do.</summary>
    public static readonly ResourceKey ReadyChecklistToDo = ResourceKey.For("access.ready.checklist_to_do");

    /// <summary>The products item's formal name in the checklist.</summary>
    public static readonly ResourceKey ReadyChecklistProducts = ResourceKey.For("access.ready.checklist_products");

    /// <summary>The printer item's formal name in the checklist.</summary>
    public static readonly ResourceKey ReadyChecklistPrinter = ResourceKey.For("access.ready.checklist_printer");

    /// <summary>The printer item's formal name in the checklist, when receipts are PDFs.</summary>
    public static readonly ResourceKey ReadyChecklistPrinterPdf = ResourceKey.For("access.ready.checklist_printer_pdf");

    /// <summary>The payment methods item's formal name in the checklist.</summary>
    public static readonly ResourceKey ReadyChecklistPaymentMethods = ResourceKey.For("access.ready.checklist_payment_methods");

    /// <summary>The staff item's formal name in the checklist.</summary>
    public static readonly ResourceKey ReadyChecklistStaff = ResourceKey.For("access.ready.checklist_staff");

    /// <summary>The staff item's "just you" value in the checklist.</summary>
    public static readonly ResourceKey ReadyChecklistStaffAlone = ResourceKey.For("access.ready.checklist_staff_alone");
}
