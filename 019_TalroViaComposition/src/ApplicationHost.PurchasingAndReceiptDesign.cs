using Avalonia.Controls;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Telemetry;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Support;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Presentation.Access.Recovery;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Status;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private void ConstructPurchasing(
        IIdGenerator ids,
        Func<TimeConfidence> confidence,
        IPurchasedDevices purchasedDevices)
    {
        // Starts with the shared SQLite links; ComposeGoodsReceiptBillLinks may swap in another
        // before any service captures the value.
        IGoodsReceiptBillLinks bills = SqliteGoodsReceiptBillLinks.Instance;
        ComposeGoodsReceiptBillLinks(ref bills);
        var priceScope = new SettingScopeContext(BranchUid, RegisterUid, null);

        var orderWriter = new PurchaseOrderService(
            writer,
            NumberingSeries,
            Suppliers,
            StockedProducts,
            ids,
            Clock,
            confidence,
            BusinessCalendar(),
            BaseCurrency,
            BranchUid,
            DeviceOrdinal);

        // One reader instance serves both the order reads and the open orders.
        var orders = new SqlitePurchaseOrderReads(writer, StockedProducts, BaseCurrency, BranchUid);
        PurchaseOrderReads = orders;
        OpenOrders = orders;

        // The receipt reads the order, so it starts after the writer.
        var goodsReceipts = new GoodsReceiptService(
            StockMovementWriter,
            writer,
            NumberingSeries,
            Suppliers,
            StockedProducts,
            BatchRecords,
            StockLedger,
            bills,
            ids,
            BusinessCalendar(),
            BaseCurrency,
            BranchUid,
            DeviceOrdinal,
            EditionFeatures.Has(Feature.LotTracking),
            Operations,
            oplog,
            purchasedDevices,
            BusinessCountryOf,
            RequiresLotAndExpiryOnReceipt);
        GoodsReceiptReads = new SqliteGoodsReceiptReads(
            writer, StockedProducts, bills, BaseCurrency, BranchUid);

        // The purchasing service after the three it reads.
        Purchasing = new PurchasingOperations(
            orderWriter,
            orders,
            goodsReceipts,
            GoodsReceiptReads,
            StockPositions,
            StockedProducts,
            approverChecks,
            PurchaseOrderApprovalThreshold,
            () => OverReceiptTolerance(priceScope),
            audit,
            BaseCurrency,
            BranchUid,
            RegisterUid);

        // Billing is composed with the same links instance the goods receipts and their reads were
        // given.
        ComposePurchaseBilling(bills, ids);

        // The purchase price boxes: prices change through the one guarded catalogue service, like the edit itself.
        // The setting gate is read per save.
        var purchasePriceValid = EditionFeatures.Has(Feature.Pharmacy);
        // Outside the pharmacy edition the lot editor and batch records are null, so a price save
        // leaves lots alone.
        PurchasePrices = new PurchasePrices(
            Products,
            Catalog.Edit,
            // The lot half of the same save, pharmacy edition only.
            purchasePriceValid ? lotEditor : null,
            purchasePriceValid ? BatchRecords : null,
            new SqliteProductLotStockQuery(writer, Units, BaseCurrency),
            () => Settings.Effective(SettingsCatalog.PurchaseShowPriceBoxes, priceScope).Value,
            scheduler);
    }

    /// <summary>
    /// The switch and round step both purchase paths read, on the branch and register scope.
    /// </summary>
    private PurchasePriceSettings ReadPurchasePriceSettings()
    {
        // Both purchase paths read on the same branch and register scope as the price boxes.
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        return new PurchasePriceSettings(
            Settings.Effective(SettingsCatalog.PurchaseShowPriceBoxes, scope).Value,
            SettingsCatalog.PurchasePriceRoundStepValue(
                Settings.Effective(SettingsCatalog.PurchasePriceRoundStep, scope).Value),
            // A purchase price edit stamps the received lot too, behind the pharmacy feature.
            EditionFeatures.Has(Feature.Pharmacy) && Settings.Effective(SettingsCatalog.PurchaseSetLotMrp, scope).Value);
    }

    /// <summary>The receipt design the shop has saved, or <see cref="ReceiptDesign.Classic"/> where the edition lacks fancy layouts.</summary>
    private ReceiptDesign ReceiptDesignNow(SettingScopeContext scope, BusinessProfile? profile) =>
        EditionFeatures.Has(Feature.FancyReceiptLayouts)
            ? ReceiptDesignSettings.Read(Settings, scope, ReceiptContents.FromBusinessType(BusinessTypes.Parse(profile?.Sector)))
            : ReceiptDesign.Classic;

    /// <summary>How many dots the logo block prints to for the named paper's width; the classic design keeps the full roll.</summary>
    private static int LogoDots(ReceiptDesign design, int roll) => design == ReceiptDesign.Classic
        ? roll
        : Math.Min(roll, ReceiptDesignSettings.LogoDots(design.LogoSize));

    /// <summary>
    /// The styling a printed receipt is drawn with: the saved design, Urdu name and footer lines where the style offers
    /// them, the shop name and text typefaces, and the readers every printed line shares.
    /// </summary>
    private ReceiptStyling ReceiptStylingFor(
        SettingScopeContext scope,
        ReceiptDesign design,
        PaperWidth width,
        string businessName,
        BusinessType businessType)
    {
        var dots = ReceiptRaster.DotsAcross(width);
        var permanent = new ReceiptPermanentLine(
            TelmeZoSupport.ReceiptLine,
            ReceiptTextRaster.TalroViaLine(dots));

        if (design == ReceiptDesign.Classic)
        {
            // Classic keeps the shared readers, drug licence and tax country but gets no code
            // strip, shop name image or text painter.
            return ReceiptStyling.Classic(permanent) with
            {
                BatchExpiry = BatchExpiryReader(),
                UnitName = UnitNameReader(),
                BarcodeOf = BarcodeReader(),
                WarrantyOf = WarrantyReader(),
                UnitFactsOf = UnitFactsReader(),
                DrugLicence = DrugLicenceFor(scope, businessType),
                TaxCountry = TaxCountryFor(scope),
            };
        }

        // Boxed draws 24 dots narrower than the roll; for example a 576-dot roll gives 552
        // rendered dots.
        var renderedDots = design.Style == ReceiptStyle.Boxed
            ? dots - 24
            : dots;
        var alignment = design.FooterCentred || design.Style == ReceiptStyle.Boxed
            ? ReceiptAlignment.Centre : ReceiptAlignment.Left;
        var style = design.Style;
        // Only these three styles print the Urdu shop name and Urdu footer lines.
        var buyingStyle = style is ReceiptStyle.Compact or ReceiptStyle.Boxed or ReceiptStyle.Standard;
        var urduShopName = buyingStyle && design.NameUrduOn && design.NameUrdu.Length > 0
            ? ReceiptTextRaster.UrduName(design.NameUrdu, renderedDots, ReceiptAlignment.Centre)
            : null;
        var urduFooter = new List<MonochromeBitmap>();
        if (buyingStyle && design.ShowFooter)
        {
            foreach (var line in design.FooterUrdu)
            {
                var marketing = ReceiptTextRaster.UrduFooter(line, renderedDots, alignment);
                // A footer line the rasteriser returns null for is dropped rather than leaving a
                // blank strip.
                if (marketing is not null) urduFooter.Add(marketing);
            }
        }
        var nameDots = design.Style == ReceiptStyle.Boxed
            ? dots - 24
            : dots;
        // A name image is made only where the style offers a name font and a non-classic font is
        // chosen; otherwise Name stays null.
        var shopName = design.ShowName && ReceiptFonts.OffersNameFont(design.Style)
            && design.NameFont != ReceiptNameFont.Printer
            ? ReceiptTextRaster.ShopName(businessName, design.NameFont, design.NameLarge, design.NameBold, nameDots)
            : null;
        // Only styles that offer a text font get their saved painter.
        var firstPaint = ReceiptFonts.OffersTextFont(design.Style)
            ? ReceiptTextRaster.PainterFor(design.TextFont)
            : null;

        // The Pakistan preset decides whether the two Pakistan numbers fill the constructor or
        // empty strings are passed instead.
        var usesPakistanNumbers = TaxDocumentPreset.For(
            Settings.Effective(SettingsCatalog.BusinessCountry, scope).Value).UsesPakistanNumbers;

        return new ReceiptStyling(
            design,
            // The Pakistan tax reference lines print only where the country's preset uses them.
            usesPakistanNumbers
                ? Settings.Effective(SettingsCatalog.BusinessTaxRegistrationNumber, scope).Value : "",
            usesPakistanNumbers
                ? Settings.Effective(SettingsCatalog.BusinessSalesTaxNumber, scope).Value : "",
            urduShopName,
            urduFooter,
            permanent)
        {
            BatchExpiry = BatchExpiryReader(),
            UnitName = UnitNameReader(),
            BarcodeOf = BarcodeReader(),
            WarrantyOf = WarrantyReader(),
            UnitFactsOf = UnitFactsReader(),
            DrugLicence = DrugLicenceFor(scope, businessType),
            TaxCountry = TaxCountryFor(scope),
            CodeStrip = CodeStripFor(design, renderedDots),
            Name = shopName,
            TextPainter = firstPaint,
        };
    }

    /// <summary>
    /// The drug licence the receipt prints beside the shop's name, from the country's preset labels; none on a business
    /// that does not show pharmacy fields.
    /// </summary>
    internal ReceiptDrugLicence? DrugLicenceFor(SettingScopeContext scope, BusinessType businessType)
    {
        // Non-pharmacy businesses print no licence block, whatever licence settings are saved.
        if (!BusinessTypes.ShowsPharmacyFields(businessType))
        {
            return null;
        }

        // The labels come from the country preset and the saved values are trimmed, so values of
        // only spaces print as empty.
        var preset = DrugLicencePreset.For(Settings.Effective(SettingsCatalog.BusinessCountry, scope).Value);
        return new ReceiptDrugLicence(
            ResourceKey.For(preset.LicenceLabelKey),
            Settings.Effective(SettingsCatalog.BusinessDrugLicenceNumber, scope).Value.Trim(),
            Settings.Effective(SettingsCatalog.BusinessPharmacistName, scope).Value.Trim(),
            ResourceKey.For(preset.RegistrationLabelKey),
            Settings.Effective(SettingsCatalog.BusinessPharmacistRegistrationNumber, scope).Value.Trim());
    }

    /// <summary>
    /// The named tax registration the receipt prints - <c>null</c> where the Pakistan numbers are used instead, or where
    /// the country's preset has no registration label.
    /// </summary>
    internal ReceiptTaxCountry? TaxCountryFor(SettingScopeContext scope)
    {
        var preset = TaxDocumentPreset.For(Settings.Effective(SettingsCatalog.BusinessCountry, scope).Value);
        // Countries with the Pakistan numbers get those lines from ReceiptStylingFor instead, so
        // no named registration is printed as well.
        if (preset is null || preset.UsesPakistanNumbers)
        {
            return null;
        }

        var label = preset.RegistrationLabel;
        // An empty or missing label gives no tax line, even when a registration number is saved.
        return label is { Length: > 0 }
            ? new ReceiptTaxCountry(label, Settings.Effective(SettingsCatalog.BusinessTaxRegistrationNumber, scope).Value.Trim(), preset.IsTaxInvoice)
            : null;
    }

    private Func<string, string?> UnitNameReader() => code =>
    {
        var unit = Units.Find(code);
        // A code with no unit, or a unit without a name, prints as the code itself.
        return unit is null || string.IsNullOrEmpty(unit.Name) ? code : unit.Name;
    };

    // The code strip renderer: a QR where the request carries a payload, and Code 128 bars where the value can be encoded.
    private static Func<ReceiptCodeStripRequest, MonochromeBitmap> CodeStripFor(ReceiptDesign design, int dots)
    {
        return request =>
        {
            // A QR is made only for a non-empty payload, at module size 3.
            var qr = request.QrPayload is { Length: > 0 } payload
                ? ReceiptQrRaster.Render(payload, dots, 3) : null;
            // Bars are made only when the value is present and Code 128 can encode it; either part
            // may be null when the strip is drawn.
            var bars = request.BarcodeValue is { } machine && BarcodeModules.CanEncodeCode128(machine)
                ? BarcodeModules.Code128(machine) : null;
            return ReceiptTextRaster.CodeStrip(request, qr, bars, dots,
                ReceiptTypefaces.Of(design.TextFont) ?? ReceiptTypefaces.TalroViaLine);
        };
    }

    // REPEAT-EFFICIENCY: one warehouse read per distinct good; would otherwise run at paint rate.
    private Func<Guid, bool, string?> BarcodeReader()
    {
        var seen = new Dictionary<Guid, IReadOnlyList<BarcodeAssignment>?>();

        return (goodUid, forMachine) =>
        {
            // A null barcode list is cached too, so a good with no barcodes is still read only
            // once.
            if (!seen.TryGetValue(goodUid, out var barcodes))
            {
                seen[goodUid] = barcodes = Barcodes.ForProduct(goodUid);
            }

            // Only the first assignment matching the requested machine (Code 128) or human kind is
            // used; an empty value counts as none.
            var option = barcodes?.FirstOrDefault(b => (b.Symbology == BarcodeSymbology.Code128) == forMachine);
            return option is null || option.Value.Length == 0 ? null : option.Value;
        };
    }

    /// <summary>The sample's brand warranties, keyed by line, for every sample line that carries warranty months.</summary>
    internal static IReadOnlyDictionary<int, SoldWarranty> SampleWarrantyOf(FinalisedDocumentReceipt sample)
    {
        var sold = new Dictionary<int, SoldWarranty>();
        for (var line = 0; line < sample.Lines.Count; line++)
        {
            // Zero, negative and missing warranty months give no warranty entry for that line.
            if (sample.Lines[line].WarrantyMonths is > 0)
            {
                sold[line] = new SoldWarranty(
                    [new WarrantyCopy(WarrantyCoverKind.Brand, "Brand warranty", sample.Lines[line].WarrantyMonths!.Value,
                        WarrantyUnit.Month, WarrantyStartRule.FromSale, sample.BusinessDay, null)],
                    "");
            }
        }

        return sold;
    }

    /// <summary>Known sample IMEI values put a sold device row on the printer's proof.</summary>
    internal static IReadOnlyDictionary<int, UnitFactsCopy> SampleUnitFactsOf(
        FinalisedDocumentReceipt sample, string country, string sampleFaults = "")
    {
        var sold = new Dictionary<int, UnitFactsCopy>();
        AddSampleDevices(sample, country, sampleFaults, sold);
        return sold;
    }

    private static void AddSampleDevices(
        FinalisedDocumentReceipt sample, string country, string sampleFaults, Dictionary<int, UnitFactsCopy> sold)
    {
        // Every sample line with a serial number gets device facts; nothing is written to the device history or inventory.
        for (var line = 0; line < sample.Lines.Count; line++)
        {
            // A line keyed by its index gets device facts only where its serial number is
            // non-empty; the entered serial becomes the first IMEI.
            if (sample.Lines[line].SerialNo is { Length: > 0 } imei)
            {
                sold[line] = UnitFactsCopy.Take(
                    DeviceCondition.Used,
                    null,
                    null,
                    sampleFaults,
                    new DeviceFacts { PtaApproved = true, CarrierLocked = true },
                    country,
                    [
                        new DeviceCode(imei, DeviceCodeKind.Imei),
                        new DeviceCode("356938035643874", DeviceCodeKind.Imei),
                        new DeviceCode("R58X30LWQAE", DeviceCodeKind.SerialNumber)
                    ]);
            }
        }
    }

    /// <summary>The sample trade-in paid off the bill, only where a line carries a serial number.</summary>
    internal static IReadOnlyList<FinalisedTradeIn> SampleTradeIns(
        IReadOnlyList<FinalisedReceiptLine> lines, string country, Currency currency,
        List<FinalisedReceiptPayment> payments, string tradeInName, string tradeInNote)
    {
        var tradeIns = new List<FinalisedTradeIn>();
        AddSampleTradeIn(lines, country, currency, payments, tradeInName, tradeInNote, tradeIns);
        return tradeIns;
    }

    private static void AddSampleTradeIn(
        IReadOnlyList<FinalisedReceiptLine> lines, string country, Currency currency,
        List<FinalisedReceiptPayment> payments, string tradeInName, string tradeInNote,
        List<FinalisedTradeIn> tradeIns)
    {
        var take = Money.FromDecimal(15000, currency);
        // The sample trade-in takes 15000 from the first payment strictly larger than that, so the
        // reduced leg stays positive; with no such payment or no serial-numbered line nothing
        // changes.
        var cashLeg = payments.FindIndex(payment => payment.Amount.ScaledUnits > take.ScaledUnits);
        // Both conditions are checked before anything is built, so the payments list is left
        // untouched when no trade-in applies.
        if (!lines.Any(line => line.SerialNo.Length > 0) || cashLeg < 0)
        {
            return;
        }

        var matched = new List<DeviceCode>(2)
        {
            new("356938035643520", DeviceCodeKind.Imei),
            new("356938035643538", DeviceCodeKind.Imei)
        };
        var facts = UnitFactsCopy.Take(DeviceCondition.Used, 87, default, tradeInNote,
            new DeviceFacts { CarrierLocked = false, PtaApproved = true }, country, matched);
        // The payment list is edited in place: the cash leg shrinks by the trade-in amount and the
        // trade-in tender goes first, so the payment total stays the same.
        payments[cashLeg] = payments[cashLeg] with { Amount = payments[cashLeg].Amount - take };
        payments.Insert(0, new(TradeInTender.MethodUid.ToString(), "trade_in", take, false, false));
        tradeIns.Add(new FinalisedTradeIn(tradeInName, DeviceCodeKind.Imei, matched[0].Code, DeviceCondition.Used, take,
            FinalisedTradeIn.FactsForPaper(facts)));
    }

    /// <summary>The sale's device facts, keyed by line, read once per document.</summary>
    private Func<Guid, IReadOnlyDictionary<int, UnitFactsCopy>> UnitFactsReader()
    {
        var seen = new Dictionary<Guid, IReadOnlyDictionary<int, UnitFactsCopy>>();

        return documentUid =>
        {
            if (!seen.TryGetValue(documentUid, out var facts))
            {
                seen[documentUid] = facts = SaleUnitFacts.ForSale(documentUid);
            }

            return facts;
        };
    }

    /// <summary>The sale's warranty promises, keyed by line, read once per document.</summary>
    private Func<Guid, IReadOnlyDictionary<int, SoldWarranty>> WarrantyReader()
    {
        var seen = new Dictionary<Guid, IReadOnlyDictionary<int, SoldWarranty>>();

        return documentUid =>
        {
            if (!seen.TryGetValue(documentUid, out var sold))
            {
                seen[documentUid] = sold = SaleWarranty.ForSale(documentUid);
            }

            return sold;
        };
    }

    /// <summary>
    /// The lot's current expiry, cached per reader so each batch is looked up once.
    /// A batch with no expiry is a result too - its null is remembered like any other answer.
    /// </summary>
    private Func<Guid, DateOnly?> BatchExpiryReader()
    {
        var seen = new Dictionary<Guid, DateOnly?>();

        return batchUid =>
        {
            if (!seen.TryGetValue(batchUid, out var expiry))
            {
                // A missing batch and a batch without expiry both cache null.
                seen[batchUid] = expiry = BatchRecords.Find(batchUid)?.ExpiresOn;
            }

            return expiry;
        };
    }

    /// <summary>The Google reauthentication service, built on first use and shared by every consumer.</summary>
    public IGoogleReauthentication GoogleReauthentication =>
        googleReauthentication ??= new GoogleReauthentication(
            AccessGoogleSignIn, AccountLink, Audit, BranchUid, () => RegisterUid);

    /// <summary>Substitutes the Google sign-in (and optionally the connectivity monitor) the recovery services are built over.</summary>
    public void UseGoogleSignIn(IGoogleSignIn google, IConnectivityMonitor? online = null)
    {
        ArgumentNullException.ThrowIfNull(google);
        // Both recovery services capture the sign-in when first built, so a substitution after
        // either exists would not reach them; the throw keeps them on a single sign-in.
        if (googleReauthentication is not null || googleRecovery is not null)
        {
            throw new InvalidOperationException(
                "The recovery service is already built on the previous sign-in; substitute it before the first page is composed.");
        }

        // The connectivity monitor is replaced even when null is passed, which brings back the
        // shared Connectivity monitor when the recovery page is opened.
        AccessGoogleSignIn = google;
        recoveryConnectivity = online;
    }

    /// <summary>The administrator password recovery service, built on first use.</summary>
    public IGoogleAdministratorRecovery GoogleRecovery =>
        googleRecovery ??= ComposeGoogleRecovery();

    private GoogleAdministratorRecovery ComposeGoogleRecovery() =>
        new GoogleAdministratorRecovery(
            GoogleReauthentication,
            Users, UserAdministration, AuthFailures, Audit, Clock,
            CloudTelemetry, BranchUid, () => RegisterUid);

    private void OpenPasswordRecovery(
        Action<Control> show,
        Guid administratorUid,
        PasswordRecoveryNotice notice = PasswordRecoveryNotice.Nothing)
    {
        ArgumentNullException.ThrowIfNull(show);
        // The description is awaited on a pool thread and blocked on here, so its continuations
        // cannot need the calling thread while it waits.
        var target = Task.Run(() => GoogleRecovery.DescribeAsync(administratorUid)).GetAwaiter().GetResult();
        // No target means there is no administrator to recover, and the current view stays on
        // screen.
        if (target is null)
        {
            return;
        }

        var view = new ResetAdministratorPasswordView(new ResetAdministratorPasswordViewModel(
            InterfaceLanguages,
            GoogleRecovery,
            target,
            recoveryConnectivity ?? Connectivity,
            new AvaloniaExternalLauncher(MainWindow),
            cancelled: () => show(ComposeSignInOrLockedOut(show, administratorUid)),
            proven: authorisation => OpenNewPassword(show, target, authorisation),
            startNotice: notice));
        show(view);
    }

    private void OpenNewPassword(
        Action<Control> show,
        GoogleRecoveryTarget target,
        GoogleRecoveryAuthorisation authorisation)
    {
        // Every way out of this view except expiry goes back to sign-in; expiry reopens recovery
        // with the expired notice.
        var view = new NewAdministratorPasswordView(new NewAdministratorPasswordViewModel(
            InterfaceLanguages,
            GoogleRecovery,
            target,
            authorisation,
            cancelled: () => show(ComposeSignInOrLockedOut(show, target.AdministratorUid)),
            expired: () => OpenPasswordRecovery(show, target.AdministratorUid, PasswordRecoveryNotice.OfferExpired),
            reset: username => { show(ComposeSignInOrLockedOut(show, target.AdministratorUid));
                Say(PasswordRecoveryStringKeys.P12bDone, username);
            },
            gone: () =>
            {
                // The user was deactivated while the reset was on screen.
                show(ComposeSignInOrLockedOut(show, null));
                Say(PasswordRecoveryStringKeys.P12bGone, target.Username);
            }));
        show(view);
    }

    /// <summary>A wording raised into the status row, with the username filled in.</summary>
    private void Say(ResourceKey key, string username) =>
        shell?.RaiseAlert(new StatusAlert(
            InterfaceLanguages.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["username"] = username
            })));
}
