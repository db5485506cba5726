using System.Buffers;
using System.Collections.ObjectModel;
using TalroVia.Application.Printing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Adapters.Hardware.Layout;

/// <summary>
/// Lays out the printer-independent receipt in columns. Works out where every
/// line breaks and what is drawn in each one, and what the driver does not have
/// to compute. Contains no ESC/POS and no printer protocol of any kind; the
/// driver only ever receives finished lines of text.
/// </summary>
public static class ReceiptLayout
{
    /// <summary>
    /// Turns the document into the lines the driver prints. When the document
    /// carries a text painter, every line of text is handed to it and replaced
    /// by the bitmap it returns.
    /// </summary>
    public static IReadOnlyList<LaidOutLine> Compose(ReceiptDocument document, PrinterProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);

        Pass pass = new(document, profile);
        // The marker banner always comes before every element.
        pass.Marker();
        foreach (ReceiptElement element in document.Elements)
        {
            pass.Element(element);
        }

        // Any table or frame left open by the elements is closed here, before the permanent line.
        pass.PermanentLine();
        return new ReadOnlyCollection<LaidOutLine>(
            document.TextPainter is { } painter ? Paint(pass.Lines, painter, profile.CharactersPerLine) : pass.Lines);
    }

    /// <summary>
    /// Hands every line of text to the painter and replaces it with the image it
    /// returns. A line set at a larger scale has its image enlarged to match.
    /// </summary>
    private static List<LaidOutLine> Paint(List<LaidOutLine> lines, ReceiptTextPainter painter, int columns)
    {
        List<LaidOutLine> drawn = new(lines.Count);
        foreach (LaidOutLine line in lines)
        {
            /* Box drawing is not text to paint, and blank lines, images and
               barcodes have nothing to draw. */
            if (line.Image is not null || line.BarcodeValue is not null
                || line.Text.Trim().Length == 0 || BoxDrawing.ContainsBox(line.Text))
            {
                drawn.Add(line);
                continue;
            }

            // The painter is told how many columns fit at the line's scale, so its bitmap matches
            // the wrapping done in Plain.
            MonochromeBitmap? image = painter(line.Text, line.Emphasis, line.Alignment,
                ReceiptTextSizes.ColumnsAt(columns, line.Scale));
            // A painter that returns null leaves the line as text. A painted line keeps its scale
            // by enlarging the image; its text and barcode fields are then unused.
            drawn.Add(image is null
                ? line
                : new LaidOutLine(string.Empty, ReceiptEmphasis.Normal, ReceiptAlignment.Left, null,
                    BarcodeSymbology.Code128, line.Scale > 1 ? image.Enlarged(line.Scale) : image));
        }
        return drawn;
    }

    /// <summary>The item's extra columns, wrapped. Lot first, then the details.</summary>
    private static List<string> Extras(ReceiptLineItem item, int room)
    {
        List<string> extras = [];
        string? lot = item.LotNumber;
        if (lot is { Length: > 0 })
        {
            extras.AddRange(Wrap(lot, room));
        }

        foreach (string detail in item.Details)
        {
            extras.AddRange(Wrap(detail, room));
        }

        return extras;
    }

    /// <summary>
    /// The lines the item's name takes, with its pack suffix attached when it
    /// has one.
    /// </summary>
    private static IReadOnlyList<string> NameLines(ReceiptLineItem item, int room, ReceiptNameMode mode)
    {
        string? pack = item.PackSuffix;
        return pack is { Length: > 0 }
            ? PackedNameLines(item, room, mode, pack)
            : ProductNameLines(item, room, mode);
    }

    private static IReadOnlyList<string> PackedNameLines(
        ReceiptLineItem item, int room, ReceiptNameMode mode, string pack)
    {
        // The pack takes its own length plus one separating space.
        int reserved = pack.Length + 1;
        return mode switch
        {
            ReceiptNameMode.Cut =>
                room - reserved >= 1
                    ? [(item.Name.Length <= room - reserved ? item.Name : item.Name[..(room - reserved)]) + " " + pack]
                    : [.. ProductNameLines(item, room, mode), .. Wrap(pack, room)],
            ReceiptNameMode.ShortReceiptName => AttachPack(Wrap(item.ShortName is { Length: > 0 } shortName ? shortName : item.Name, room), pack, room),
            ReceiptNameMode.Wrap => AttachPack(Wrap(item.Name, room), pack, room),
            _ =>
                item.Name.Length + reserved <= room
                    ? [item.Name + " " + pack]
                    : item.ShortName is { Length: > 0 } shortName && shortName.Length + reserved <= room
                        ? [shortName + " " + pack]
                        : AttachPack(ProductNameLines(item, room, mode), pack, room),
        };
    }

    /// <summary>
    /// Appends the pack to the last line the name takes, and wraps what will not
    /// fit the name's own column rather than running past the paper. A trailing
    /// empty line is replaced by the wrapped pack.
    /// </summary>
    private static IReadOnlyList<string> AttachPack(IReadOnlyList<string> name, string pack, int room)
    {
        string last = name[^1];
        // An empty last name line (an empty name wraps to one empty line) is dropped, so the pack
        // does not follow a blank line.
        if (last.Length == 0)
        {
            List<string> emptyFirst = [.. name.Take(name.Count - 1)];
            emptyFirst.AddRange(Wrap(pack, room));
            return emptyFirst;
        }

        // The pack joins the last name line only with a space between them and within room;
        // otherwise it starts on its own lines.
        if (last.Length + 1 + pack.Length <= room)
        {
            List<string> joined = [.. name.Take(name.Count - 1), last + " " + pack];
            return joined;
        }

        return [.. name, .. Wrap(pack, room)];
    }

    private static IReadOnlyList<string> ProductNameLines(ReceiptLineItem item, int room, ReceiptNameMode mode) =>
        mode switch
        {
            ReceiptNameMode.Cut => [item.Name.Length <= room ? item.Name : item.Name[..room]],
            ReceiptNameMode.ShortReceiptName => Wrap(item.ShortName is { Length: > 0 } shortName ? shortName : item.Name, room),
            ReceiptNameMode.Wrap => Wrap(item.Name, room),
            _ => Wrap(item.Name.Length <= room ? item.Name
                : item.ShortName is { Length: > 0 } shortName && shortName.Length <= room ? shortName : item.Name, room),
        };

    /// <summary>
    /// These directional format characters print nothing but count toward string length, so
    /// Printable strips them before padding to keep columns aligned.
    /// </summary>
    private static readonly SearchValues<char> DirectionalMarks = SearchValues.Create("\u200E\u200F\u202A\u202B\u202C\u202D\u202E\u2066\u2067\u2068\u2069");

    private sealed class Pass(ReceiptDocument document, PrinterProfile profile)
    {
        public List<LaidOutLine> Lines { get; } = [];

        private readonly int width = profile.CharactersPerLine;
        private readonly ReceiptStyle style = document.Style;
        private bool boxOpen;
        private bool tableOpen;
        private int widestFigure = -1;
        private (int Name, int Quantity, int Price, int Tax, int Discount, int Amount) taxColumns;

        // The widths of the items table's name, quantity and figure cells inside the frame.
        private int Inner => width - 2;
        private int QuantityColumn => width < 48 ? 5 : 7;
        /// <summary>
        /// The figure cell keeps one trailing space before its border, so it must be one wider than
        /// the widest amount.
        /// </summary>
        private int AmountColumn => Math.Max(width >= 48 ? 12 : 10, WidestFigure + 1);
        /// <summary>
        /// The widest amount is computed once and cached, with -1 meaning not yet computed. With no
        /// line items, DefaultIfEmpty makes it 0.
        /// </summary>
        private int WidestFigure => widestFigure < 0
            ? widestFigure = document.Elements.OfType<ReceiptLineItem>().Select(item => item.Amount.Length).DefaultIfEmpty().Max()
            : widestFigure;
        /// <summary>
        /// The name cell gets what the quantity and figure cells and the two inner separators
        /// leave. For example, at width 42: Inner 40, quantity 5, figure 10, so the name gets 23.
        /// </summary>
        private int NameColumn => Inner - QuantityColumn - AmountColumn - 2;

        public void Marker()
        {
            if (document.Marker is not { } marker)
            {
                return;
            }

            /* The banner first, then its attribution wrapped and centred under
               it, closed by a rule of `=`. */
            Lines.Add(new(Centre(marker.BannerText, width), ReceiptEmphasis.Bold, ReceiptAlignment.Centre));
            Lines.AddRange(Wrap(marker.AttributionText, width)
                .Select(text => new LaidOutLine(Centre(text, width), ReceiptEmphasis.Normal, ReceiptAlignment.Centre)));
            Lines.Add(new(new string('=', width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
        }

        public void PermanentLine()
        {
            /* The open table and frame are closed first; then one blank line and
               the permanent line itself, either as an image or as centred text. */
            CloseTable();
            // A frame with no matching FrameEnd still gets its bottom edge.
            if (boxOpen)
            {
                Edge('└', '─', '┘');
                boxOpen = false;
            }

            /* The permanent line is printed only when the document carries a
               support line. */
            if (!document.CarriesSupportLine || document.PermanentLine is not { } line)
            {
                return;
            }

            Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            if (line.Image is { } previewImage)
            {
                Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, ReceiptAlignment.Centre, Image: previewImage));
                return;
            }

            Lines.AddRange(Wrap(line.Text, width)
                .Select(part => new LaidOutLine(Centre(part, width), ReceiptEmphasis.Normal, ReceiptAlignment.Centre)));
        }

        public void Element(ReceiptElement element)
        {
            // Only the box-bordered style draws frames; in every other style all elements go to
            // Plain.
            if (style is ReceiptStyle.Boxed && Boxed(element))
            {
                return;
            }

            Plain(element);
        }

        private void Edge(char left, char fill, char right)
            => Lines.Add(new(left + new string(fill, width - 2) + right,
                ReceiptEmphasis.Normal, ReceiptAlignment.Left));

        private void Row(string content, ReceiptEmphasis emphasis)
        {
            // Content is cut or padded to exactly Inner, so the right border always lands in the
            // last column.
            string fit = content.Length >= Inner ? content[..Inner] : content.PadRight(Inner);
            Lines.Add(new('│' + fit + '│', emphasis, ReceiptAlignment.Left));
        }

        /// <summary>
        /// A table border: `left`, then `first` before the quantity column, `second`
        /// before the figure column and `right`.
        /// </summary>
        private string TableEdge(char left, char first, char second, char right) =>
            string.Concat(left, new string('─', NameColumn), first, new string('─', QuantityColumn),
                second, new string('─', AmountColumn), right);

        private void Cell(string name, string quantity, string amount, ReceiptEmphasis emphasis)
        {
            // The name is indented by one space; anything past the column is cut, so long names
            // lose their tail.
            string nameCell = (" " + name).PadRight(NameColumn);
            if (nameCell.Length > NameColumn)
            {
                nameCell = nameCell[..NameColumn];
            }

            string quantityCell = Centre(quantity, QuantityColumn).PadRight(QuantityColumn);
            if (quantityCell.Length > QuantityColumn)
            {
                quantityCell = quantityCell[..QuantityColumn];
            }

            // Amounts are right-aligned in one less than the column, leaving a space before the
            // border; amounts too wide are cut from the right.
            string amountCell = amount.Length >= AmountColumn - 1 ? amount[..(AmountColumn - 1)] : amount.PadLeft(AmountColumn - 1);
            Lines.Add(new('│' + nameCell + '│' + quantityCell + '│' + amountCell + " │", emphasis, ReceiptAlignment.Left));
        }

        private void CloseTable()
        {
            if (!tableOpen)
            {
                return;
            }

            Lines.Add(new(TableEdge('├', '┴', '┴', '┤'), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            tableOpen = false;
        }

        private void OpenTable()
        {
            // Right under the frame's top edge the columns open on that edge, leaving no empty band.
            LaidOutLine edge = new(TableEdge('├', '┬', '┬', '┤'), ReceiptEmphasis.Normal, ReceiptAlignment.Left);
            if (Lines.Count > 0 && Lines[^1].Text == '┌' + new string('─', width - 2) + '┐')
            {
                Lines[^1] = edge with { Text = TableEdge('┌', '┬', '┬', '┐') };
            }
            else
            {
                Lines.Add(edge);
            }

            tableOpen = true;
        }

        /// <summary>Draws the element inside the frame and tells whether it did.</summary>
        private bool Boxed(ReceiptElement element)
        {
            if (element is ReceiptRule { Kind: ReceiptRuleKind.BoxTop })
            {
                // Opening a frame ends any table, so a table never spans two frames.
                CloseTable();
                Edge('┌', '─', '┐');
                boxOpen = true;
                return true;
            }

            if (element is ReceiptRule { Kind: ReceiptRuleKind.BoxBottom })
            {
                // A FrameEnd with no open frame draws nothing but is still consumed; an open table's
                // columns close on the frame's bottom edge itself.
                if (boxOpen && tableOpen)
                {
                    Lines.Add(new(TableEdge('└', '┴', '┴', '┘'), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
                }
                else if (boxOpen)
                {
                    Edge('└', '─', '┘');
                }

                boxOpen = false;
                tableOpen = false;
                return true;
            }

            // Outside a frame, even in the boxed style, elements are drawn plainly.
            if (!boxOpen)
            {
                return false;
            }

            if (element is ReceiptItemsHeader header)
            {
                // Each header starts a fresh table with its own top edge.
                CloseTable();
                OpenTable();
                Cell(header.Item, header.Quantity, header.Amount, ReceiptEmphasis.Bold);
                return true;
            }

            if (element is ReceiptLineItem item)
            {
                // Items with no header before them, or after an item's barcode, open the columns
                // with their own top edge.
                bool opens = !tableOpen;
                if (opens)
                {
                    OpenTable();
                }

                BoxedItem(item, opens);
                return true;
            }

            if (element is ReceiptBarcode barcode)
            {
                // An item's barcode stays in its item's row, across the columns, which end above it.
                tableOpen = false;
                BoxedBarcode(barcode);
                return true;
            }

            /* Every other element ends the table; what the frame cannot hold
               falls through to `Plain`. */
            CloseTable();
            if (element is ReceiptText text)
            {
                // Wrapping at Inner - 2 leaves a one-column margin on each side inside the frame.
                foreach (string part in Wrap(Printable(text.Text), Inner - 2))
                {
                    string body = text.Alignment switch
                    {
                        ReceiptAlignment.Centre => Centre(part, Inner),
                        ReceiptAlignment.Right => part.PadLeft(Inner - 1),
                        _ => " " + part,
                    };

                    Row(body, text.Emphasis);
                }

                return true;
            }

            if (element is ReceiptRule rule)
            {
                // An '=' rule becomes a double-line divider; any other character becomes a
                // single-line divider.
                Edge(rule.Character == '=' ? '╞' : '├', rule.Character == '=' ? '═' : '─', rule.Character == '=' ? '╡' : '┤');
                return true;
            }

            // Blank lines are dropped inside a frame.
            if (element is ReceiptBlank)
            {
                return true;
            }

            if (element is ReceiptStamp stamp)
            {
                BoxedStamp(stamp.Text);
                return true;
            }

            if (element is ReceiptAmountRow amountRow)
            {
                Row(" " + AmountLine(Printable(amountRow.Label), Printable(amountRow.Figure), Inner - 2), amountRow.Emphasis);
                return true;
            }

            if (element is ReceiptImage boxedImage)
            {
                Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, boxedImage.Alignment,
                    Image: BoxedImage.Frame(boxedImage.Bitmap, width, ReceiptRaster.DotsAcross(profile.Width), boxedImage.Alignment)));
                return true;
            }

            // Elements the frame cannot hold return false and are drawn by Plain, which throws for
            // kinds it does not know.
            return false;
        }

        private static string Stamped(string text, int room)
        {
            string spaced = string.Join(' ', text.Trim().ToUpperInvariant().Select(character => character.ToString()));
            // Letter-spacing doubles the length roughly, so text that would not fit spaced is
            // printed unspaced instead.
            return spaced.Length > room ? text.Trim().ToUpperInvariant() : spaced;
        }

        private void PlainStamp(string text)
        {
            int interior = width - 2;
            Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            Lines.Add(new('┏' + new string('━', interior) + '┓', ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            // Centre returns text longer than the room unchanged, so the slice cuts it back to the
            // interior width.
            Lines.Add(new('┃' + Centre(Stamped(text, interior), interior)[..interior] + '┃', ReceiptEmphasis.Bold, ReceiptAlignment.Left));
            Lines.Add(new('┗' + new string('━', interior) + '┛', ReceiptEmphasis.Normal, ReceiptAlignment.Left));
        }

        private void BoxedStamp(string text)
        {
            // Four columns are left for the leading space, the two stamp borders and the row's own
            // padding.
            int upper = Inner - 4;
            Row(" ┏" + new string('━', upper) + "┓", ReceiptEmphasis.Normal);
            Row(" ┃" + Centre(Stamped(text, upper), upper)[..upper] + "┃", ReceiptEmphasis.Bold);
            Row(" ┗" + new string('━', upper) + "┛", ReceiptEmphasis.Normal);
        }

        private void BoxedItem(ReceiptLineItem item, bool opened)
        {
            if (!opened)
            {
                Lines.Add(new(TableEdge('├', '┼', '┼', '┤'), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            // Two columns less than the cell leave room for the name's leading space and a margin.
            IReadOnlyList<string> nameParts = NameLines(item, NameColumn - 2, document.NameMode);
            for (int part = 0; part < nameParts.Count; part++)
            {
                Cell(nameParts[part], part == 0 ? item.Quantity : string.Empty,
                    part == 0 ? item.Amount : string.Empty, ReceiptEmphasis.Normal);
            }

            // Extras get two more columns of indent than the name.
            foreach (string extra in Extras(item, NameColumn - 4))
            {
                Cell("  " + extra, string.Empty, string.Empty, ReceiptEmphasis.Normal);
            }
        }

        /// <summary>
        /// The bars as a picture between the frame's side walls, two dots a module and 48 high as
        /// the printer draws them, with the value under them; bars too wide for the walls are left
        /// out, never squeezed.
        /// </summary>
        private void BoxedBarcode(ReceiptBarcode barcode)
        {
            bool[]? modules = barcode.Symbology == BarcodeSymbology.Ean13
                ? BarcodeGenerator.IsValidEan13(barcode.Value) ? BarcodeModules.Ean13(barcode.Value) : null
                : BarcodeModules.CanEncodeCode128(barcode.Value) ? BarcodeModules.Code128(barcode.Value) : null;
            int dots = ReceiptRaster.DotsAcross(profile.Width);
            if (modules is not null && (modules.Length + 20) * 2 <= dots / width * Inner)
            {
                int stride = (modules.Length * 2 + 7) / 8;
                byte[] rows = new byte[stride * 48];
                for (int x = 0; x < modules.Length * 2; x++)
                {
                    for (int y = 0; modules[x / 2] && y < 48; y++)
                    {
                        rows[(y * stride) + (x / 8)] |= (byte)(0x80 >> (x % 8));
                    }
                }

                // Set from the left like the frame's rows; its text names the walls the picture carries,
                // for a drawing that lays it against the text.
                Lines.Add(new('│' + new string(' ', Inner) + '│', ReceiptEmphasis.Normal, ReceiptAlignment.Left, Image: BoxedImage.Frame(
                    new MonochromeBitmap(modules.Length * 2, 48, rows), width, dots, ReceiptAlignment.Centre)));
            }

            Row(Centre(Printable(barcode.Value), Inner), ReceiptEmphasis.Normal);
        }

        private void Plain(ReceiptElement element)
        {
            switch (element)
            {
                // Scaled text has fewer columns per line, so it is wrapped and aligned within the
                // columns that fit at its effective size.
                case ReceiptText wide when ReceiptTextSizes.Effective(wide.Scale, width) > 1:
                {
                    int size = ReceiptTextSizes.Effective(wide.Scale, width);
                    int room = ReceiptTextSizes.ColumnsAt(width, size);
                    Lines.AddRange(Wrap(Printable(wide.Text), room)
                        .Select(part => new LaidOutLine(Align(part, room, wide.Alignment), wide.Emphasis, wide.Alignment, Scale: size)));
                    break;
                }

                case ReceiptText text:
                    Lines.AddRange(Wrap(Printable(text.Text), width)
                        .Select(part => new LaidOutLine(Align(part, width, text.Alignment), text.Emphasis, text.Alignment)));
                    break;

                // In styles without frames, frame markers draw nothing.
                case ReceiptRule rule when rule.Kind is ReceiptRuleKind.BoxTop or ReceiptRuleKind.BoxBottom:
                    break;

                case ReceiptRule rule:
                    // A dashed rule ignores the rule's character.
                    Lines.Add(new(rule.Kind == ReceiptRuleKind.Dashed ? Dashed(width) : new string(rule.Character, width),
                        ReceiptEmphasis.Normal, ReceiptAlignment.Left));
                    break;

                case ReceiptBlank blank:
                    for (int line = 0; line < blank.Lines; line++)
                    {
                        Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, ReceiptAlignment.Left));
                    }

                    break;

                case ReceiptStamp stamp:
                    PlainStamp(stamp.Text);
                    break;

                case ReceiptAmountRow amounts:
                    Lines.Add(new(AmountLine(Printable(amounts.Label), Printable(amounts.Figure), width), amounts.Emphasis, ReceiptAlignment.Left));
                    break;

                case ReceiptItemsHeader { Price: not null } columnHeader:
                    /* The tax, discount and line-total columns sit under rows
                       that show them, so the header names them too; a layout
                       that leaves the columns out keeps the plain item/total
                       header. */
                    Lines.Add(new(TaxColumnRow(Printable(columnHeader.Item), Printable(columnHeader.Quantity),
                        Printable(columnHeader.Price), Printable(columnHeader.Tax ?? string.Empty),
                        Printable(columnHeader.Discount ?? string.Empty), Printable(columnHeader.Amount)),
                        ReceiptEmphasis.Bold, ReceiptAlignment.Left));
                    break;

                case ReceiptItemsHeader header:
                    Lines.Add(new(AmountLine(Printable(header.Item), Printable(header.Amount), width), ReceiptEmphasis.Bold, ReceiptAlignment.Left));
                    break;

                case ReceiptLineItem item:
                    Lines.AddRange(style switch
                    {
                        ReceiptStyle.Minimal => MinimalItem(item),
                        ReceiptStyle.Compact => CompactItem(item),
                        ReceiptStyle.TaxColumn => TaxColumnItem(item),
                        _ when item.Discount is not null => TaxColumnItem(item),
                        _ => LineItem(item, width, document.NameMode),
                    });
                    break;

                case ReceiptBarcode barcode:
                    Lines.Add(new(Centre(barcode.Value, width), ReceiptEmphasis.Normal, ReceiptAlignment.Centre,
                        barcode.Value, barcode.Symbology));
                    break;

                case ReceiptQr qr:
                    AddQr(qr);
                    break;

                case ReceiptImage image:
                    Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, image.Alignment, Image: image.Bitmap));
                    break;

                default:
                    /* An element kind nothing above knows how to draw would be
                       silently skipped, dropping content from the receipt with
                       no trace. Failing here names the kind that needs a
                       renderer, instead of surfacing later as a missing line. */
                    throw new ArgumentException(FormattableString.Invariant(
                        $"'{element.GetType().Name}' is a receipt element no renderer knows how to lay out. Dropping it would remove content from a receipt with nothing to indicate anything was removed."),
                        nameof(element));
            }
        }

        private void AddQr(ReceiptQr qr)
        {
            /* Smaller modules on compact receipts and for small codes. A payload
               that cannot be drawn as a code is printed as text instead. */
            MonochromeBitmap? image = ReceiptQrRaster.Render(qr.Payload, ReceiptRaster.DotsAcross(profile.Width),
                style is ReceiptStyle.Compact || qr.Small ? 3 : 5);
            // A payload that cannot be rendered is printed as wrapped, centred text and gets no
            // caption.
            if (image is null)
            {
                foreach (string part in Wrap(qr.Payload, width))
                {
                    Lines.Add(new(Centre(part, width), ReceiptEmphasis.Normal, ReceiptAlignment.Centre));
                }

                return;
            }

            Lines.Add(new(string.Empty, ReceiptEmphasis.Normal, ReceiptAlignment.Centre, Image: image));
            if (qr.Caption is { Length: > 0 } caption)
            {
                foreach (string part in Wrap(Printable(caption), width))
                {
                    Lines.Add(new(Centre(part, width), ReceiptEmphasis.Normal, ReceiptAlignment.Centre));
                }
            }
        }

        private List<LaidOutLine> MinimalItem(ReceiptLineItem item)
        {
            List<LaidOutLine> part = [];

            /* The name column takes whatever the quantity and the amount leave,
               with a floor of eight columns. */
            string lead = item.Quantity + " x ";
            // At width 32 with "2 x " and an amount of "12.50", the name gets 32-5-1-4 = 22. When
            // the floor of eight wins, AmountLine cuts the label so the amount still ends at the
            // right edge.
            int nameRoom = Math.Max(8, width - item.Amount.Length - 1 - lead.Length);
            IReadOnlyList<string> nameParts = NameLines(item, nameRoom, document.NameMode);
            for (int index = 0; index < nameParts.Count; index++)
            {
                // Continuation name lines are indented by four and carry no figures.
                part.Add(new(index == 0 ? AmountLine(lead + nameParts[index], item.Amount, width) : ("    " + nameParts[index]).PadRight(width),
                    ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            foreach (string extra in Extras(item, width - 4))
            {
                part.Add(new(("    " + extra).PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            return part;
        }

        /// <summary>
        /// The widths of the columns a tax-and-discount receipt walks down — name,
        /// quantity, price, tax, discount and line total. Each figure column is as
        /// wide as its widest value on the receipt; the price column appears only
        /// on wide paper, the tax and discount columns only when some item carries
        /// them. The name column takes whatever is left, with a floor of eight.
        /// </summary>
        private (int Name, int Quantity, int Price, int Tax, int Discount, int Amount) TaxColumnWidths()
        {
            // Name is always at least eight once computed, so a positive Name marks the cached
            // widths as valid; they are worked out from the whole document only once.
            if (taxColumns.Name > 0)
            {
                return taxColumns;
            }

            bool price = width >= 48;
            bool tax = false;
            bool discount = false;
            int quantity = 4;
            int unitPrice = 8;
            int percentage = 5;
            int saved = 4;
            int amount = 9;
            foreach (ReceiptLineItem item in document.Elements.OfType<ReceiptLineItem>())
            {
                quantity = Math.Max(quantity, item.Quantity.Length);
                unitPrice = Math.Max(unitPrice, item.UnitPrice.Length);
                amount = Math.Max(amount, item.Amount.Length);
                if (item.TaxPercent is not null)
                {
                    tax = true;
                    percentage = Math.Max(percentage, item.TaxPercent.Length);
                }

                if (item.Discount is not null)
                {
                    discount = true;
                    saved = Math.Max(saved, item.Discount.Length);
                }
            }

            /* The header's discount caption widens the discount column too, so
               the figures right-align under it. */
            if (document.Elements.OfType<ReceiptItemsHeader>().FirstOrDefault() is { Discount: { } caption })
            {
                saved = Math.Max(saved, Printable(caption).Length);
            }

            // Each column after the name costs its width plus one separating space. At width 32
            // with only quantity and amount, 4+1+9+1 = 15, leaving a name of 17, and a row of
            // 17+1+4+1+9 = 32.
            int columns = quantity + 1 + (price ? unitPrice + 1 : 0) + (tax ? percentage + 1 : 0) + (discount ? saved + 1 : 0) + amount + 1;
            // The eight-column floor can make a row wider than the paper when the figure columns
            // are wide.
            taxColumns = (Math.Max(8, width - columns), quantity, price ? unitPrice : 0, tax ? percentage : 0,
                discount ? saved : 0, amount);
            return taxColumns;
        }

        private string TaxColumnRow(string name, string quantity, string price, string tax, string discount, string amount)
        {
            (int nameWidth, int quantityWidth, int priceWidth, int taxWidth, int discountWidth, int amountWidth) = TaxColumnWidths();

            return name.PadRight(nameWidth) + ' '
                + quantity.PadLeft(quantityWidth)
                + (priceWidth > 0 ? ' ' + price.PadLeft(priceWidth) : string.Empty)
                + (taxWidth > 0 ? ' ' + tax.PadLeft(taxWidth) : string.Empty)
                + (discountWidth > 0 ? ' ' + discount.PadLeft(discountWidth) : string.Empty)
                + ' ' + amount.PadLeft(amountWidth);
        }

        /// <summary>
        /// A sale in tax columns: the first name line carries every figure;
        /// further name lines follow under it, then the extras, indented by two.
        /// </summary>
        private List<LaidOutLine> TaxColumnItem(ReceiptLineItem item)
        {
            List<LaidOutLine> part = [];
            int nameWidth = TaxColumnWidths().Name;
            IReadOnlyList<string> nameLines = NameLines(item, nameWidth, document.NameMode);
            part.Add(new(TaxColumnRow(nameLines[0], item.Quantity, item.UnitPrice, item.TaxPercent ?? string.Empty,
                item.Discount ?? string.Empty, item.Amount), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            for (int line = 1; line < nameLines.Count; line++)
            {
                // Continuation name lines are padded to the full width but carry no figures.
                part.Add(new(nameLines[line].PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            foreach (string extra in Extras(item, nameWidth - 2))
            {
                part.Add(new(("  " + extra).PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            return part;
        }

        private List<LaidOutLine> CompactItem(ReceiptLineItem item)
        {
            List<LaidOutLine> part = [];

            /* The unit price column is shown only on wide paper; each figure
               column is as wide as the widest figure on the receipt. */
            bool wide = width >= 48;
            int figureWidth = Math.Max(9, document.Elements.OfType<ReceiptLineItem>()
                .Select(each => Math.Max(each.Amount.Length, wide ? each.UnitPrice.Length : 0)).DefaultIfEmpty().Max());
            // A quantity longer than four columns still prints in full, so its extra length is
            // counted here.
            int quantityWidth = Math.Max(0, item.Quantity.Length - 4);
            // A compact row is the quantity padded to four, a space, the name, a space and the
            // amount, which is 6 plus the figure width, plus the unit price and a space on wide
            // paper. A quantity longer than four takes its excess from the name. At width 32 with
            // nine-wide figures the name gets 17.
            int nameRoom = Math.Max(8, (wide ? width - (6 + figureWidth + 1 + figureWidth) : width - (6 + figureWidth)) - quantityWidth);
            IReadOnlyList<string> nameParts = NameLines(item, nameRoom, document.NameMode);
            part.Add(new(item.Quantity.PadLeft(4) + ' ' + nameParts[0].PadRight(nameRoom) + (wide ? " " + item.UnitPrice.PadLeft(figureWidth) : string.Empty) + ' ' + item.Amount.PadLeft(figureWidth),
                ReceiptEmphasis.Normal, ReceiptAlignment.Left));

            for (int line = 1; line < nameParts.Count; line++)
            {
                part.Add(new((new string(' ', 5) + nameParts[line]).PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            foreach (string extra in Extras(item, width - 4 - 1))
            {
                part.Add(new((new string(' ', 5) + extra).PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));
            }

            return part;
        }
    }

    /// <summary>
    /// The default item layout: the name, then quantity times unit price against
    /// the amount, then the extras and the note, indented by two.
    /// </summary>
    private static List<LaidOutLine> LineItem(ReceiptLineItem item, int width, ReceiptNameMode mode)
    {
        List<LaidOutLine> lines = [];
        lines.AddRange(NameLines(item, width, mode).Select(part => new LaidOutLine(part.PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left)));

        // The quantity and unit price are indented by two under the name, with the amount at the
        // right edge.
        string left = "  " + item.Quantity + " x " + item.UnitPrice;
        lines.Add(new(AmountLine(left, item.Amount, width), ReceiptEmphasis.Normal, ReceiptAlignment.Left));

        lines.AddRange(Extras(item, width - 2)
            .Select(extra => new LaidOutLine(("  " + extra).PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left)));

        /* The line's own note, under the figure row it belongs to. */
        if (item.Note is { Length: > 0 } note)
        {
            lines.AddRange(Wrap(note, width - 2)
                .Select(line => new LaidOutLine(("  " + line).PadRight(width), ReceiptEmphasis.Normal, ReceiptAlignment.Left)));
        }

        return lines;
    }

    private static string Align(string text, int width, ReceiptAlignment alignment) => alignment switch
    {
        ReceiptAlignment.Centre => Centre(text, width),
        ReceiptAlignment.Right => text.Length >= width ? text : text.PadLeft(width),
        _ => text.Length >= width ? text : text.PadRight(width),
    };

    private static string Centre(string text, int width)
    {
        if (text.Length >= width)
        {
            return text;
        }

        // Odd leftover space goes to the right. For example, 3 characters in 10 columns get 3
        // spaces on the left and 4 on the right.
        int left = (width - text.Length) / 2;
        return (new string(' ', left) + text).PadRight(width);
    }

    /// <summary>A rule of alternating dashes and spaces, padded to the full width.</summary>
    private static string Dashed(int width) => string.Concat(Enumerable.Repeat("- ", width / 2)).PadRight(width);

    /// <summary>The label and its amount, spread between two edges of the line.</summary>
    /// <remarks>
    /// A figure that fills the whole line is returned alone; a label too long for
    /// the room left beside the figure is cut.
    /// </remarks>
    public static string AmountLine(string label, string figure, int width)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(figure);

        // A figure as wide as the line leaves no room for a label, so the label is dropped.
        if (figure.Length >= width)
        {
            return figure;
        }

        // One column is kept between the label and the figure.
        int room = width - figure.Length - 1;
        string fit = label.Length > room ? label[..Math.Max(room, 0)] : label;
        return fit.PadRight(width - figure.Length) + figure;
    }

    public static IReadOnlyList<string> Wrap(string text, int width)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);

        if (text.Length == 0)
        {
            // Empty text still yields one empty line, so callers can always index the first or
            // last line (nameLines[0], name[^1]) without checking for zero.
            return [string.Empty];
        }

        List<string> lines = [];
        int offset = 0;
        while (offset < text.Length)
        {
            if (text.Length - offset <= width)
            {
                lines.Add(text[offset..]);
                break;
            }

            // LastIndexOf searches backwards from index offset + width over width characters, so
            // it looks at offset + 1 through offset + width. A space at offset + width means the
            // whole chunk fits exactly. For example, "abc def" at width 4 finds the space at 3 and
            // yields "abc", then resumes at 4.
            int space = text.LastIndexOf(' ', offset + width, width);
            // No space past the line's first character means there is no word boundary to break
            // at, so the line is hard-cut at exactly width characters.
            if (space <= offset)
            {
                lines.Add(text.Substring(offset, width));
                offset += width;
                continue;
            }

            lines.Add(text[offset..space]);
            offset = space + 1;
        }

        return lines;
    }

    /// <summary>The text with Unicode directional marks removed.</summary>
    private static string Printable(string text) =>
        text.AsSpan().IndexOfAny(DirectionalMarks) < 0
            ? text
            : string.Concat(text.Where(character => !DirectionalMarks.Contains(character)));
}
