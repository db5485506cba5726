using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Printing;

/// <summary>
/// Inputs of <see cref="ConfigurePrinterOperation"/> — one print endpoint together
/// with the profile of the printer behind it. Uid is `Guid.Empty` to add a new
/// printer, or an existing printer's identifier to edit it. CharactersPerLine of
/// `null` takes the default of the chosen paper width.
/// </summary>
/// <param name="Uid">The printer being edited, or `Guid.Empty` for a new one.</param>
/// <param name="Name">The display name shown in the pickers.</param>
/// <param name="Endpoint">The address of the printer on its transport.</param>
/// <param name="Width">The width of the roll.</param>
/// <param name="CharactersPerLine">The columns per line, or `null` for the width's default.</param>
/// <param name="DrawerAttached">Whether the open-drawer signal is wired through this printer.</param>
/// <param name="IsDefault">Whether the printer becomes the receipt default.</param>
/// <param name="IsActive">Whether the printer stays available; archived printers stop being offered.</param>
/// <param name="Language">
/// The command family the printer reads. `EscPos` when the caller does not choose a driver.
/// </param>
/// <param name="DotsPerInch">Print resolution used when sending a picture.</param>
/// <param name="Target">
/// The transport to the printer. `EscPosNetwork` when the caller does not choose.
/// </param>
/// <param name="Cut">What the paper cutter does at the end of a receipt.</param>
/// <param name="FeedLinesBeforeCut">How many blank lines to print before cutting, so the last text clears the cutter's blade.</param>
/// <param name="DrawerKickPulseMilliseconds">How long the open-drawer signal stays held.</param>
public readonly record struct PrinterConfigurationRequest(
    Guid Uid,
    string Name,
    string Endpoint,
    PaperWidth Width,
    int? CharactersPerLine,
    bool DrawerAttached,
    bool IsDefault,
    bool IsActive,
    PrinterLanguage Language = PrinterLanguage.EscPos,
    int DotsPerInch = 203,
    PrintTargetKind Target = PrintTargetKind.EscPosNetwork,
    CutBehaviour Cut = CutBehaviour.Partial,
    int FeedLinesBeforeCut = 5,
    int DrawerKickPulseMilliseconds = 100);

/// <summary>What <see cref="ConfigurePrinterOperation"/> reports back.</summary>
public readonly record struct PrinterConfigurationOutcome(PrinterConfigurationVerdict Verdict, Guid Uid);

/// <summary>
/// Adds or edits a printer on this device — settings administration, system-grade.
/// Blocked while the register is locked, like the other settings operations.
///
/// The stored endpoint is the address in the canonical form of the chosen transport.
/// </summary>
public sealed class ConfigurePrinterOperation : GuardedOperation<PrinterConfigurationRequest, PrinterConfigurationOutcome>
{
    private readonly IPrinterConfigurationStore printers;
    private readonly IIdGenerator ids;
    private readonly int deviceOrdinal;
    private readonly Func<bool> receiptPrinterShared;

    /// <summary>The endpoint port a bare host resolves to — the standard ESC/POS network-printer port.</summary>
    public const int NetworkDefaultPort = 9100;

    /// <summary>
    /// Creates the operation.
    /// </summary>
    /// <param name="printers">Where printer profiles are stored.</param>
    /// <param name="ids">Supplies the identifier of a new printer.</param>
    /// <param name="deviceOrdinal">This device's ordinal — a printer is this workstation's own hardware setting.</param>
    /// <param name="audit">Receives the audited decision.</param>
    /// <param name="branchUid">The branch the operation acts for.</param>
    /// <param name="registerUid">The acting cash register, when one is open.</param>
    /// <param name="receiptPrinterShared">Whether the receipt printer is shared — a printer that opens the drawer is then refused (<see cref="PrinterConfigurationVerdict.RefusedSharedPrinterWithDrawer"/>). Optional, and defaulting to not shared.</param>
    public ConfigurePrinterOperation(
        IPrinterConfigurationStore printers,
        IIdGenerator ids,
        int deviceOrdinal,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Func<bool>? receiptPrinterShared = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(printers);
        ArgumentNullException.ThrowIfNull(ids);
        this.printers = printers;
        this.ids = ids;
        this.deviceOrdinal = deviceOrdinal;
        // Without a delegate, the receipt printer always counts as not shared, so a drawer is
        // never refused on that ground.
        this.receiptPrinterShared = receiptPrinterShared ?? (() => false);
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsHardware;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    /// <summary>
    /// Parses a tidied address into its network host and port — the `host` / `host:port` shape the configuration screen asks for (the port defaults to <see cref="NetworkDefaultPort"/>). The host accepts letters, digits, hyphen, underscore, and dot; the port is decimal and ranged 1-65535.
    /// </summary>
    /// <param name="endpoint">The address to parse.</param>
    /// <param name="port">On success, the port the address resolves to — <see cref="NetworkDefaultPort"/> when the host alone is present.</param>
    /// <returns>The host on success; otherwise `null`.</returns>
    public static string? ParseEndpoint(string endpoint, out int port)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // The port is set before any early return, so callers get 9100 even when the result is
        // null.
        port = NetworkDefaultPort;
        string trimmed = endpoint.Trim();
        if (trimmed.Length == 0) { return null; }

        // The address splits at the first colon only. In "host:9100:x" the port text is "9100:x",
        // which fails to parse. An IPv6 literal is refused the same way, because its host part is
        // cut short and the rest is no valid port.
        string[] parts = trimmed.Split(':', 2);
        string host = parts[0].Trim();
        if (host.Length == 0
            || !host.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            return null;
        }

        if (parts.Length == 1) { return host; }
        // NumberStyles.None admits digits only, so "+80", "-1" and "9,100" are refused. Whitespace
        // around the port is trimmed just before this.
        bool parsed = int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsedPort);
        // The range check also refuses port 0, which parses successfully.
        if (!parsed || parsedPort is < 1 or > 65_535) { return null; }

        port = parsedPort;
        return host;
    }

    /// <summary>
    /// Tidies <paramref name="endpoint"/> into the canonical form its <paramref name="target"/> expects. Network keeps the `host:port` address with the port defaulted; USB and Bluetooth addresses are parsed and formatted by their address types; a spooler queue is its name trimmed.
    /// </summary>
    /// <param name="target">The transport the endpoint names a device on.</param>
    /// <param name="endpoint">The address the configuration screen supplies.</param>
    /// <returns>The canonical endpoint; otherwise `null`.</returns>
    public static string? NormaliseEndpoint(PrintTargetKind target, string endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        switch (target)
        {
            case PrintTargetKind.EscPosNetwork:
                string? host = ParseEndpoint(endpoint, out int port);
                // For example, " printer-1 " becomes "printer-1:9100", and "printer-1: 515"
                // becomes "printer-1:515". The port is always written out, so equal addresses are
                // stored the same way.
                return host is null ? null : string.Create(CultureInfo.InvariantCulture, $"{host}:{port}");
            case PrintTargetKind.EscPosUsb:
                return UsbPrinterAddress.TryParse(endpoint, out UsbPrinterAddress address) ? address.Format() : null;
            case PrintTargetKind.EscPosWindowsQueue:
                string queue = endpoint.Trim();
                return queue.Length == 0 ? null : queue;
            case PrintTargetKind.EscPosBluetooth:
                return BluetoothPrinterAddress.TryParse(endpoint, out BluetoothPrinterAddress bluetooth) ? bluetooth.Format() : null;
            // An unrecognised transport is treated like an invalid address, so the caller refuses
            // it.
            default:
                return null;
        }
    }

    /// <inheritdoc />
    protected override async Task<PrinterConfigurationOutcome> ExecuteAsync(
        UserActor actor,
        PrinterConfigurationRequest request,
        CancellationToken cancellationToken)
    {
        // A null name counts as empty and is refused; the stored name is the trimmed one.
        string name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedNameMissing, Guid.Empty);
        }

        // The stored endpoint is the transport's own address in its canonical form.
        string? endpoint = NormaliseEndpoint(request.Target, request.Endpoint ?? string.Empty);
        if (endpoint is null)
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedEndpointInvalid, Guid.Empty);
        }

        Guid uid = request.Uid;
        // Looks for another printer on this device with the same name, compared without regard to
        // case. The printer being edited is left out so it can keep its own name.
        PrinterConfiguration? existing = printers.ForDevice(deviceOrdinal)
            .FirstOrDefault(stored => stored.Uid != request.Uid && string.Equals(stored.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // A clash with an active printer is always refused. So is any clash while editing.
            // Only an add that matches an archived printer gets through, and it takes over that
            // printer's identifier below. The add then rewrites and revives the archived record
            // instead of creating a second one with the same name.
            if (existing.IsActive || request.Uid != Guid.Empty)
            {
                return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedNameTaken, Guid.Empty);
            }

            uid = existing.Uid;
        }

        // A width's default column count still goes through the 24-160 range check.
        int columns = request.CharactersPerLine ?? PrinterProfile.DefaultCharactersPerLine(request.Width);
        if (columns is < 24 or > 160)
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedColumnsOutOfRange, Guid.Empty);
        }

        if (request.DotsPerInch is < 100 or > 1200)
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedResolutionOutOfRange, Guid.Empty);
        }

        if (request.FeedLinesBeforeCut is < 0 or > 16)
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedFeedLinesOutOfRange, Guid.Empty);
        }

        if (request.DrawerKickPulseMilliseconds is < 2 or > 510)
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedDrawerPulseOutOfRange, Guid.Empty);
        }

        // A shared printer cannot carry a drawer, so the combination is refused rather than saved.
        if (request.DrawerAttached && receiptPrinterShared())
        {
            return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.RefusedSharedPrinterWithDrawer, Guid.Empty);
        }

        // A fresh identifier is drawn only for a genuine add that matched no archived printer.
        // Edits and revivals keep their existing identifier.
        Guid target = uid == Guid.Empty ? ids.NewId() : uid;
        PrinterConfiguration configuration = new(
            target,
            deviceOrdinal,
            name,
            request.Target,
            endpoint,
            PrinterProfile.Create(request.Width, columns, request.Cut, request.FeedLinesBeforeCut, request.DrawerKickPulseMilliseconds, request.DrawerAttached, request.Language, request.DotsPerInch),
            request.IsDefault,
            request.IsActive);
        // The printer is saved before the audit entry is written. If writing the audit entry
        // throws, the saved configuration remains.
        printers.Save(configuration);

        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.Setting,
            target,
            AuditValue.Absent,
            AuditValue.FromText(configuration.Endpoint),
            cancellationToken).ConfigureAwait(false);
        // On success this returns the identifier actually used: new, revived or edited. Every
        // refusal returns Guid.Empty instead.
        return new PrinterConfigurationOutcome(PrinterConfigurationVerdict.Saved, target);
    }
}
