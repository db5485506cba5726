using TalroVia.Application.Printing;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// What the bar's printing collaborator prints to: the business block, the print policy, the settled
/// configuration values the receipt's rows are laid out in (the formatters), and the resource
/// languages headings and lines are read in.
/// </summary>
public readonly record struct ReceiptComposition(
    string BusinessName, string BusinessReference, PrintPolicy Policy, Money Threshold,
    IValueFormatter Formats, DocumentLanguages Languages,
    MonochromeBitmap? Logo = null, bool ShowsBatch = false, bool SpellsTotal = false,
    // The printed letterhead's second and third lines. Empty until the shop has filled them in,
    // which the block's writer reads as "there is no such line", not as "there is a blank line there".
    string BusinessAddress = "", string BusinessPhone = "",
    // How the layout is laid out. Null is the default skin: a call site that sets no styling
    // prints the same layout it always did.
    ReceiptStyling? Styling = null,
    // How many copies of the receipt print.
    int Copies = 1);
