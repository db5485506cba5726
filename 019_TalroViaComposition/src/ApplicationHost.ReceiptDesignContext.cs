/*
 * Builds receipt previews and test prints for the receipt designer from sample sales. Compose and
 * TestPrintAsync both take a cached sample sale from SampleFor and turn it into a document through
 * Document. Document reuses a rasterised logo cached by dot width, sample-only styling hooks and a
 * QR cached for the last sale. TestPrintAsync sends a job only to an ESC/POS default printer and
 * only when a user is signed in, and it puts a marking line and a rule ahead of the composed
 * elements.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Threading;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Identity;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Persistence;
using TalroVia.Persistence.Diagnostics;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Sync;
using Microsoft.Win32;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private sealed partial class ReceiptDesignContext : IReceiptDesignContext
    {
        public IReadOnlyList<string> FooterDefaults(ReceiptContent content)
        {
            // The footer keys are rendered in the primary document language only, and the named
            // value "shop" is filled with the printed business name.
            ILocaliser language = host.documentLanguages.Resolve().Primary;
            var named = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["shop"] = host.PrintedBusinessNameOf(Profile),
            };
            var lines = new List<string>();
            lines.AddRange(ReceiptDesignPrintingKeys.FooterDefaults(content).Select(key => language.Text(key, named)));
            return lines;
        }

        public ReceiptPreview Compose(ReceiptDesign design, PaperWidth width)
        {
            // Previews and test prints for one content mode share the same cached sample, so each
            // preview shows the same sale.
            var sale = SampleFor(design.Content);
            var document = Document(design, width, sale);
            // The default printer's profile is used only when its width matches the requested
            // width; otherwise a stock profile for that width is used, and that profile sets the
            // reported CharactersPerLine.
            PrinterProfile profile = ProfileFor(width);
            var paperLines = new List<ReceiptPaperLine>();
            // Each composed layout line is copied field by field into a paper line for the
            // preview.
            paperLines.AddRange(ReceiptLayout.Compose(document, profile).Select(line => new ReceiptPaperLine(
                line.Text, line.Emphasis, line.Alignment, line.Image, line.BarcodeValue, line.Scale)));
            return new ReceiptPreview(paperLines, sale.BusinessNumber, sale.Lines.Count, profile.CharactersPerLine);
        }

        public async Task<ReceiptTest> TestPrintAsync(ReceiptDesign design, CancellationToken cancellationToken)
        {
            // A missing printer or a non-ESC/POS printer returns NoPrinter with an empty name,
            // before any user check is made.
            PrinterConfiguration? printer = ReceiptPrinter();
            if (printer is null)
            {
                return new ReceiptTest(ReceiptTestKind.NoPrinter, string.Empty, null);
            }
            // Without a signed-in user the result is Refused and no document is composed.
            Guid? principal = host.Permissions.UserUid;
            if (principal is null)
            {
                return new ReceiptTest(ReceiptTestKind.Refused, printer.Name, null);
            }

            FinalisedDocumentReceipt sale = SampleFor(design.Content);
            // The sample is composed at the printer's own paper width, not at a width chosen in
            // the designer.
            ReceiptDocument document = Document(design, printer.Profile.Width, sale);
            DocumentLanguages languages = host.documentLanguages.Resolve();
            // The printed order is the marking text, then a '=' rule, then every element of the
            // composed document.
            ReceiptElement[] marking =
            [
                new ReceiptText(languages.Primary.Text(ReceiptDesignPrintingKeys.TestMarking), ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
                new ReceiptRule('=', ReceiptRuleKind.Line),
                .. document.Elements,
            ];
            // The test copy carries the same settings as the composed document.
            var testDocument = new ReceiptDocument(
                document.DocumentUid, document.BusinessNumber, marking, document.Marker, document.Style,
                document.NameMode, document.PermanentLine)
            {
                CarriesSupportLine = document.CarriesSupportLine,
                IsLabelRun = document.IsLabelRun,
                IsSheetRun = document.IsSheetRun,
                LabelMedia = document.LabelMedia,
                TextPainter = document.TextPainter,
            };
            // ConfigureAwait(true) resumes on the captured context, so the result comes back on
            // the caller's context.
            GuardedOutcome<PrintOutcome> outcome =
                await host.TestPrint.InvokeAsync(host.Permissions.BeginActionAs(), new TestPrintRequest(printer, testDocument), cancellationToken)
                    .ConfigureAwait(true);
            // Any verdict other than Executed maps to refused, and the print result is dropped.
            return outcome.Verdict switch
            {
                GuardVerdict.Executed => new ReceiptTest(ReceiptTestKind.Printed, printer.Name, outcome.Result),
                _ => new ReceiptTest(ReceiptTestKind.Refused, printer.Name, null),
            };
        }

        private PrinterConfiguration? ReceiptPrinter()
        {
            PrinterConfiguration? printer = DefaultPrinter;
            // The property pattern needs a non-null printer whose profile language is EscPos, and
            // the print target must also count as ESC/POS.
            return printer is { Profile.Language: PrinterLanguage.EscPos } && PrintTargetKinds.IsEscPos(printer.Target) ? printer : null;
        }

        private PrinterProfile ProfileFor(PaperWidth width)
        {
            PrinterConfiguration? printer = DefaultPrinter;
            // When there is no default printer, the profile falls back to PrinterProfile.ForWidth.
            return printer is not null && printer.Profile.Width == width ? printer.Profile : PrinterProfile.ForWidth(width);
        }

        private ReceiptDocument Document(ReceiptDesign design, PaperWidth width, FinalisedDocumentReceipt sale)
        {
            SettingScopeContext scope = Scope;
            BusinessProfile profile = Profile;
            DocumentLanguages languages = host.documentLanguages.Resolve();
            // The dot width of the paper bounds the logo size that LogoDots chooses from the
            // design.
            int dots = ReceiptRaster.DotsAcross(width);
            // The rasterised logo is cached by its size in dots.
            int logoDots = LogoDots(design, dots);
            // A cache miss renders the logo once per dot size. When the profile is null or has no
            // logo, the render is given empty bytes, and that result is cached too.
            if (!logos.TryGetValue(logoDots, out MonochromeBitmap? logo))
            {
                byte[]? logoSource = profile?.Logo;
                logo = ReceiptLogo.Render(logoSource is null ? ReadOnlyMemory<byte>.Empty : logoSource, logoDots);
                logos[logoDots] = logo;
            }

            // The preview carries the sample's drug licence, barcodes, warranties and unit facts.
            ReceiptStyling styling = host.ReceiptStylingFor(scope, design, width, host.PrintedBusinessNameOf(profile), BusinessType) with
            {
                DrugLicence = SampleDrugLicenceFor(host.DrugLicenceFor(scope, BusinessType), languages.Primary),
                BarcodeOf = (Guid product, bool _) => SampleBarcode(product),
                WarrantyOf = _ => SampleWarrantyOf(sale),
                UnitFactsOf = _ => SampleUnitFactsOf(
                    sale,
                    host.Settings.Effective(SettingsCatalog.BusinessCountry, ref scope).Value,
                    languages.Primary.Text(ReceiptDesignPrintingKeys.SampleFaults)),
            };
            // No marker is passed for a preview. The amount-in-words flag comes from the effective
            // setting, and the phone falls back to an empty string when there is no profile.
            return ReceiptComposer.Compose(
                languages.Primary, sale, host.PrintedBusinessNameOf(profile), host.ReceiptFormatterFor(scope),
                QrFor(sale), marker: null,
                logo, design.ShowBatch,
                host.Settings.Effective(SettingsCatalog.DocumentAmountInWords, ref scope).Value,
                languages.Second,
                ApplicationHost.PlaceOf(profile),
                profile?.Phone ?? string.Empty,
                styling);
        }

        /// <summary>A stable product for a sample sale: the same text always names the same product.</summary>
        private static Guid SampleProduct(string text)
        {
            // These are the 32-bit FNV-1a offset basis and prime. Each char is XORed in and then
            // multiplied, relying on 32-bit wrap-around.
            uint hash = 2_166_136_261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16_777_619;
            }
            // Only the first four bytes of the Guid carry the hash and the rest are zero, so two
            // texts with the same hash give the same product.
            return new Guid((int)hash, 0, 0, new byte[8]);
        }

        /// <summary>
        /// A 13-digit sample barcode, stable per product: the preview prints the same barcode
        /// for the same item, so a change of layout is all one is looking at.
        /// </summary>
        private static string SampleBarcode(Guid product) =>
            "89" + BitConverter.ToUInt32(product.ToByteArray(), 0).ToString("D11", CultureInfo.InvariantCulture);

        /// <summary>
        /// The QR for a sale, cached for the last sale asked for: resolved from the authority's
        /// payload and the shop's signed self-payload; null when no reference or key is available.
        /// </summary>
        private ReceiptQr? QrFor(FinalisedDocumentReceipt sale)
        {
            // Reference equality is enough here because SampleFor returns the same cached object
            // for a content mode.
            if (ReferenceEquals(qrSale, sale))
            {
                return qr;
            }

            // The sale is recorded and qr is cleared before the checks, so a missing reference or
            // key caches null for this sale.
            qrSale = sale;
            qr = null;
            string reference = ApplicationHost.ReceiptReferenceOf(host.PrintedBusinessNameOf(Profile));
            // A QR is built only when the printed name yields a non-empty reference and a current
            // key exists.
            if (reference.Length > 0 && host.ReceiptQrKeys.Current() is { } key)
            {
                // The self payload holds the reference, business number, business day and total in
                // scaled units. It is encoded with the key and the "SP1" tag.
                string self = ReceiptQrCodec.Encode(
                    new ReceiptQrPayload(reference, sale.BusinessNumber, sale.BusinessDay, sale.Totals.Total.ScaledUnits),
                    key,
                    "SP1");

                // ReceiptQrSlot.Resolve chooses between the authority payload and the self payload
                // according to the sale's tax regime.
                qr = ReceiptQrSlot.Resolve(sale.TaxRegime, sale.AuthorityQrPayload, self);
            }
            return qr;
        }

        /// <summary>
        /// The sample sale for a content mode, built once per mode and cached.
        /// </summary>
        private FinalisedDocumentReceipt SampleFor(ReceiptContent content)
        {
            // Samples are keyed by content mode, so Sample runs at most once per mode for the life
            // of this context.
            if (!samples.TryGetValue(content, out FinalisedDocumentReceipt? sale))
            {
                sale = Sample(content);
                samples[content] = sale;
            }
            return sale;
        }
    }
}
