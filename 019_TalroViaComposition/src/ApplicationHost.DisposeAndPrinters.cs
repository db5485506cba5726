/*
 * Shuts the host down in a fixed order and builds printers, formatters, the business calendar and
 * checkout policies from Settings, each read for this branch and register. Dispose unhooks
 * handlers and stops timers, then flushes the cart and waits briefly for a pending rebuild. It
 * then records the final effective time and marks the datastore closed, both through the command
 * writer, before the reads and the writer itself are released. The printer helpers start from the
 * printers configured for this device. The default receipt printer feeds routing, queue matching
 * and receipt layout.
 */
using System.Globalization;
using System.Threading;
using Avalonia.Platform;
using Avalonia.Threading;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Hardware.Audio;
using TalroVia.Adapters.Hardware.Transports;
using TalroVia.Adapters.Hardware.Transports.Bluetooth;
using TalroVia.Adapters.Hardware.Transports.Usb;
using TalroVia.Adapters.Hardware.Transports.Windows;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Adapters.Cloud;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Payments;
using TalroVia.Application.Procurement;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence;
using TalroVia.Presentation.Localisation;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Recovery;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Status;
using TalroVia.Application.Finance;
using TalroVia.Presentation.Views;
using TalroVia.Application.Catalog.Search;

namespace TalroVia.Composition;

/// <summary>One process hosting one datastore: opens it, owns the command writer, exposes the composed reads.</summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// A second call returns at once because of the disposed flag. Handlers come off first so a
    /// language or setting change arriving mid-teardown no longer reaches pages being cleared.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        interfaceLanguage.LanguageChanged -= OnInterfaceLanguageChangedForPages;
        Settings.SettingChanged -= OnSettingChangedForPages;
        ClearPages();
        StopLicenceCheck();
        DisposeCustomerDisplay();

        // The branch-network handler is attached only while this flag is set, so it is removed
        // only then, and the flag is reset with it.
        if (followingBranchNetworkSetting)
        {
            followingBranchNetworkSetting = false;
            Settings.SettingChanged -= OnBranchNetworkSettingChanged;
        }

        StopFollowingScanInputSettings();
        DisposeScanSound();
        DisposeBranchNetwork();
        DisposeBatchTrace();
        DisposeStaffReportReader();
        countReader?.Dispose();
        googleHttp?.Dispose();
        connectivity?.Dispose();

        // The notifier is held in a field so the exact delegate subscribed to PrintFailures can be
        // removed here.
        if (printFailureNotifier is not null)
        {
            PrintFailures.Changed -= printFailureNotifier;
            printFailureNotifier = null;
        }

        // Detaching happens before the flush below.
        CartLines.Detach();

        if (cartDurability is not null)
        {
            try
            {
                // Blocks until pending cart state is written. SQLite faults and already-disposed
                // objects are recorded so teardown continues, while any other exception leaves
                // Dispose.
                cartDurability.FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception fault) when (fault is SqliteOperationException or ObjectDisposedException)
            {
                RecordCartFault(fault);
            }

            cartDurability.Dispose();
            cartDurability = null;
        }

        searchCatalogueHost.Dispose();
        DisposePromotionCatalogue();
        booksCheck.Dispose();
        StopIntegrityChecks();
        updateCheckHost.Dispose();
        cardSettlementTimer?.Dispose();

        // Waits at most five seconds for a pending rebuild. If it has not finished by then, the
        // field is cleared anyway and disposal goes on.
        if (rebuild is { } pending)
        {
            pending.Wait(TimeSpan.FromSeconds(5));
            rebuild = null;
        }

        foreach (var schedule in schedules)
        {
            // Each schedule is disposed and awaited synchronously in turn, before the scheduler
            // they belong to is disposed.
            schedule.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        schedules.Clear();
        scheduler.Dispose();
        // This and the close marker below both submit through the writer, so they must run before
        // writer.Dispose further down.
        RecordFinalEffectiveTime();
        audit.Dispose();

        try
        {
            // The close time is taken from the effective clock. Any failure to submit it is
            // ignored so the reads, writer and HTTP clients are still released.
            var closedAt = clock.Effective;
            writer.Submit(connection => DatastoreSessionMarker.MarkClosed(connection, closedAt), CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }

        ProductPictures.Dispose();
        Reads.Dispose();
        writer.Dispose();
        cloudHttpClient?.Dispose();
        cloudHttpClient = null;
        factoryResetHttpClient?.Dispose();
        factoryResetHttpClient = null;
        Launch.Dispose();
    }

    /// <summary>
    /// Skipped when markRepaired is set. Otherwise it records how far effective time advanced since
    /// the session start, with the clock plausibility evidence, as a clock-correction journal entry
    /// written through the writer. Failures are ignored.
    /// </summary>
    private void RecordFinalEffectiveTime()
    {
        if (markRepaired)
        {
            return;
        }

        try
        {
            var advance = effectiveTime.Record();
            var evidence = ClockPlausibility.Assess(clock.Mark, clock.SystemUtc, clock.Monotonic, clockMonitor.Policy);
            writer.Submit<ClockCorrectionRecord>(
                    connection => new SqliteClockCorrectionJournal(connection).Append(
                        ClockCorrectionEntry.ForObservation(DeviceOrdinal, effectiveTime.SessionStart, advance, evidence.Timestamps)),
                    CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The business day holding the effective clock time, under a calendar freshly built from the
    /// current settings.
    /// </summary>
    public DateOnly BusinessDayNow() => BusinessCalendar().DayOf(Clock.Effective);

    public void StartStatusClock()
    {
        // Starting twice is a no-op, so only one timer ever drives the status clock.
        if (statusClock is not null)
        {
            return;
        }

        // The first interval ends just past the next whole second, so each tick lands after the
        // displayed second has changed.
        statusClock = new DispatcherTimer(DispatcherPriority.Background) { Interval = UntilNextSecond(Clock.Effective) };
        statusClock.Tick += (_, _) => TickStatusClock();
        statusClock.Start();
        // Ticks once immediately so the clock shows before the timer's first interval ends.
        TickStatusClock();
    }

    /// <summary>
    /// Millisecond runs 0 to 999, so the wait is 1 to 1000 ms plus the margin. At 12:00:00.250 it
    /// is 750 ms plus the margin.
    /// </summary>
    internal static TimeSpan UntilNextSecond(DateTimeOffset now) =>
        TimeSpan.FromMilliseconds(1000 - now.Millisecond) + ClockTickMargin;

    private void TickStatusClock()
    {
        var now = Clock.Effective;
        ComposeShell().UpdateClock(FormatterNow().ClockReading(now));
        TickLicenceCondition();
        TickLicenceLockout();
        NoteBusinessDayForAlerts(now);

        if (statusClock is { } timer)
        {
            // Re-arming on every tick from the current time stops timer drift from building up
            // across seconds.
            timer.Interval = UntilNextSecond(now);
        }
    }

    /// <summary>
    /// Sticky messages set the persistent condition alert, and empty text clears it. Other messages
    /// raise a one-off alert, and empty text raises nothing.
    /// </summary>
    private void ForwardSalesStatus(SalesToastMessage message)
    {
        if (message.Sticky)
        {
            ComposeShell().SetConditionAlert(message.Text.Length == 0 ? null : new StatusAlert(message.Text, message.Severity));
            return;
        }

        if (message.Text.Length > 0)
        {
            ComposeShell().RaiseAlert(new StatusAlert(message.Text, message.Severity));
        }
    }

    private void CloseTillPrompt()
    {
        // Nothing to close when no cash screen has been composed.
        if (cashScreen is not { } screen)
        {
            return;
        }

        // CloseApproval runs directly on the UI thread and is posted there from any other thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            screen.CloseApproval();
            return;
        }

        Dispatcher.UIThread.Post(screen.CloseApproval);
    }

    /// Whether checkout may take what the books do not hold: the Settings policy.
    private BelowZeroPolicy BelowZeroPolicyNow()
    {
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        return BelowZeroGuard.Parse(Settings.Effective(SettingsCatalog.BelowZeroPolicySetting, scope).Value);
    }

    /// Whether checkout may exceed the quantity the books hold.
    private NegativeStockPolicy NegativeStockPolicyNow()
    {
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        return NegativeStock.Parse(Settings.Effective(SettingsCatalog.NegativeStockPolicySetting, scope).Value);
    }

    /// How one operation is evidenced here, the Settings policy applied over the shipped default.
    private ApprovalPolicy ApprovalPolicyNow(ApprovableOperation operation)
    {
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        // Starts from the shipped default. Only register close, cash variance and session reopen
        // have a setting that overrides Mode, and an unparsable value keeps the default mode.
        var policy = ApprovalPolicies.For(operation, false);
        var setting = operation switch
        {
            ApprovableOperation.RegisterClose => SettingsCatalog.SessionCloseApproval,
            ApprovableOperation.CashVariance => SettingsCatalog.SessionVarianceApproval,
            ApprovableOperation.SessionReopen => SettingsCatalog.SessionReopenApproval,
            _ => null,
        };
        if (setting is not null)
        {
            policy = policy with
            {
                Mode = ApprovalModes.Parse(Settings.Effective(setting, scope).Value, policy.Mode),
            };
        }
        return policy;
    }

    public BusinessDayCalendar BusinessCalendarNow() => BusinessCalendar();

    private BusinessDayCalendar BusinessCalendar()
    {
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        var zone = Settings.Effective(SettingsCatalog.BusinessTimeZoneId, scope).Value;
        var minutes = Settings.Effective(SettingsCatalog.BusinessDayBoundaryMinutes, scope).Value;
        // An unresolvable zone id falls back to Asia/Karachi. The boundary is minutes past
        // midnight, so 240 gives 04:00, and TimeOnly wraps past a day, so 1500 gives 01:00.
        return BusinessDayCalendar.Create(
            BusinessTimeZone.TryResolve(zone, out var resolved) ? resolved : BusinessTimeZone.Resolve("Asia/Karachi"),
            TimeOnly.MinValue.AddMinutes(minutes));
    }

    /// <summary>The folder under the data folder that PDF receipts and fallback prints are written to.</summary>
    private const string ReceiptFolderName = "receipts";

    /// <summary>
    /// A PDF job writes to a rooted target name as given, otherwise into the receipts folder. Other
    /// jobs use the first active device printer matching the target kind and name, ignoring case,
    /// or else the default printer whatever its kind. The result is null when there is none or it
    /// cannot be built.
    /// </summary>
    private IReceiptPrinter? ResolvePrinter(PrintJob job)
    {
        var receipts = Path.Combine(Location.Folder, ReceiptFolderName);
        if (job.Target == PrintTargetKind.PdfFile)
        {
            var location = Path.IsPathRooted(job.TargetName) ? job.TargetName : receipts;
            return new PdfFileReceiptPrinter(job.TargetName, location);
        }
        var printer = Printers.ForDevice(DeviceOrdinal)
                          .FirstOrDefault(candidate => candidate.IsActive && candidate.Target == job.Target
                                                       && string.Equals(candidate.Name, job.TargetName, StringComparison.OrdinalIgnoreCase))
                      ?? DefaultPrinter();
        return printer is null ? null : BuildPrinter(printer);
    }

    /// <summary>
    /// Each kind needs a parsable or non-empty endpoint, and Windows queues also need a spooler.
    /// Any other kind, or an endpoint that fails these checks, gives null.
    /// </summary>
    private IReceiptPrinter? BuildPrinter(PrinterConfiguration printer) => printer.Target switch
    {
        PrintTargetKind.EscPosNetwork => NetworkPrinter(printer),
        PrintTargetKind.EscPosUsb when UsbPrinterAddress.TryParse(printer.Endpoint, out var usb) =>
            new UsbDirectReceiptPrinter(printer.Name, usb, printer.Profile, UsbPrinters, WindowsUsbPrinterEnumerator.Open),
        PrintTargetKind.EscPosWindowsQueue when WindowsPrinters is { } spooler && printer.Endpoint.Length > 0 =>
            new WindowsQueueReceiptPrinter(printer.Name, printer.Endpoint, printer.Profile, spooler),
        PrintTargetKind.EscPosBluetooth when BluetoothPrinterAddress.TryParse(printer.Endpoint, out var bluetooth) =>
            new BluetoothReceiptPrinter(printer.Name, bluetooth, printer.Profile, BluetoothPrinters, WindowsBluetoothDirectory.ConnectAsync),
        _ => null,
    };

    public IWindowsSpooler? WindowsPrinters { get; }

    /// Whether a Windows named queue is fronting the configured receipt printer — by its own
    /// name, or because a queue sits on the printer's USB port.
    private bool IsReceiptPrinterQueue(string queueName)
    {
        // With no default printer, no queue counts as the receipt printer.
        var printer = DefaultPrinter();

        if (printer is null)
        {
            return false;
        }

        // For a USB printer the named queue must exist on a USB port, and the printer's address
        // must resolve to a found attached device whose port name equals the queue's port.
        return printer.Target switch
        {
            PrintTargetKind.EscPosWindowsQueue => string.Equals(printer.Endpoint, queueName, StringComparison.OrdinalIgnoreCase),
            PrintTargetKind.EscPosUsb when UsbPrinterAddress.TryParse(printer.Endpoint, out var printerAddress) =>
                WindowsPrinters?.Queues().FirstOrDefault(queue => string.Equals(queue.Name, queueName, StringComparison.OrdinalIgnoreCase)) is { } queue
                    && queue.PortName.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                    && UsbPrinterResolver.Resolve(printerAddress, UsbPrinters.Attached(), device => device.Address) is { Resolution: UsbPrinterResolution.Found, Device: { } device }
                    && string.Equals(device.PortName, queue.PortName, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    public IUsbPrinterEnumerator UsbPrinters { get; }

    public IBluetoothDirectory BluetoothPrinters { get; }

    private static NetworkReceiptPrinter NetworkPrinter(PrinterConfiguration printer)
    {
        // Splits on the first colon only, so "host:9101" gives port 9101. A missing port, signs,
        // whitespace or an out-of-range number fall back to 9100.
        var parts = printer.Endpoint.Split(':', 2);
        var port = parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 9100;

        return new NetworkReceiptPrinter(printer.Name, parts[0], port, printer.Profile);
    }

    private ValueFormatter FormatterNow() => FormatterFor(new SettingScopeContext(BranchUid, RegisterUid, null));

    private ValueFormatter FormatterFor(SettingScopeContext scope)
    {
        // Resolving a formatter also pushes the format profile to the main window's
        // ValidatedTextBox setting, directly on the UI thread or posted there.
        var profile = FormatProfileResolver.Resolve(Settings, scope);
        // This also sets the shop profile ValidatedTextBox reads, inherited from the main window, so
        // each time a formatter is resolved, that profile is updated too (on the UI thread, which owns the window).
        if (MainWindow() is { } window)
        {
            if (Dispatcher.UIThread.CheckAccess()) ValidatedTextBox.SetShopProfile(window, profile);
            else Dispatcher.UIThread.Post(() => ValidatedTextBox.SetShopProfile(window, profile));
        }
        return FormatterFor(profile, scope);
    }

    private ValueFormatter FormatterFor(FormatProfile profile, SettingScopeContext scope)
    {
        var zone = Settings.Effective(SettingsCatalog.BusinessTimeZoneId, scope).Value;
        // The zone falls back to Asia/Karachi as the business calendar does. Calendar and numeral
        // names follow the interface languages.
        return new ValueFormatter(
            profile,
            BusinessTimeZone.TryResolve(zone, out var resolved) ? resolved : BusinessTimeZone.Resolve("Asia/Karachi"),
            LocalisedFormatNames.Calendar(InterfaceLanguages),
            LocalisedFormatNames.Numerals(InterfaceLanguages));
    }

    /// <summary>
    /// Confirmation goes to the sales screen, and the second check always answers false.
    /// </summary>
    private static GuardedActionGate GuardedActions(SalesViewModel screen) => new(
        screen.Confirm,
        (_, _) => false);

    /// The till's receipt printer — its profile already adjusted for whether the drawer is wired to it.
    private PrinterConfiguration? DefaultPrinter()
    {
        // The first active default printer for this device. Without an attached drawer it is
        // returned unchanged.
        var printer = Printers.ForDevice(DeviceOrdinal).FirstOrDefault(printer => printer.IsDefault && printer.IsActive);

        if (printer?.Profile is not { DrawerAttached: true })
        {
            return printer;
        }

        var shared = Settings.Effective(SettingsCatalog.ReceiptPrinterShared,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;

        // When the printer is shared, a copy is returned with only drawerAttached turned off, so
        // callers reading the profile treat the drawer as absent.
        return !shared ? printer : printer with
        {
            Profile = PrinterProfile.Create(
                printer.Profile.Width,
                printer.Profile.CharactersPerLine,
                printer.Profile.Cut,
                printer.Profile.FeedLinesBeforeCut,
                printer.Profile.DrawerKickPulseMilliseconds,
                drawerAttached: false,
                printer.Profile.Language,
                printer.Profile.DotsPerInch),
        };
    }

    /// <summary>
    /// The label printer is the first active device printer on a label roll.
    /// </summary>
    private PrinterConfiguration? LabelPrinter() => Printers.ForDevice(DeviceOrdinal)
        .FirstOrDefault(printer => printer.IsActive && printer.Profile.Width == PaperWidth.LabelRoll);

    /// What the seam prints on.
    private ReceiptComposition ReceiptCompositionNow(SettingScopeContext scope, PaperWidth? onRoll = null)
    {
        var business = BusinessProfiles.Read();
        var printedName = PrintedBusinessNameOf(business);
        // Width comes from the requested roll, else the default printer, else 58 mm.
        var width = onRoll ?? DefaultPrinter()?.Profile.Width ?? PaperWidth.Mm58;
        var design = ReceiptDesignNow(scope, business);
        var styling = ReceiptStylingFor(scope, design, width, printedName, BusinessTypes.Parse(business?.Sector));
        var businessName = printedName;
        var reference = ReceiptReferenceOf(printedName);
        var policyRaw = Settings.Effective(SettingsCatalog.PrintPolicy, scope);
        var printPolicy = PrintPolicyDecision.Parse(policyRaw.Value);
        var thresholdRaw = Settings.Effective(SettingsCatalog.PrintPolicyThresholdScaledUnits, scope);
        // The threshold setting is in scaled units of the base currency.
        var threshold = Money.FromScaledUnits(thresholdRaw.Value, BaseCurrency);
        var logoFormatter = ReceiptFormatterFor(scope);
        var documentLanguages = this.documentLanguages.Resolve();

        var logo = business?.Logo;
        // With no stored logo an empty buffer is rendered. The logo's dot size depends on the
        // design and the dots across the chosen width.
        var renderedLogo = ReceiptLogo.Render(logo is not null ? logo : ReadOnlyMemory<byte>.Empty, LogoDots(design, ReceiptRaster.DotsAcross(width)));

        var showBatch = Settings.Effective(SettingsCatalog.ReceiptShowsBatch, scope).Value;
        var inWords = Settings.Effective(SettingsCatalog.DocumentAmountInWords, scope).Value;
        var place = PlaceOf(business);
        var phone = business?.Phone ?? string.Empty;
        // The raw copies setting is normalised by ReceiptCopyCount.Of.
        var copiesRaw = Settings.Effective(SettingsCatalog.ReceiptCopies, scope);

        return new(businessName, reference, printPolicy, threshold, logoFormatter, documentLanguages, renderedLogo, showBatch, inWords, place, phone, styling,
            ReceiptCopyCount.Of(copiesRaw.Value));
    }

    /// <summary>
    /// True only when receipt printing is on and the default printer both speaks ESC/POS and uses
    /// an ESC/POS target kind.
    /// </summary>
    private bool HasThermalReceiptPrinter() =>
        ReceiptPrintingOn()
        && DefaultPrinter() is { Profile.Language: PrinterLanguage.EscPos } printer
        && PrintTargetKinds.IsEscPos(printer.Target);

    /// Whether receipts print at all.
    private bool ReceiptPrintingOn()
    {
        // Read for this branch and register each time, so a changed setting applies on the next
        // call.
        var raw = Settings.Effective(SettingsCatalog.ReceiptPrintingEnabled,
            new SettingScopeContext(BranchUid, RegisterUid, null));

        return raw.Value;
    }

    /// Whether a sale kicks the cash drawer at all.
    private bool DrawerOpensOnSaleOn()
    {
        // Read fresh per call for this branch and register, like the receipt printing setting.
        var raw = Settings.Effective(SettingsCatalog.DrawerOpensOnSale,
            new SettingScopeContext(BranchUid, RegisterUid, null));

        return raw.Value;
    }

    /// The till's printer, where receipt printing is on — or `null`, the seam simply not printing.
    private PrinterConfiguration? ReceiptPrinterIfOn() => ReceiptPrintingOn() ? DefaultPrinter() : null;
}
