/*
 * Describes a printer found during a scan and the survey that groups those finds, and runs a test
 * print behind the guarded-operation base. TestPrintOperation checks its request and passes the
 * printer configuration and page straight to the injected tester, returning the tester's outcome
 * unchanged.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Printing;

public sealed record DetectedPrinter(
    DetectedPrinterRoute Route,
    string DisplayName,
    string Endpoint,
    string PortName,
    string DriverName,
    bool IsVirtual,
    string? SameDeviceAs)
{
    /// <summary>
    /// Only the USB and Bluetooth routes get their own ESC/POS target. Every other route, whatever
    /// its value, falls to the Windows queue target, so this property never yields the network
    /// target.
    /// </summary>
    public PrintTargetKind Target => Route switch
    {
        DetectedPrinterRoute.Usb => PrintTargetKind.EscPosUsb,
        DetectedPrinterRoute.Bluetooth => PrintTargetKind.EscPosBluetooth,
        _ => PrintTargetKind.EscPosWindowsQueue
    };
}

public sealed record PrinterSurvey(
    IReadOnlyList<DetectedPrinter> Printers,
    bool BluetoothOn)
{
    /// <summary>
    /// A single shared empty survey, with Bluetooth reported as off.
    /// </summary>
    public static PrinterSurvey Empty { get; } = new(Array.Empty<DetectedPrinter>(), BluetoothOn: false);
}

public readonly record struct TestPrintRequest(PrinterConfiguration Printer, ReceiptDocument Page);

public sealed class TestPrintOperation : GuardedOperation<TestPrintRequest, PrintOutcome>
{
    private readonly IPrinterTester tester;

    public TestPrintOperation(
        IPrinterTester tester,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(tester);

        this.tester = tester;
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsHardware;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    protected override Task<PrintOutcome> ExecuteAsync(
        UserActor actor,
        TestPrintRequest request,
        CancellationToken cancellationToken)
    {
        // A default TestPrintRequest struct carries null fields, so both fields are checked here
        // before anything reaches the tester.
        ArgumentNullException.ThrowIfNull(request.Printer);
        ArgumentNullException.ThrowIfNull(request.Page);

        return tester.PrintAsync(request.Printer, request.Page, cancellationToken);
    }
}
