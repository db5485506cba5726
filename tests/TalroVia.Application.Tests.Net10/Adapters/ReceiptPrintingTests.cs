/*
 * Makes two checks on receipts. First, an ESC/POS rendering sent by NetworkReceiptPrinter must
 * reach the NetworkPrinter.dll process unchanged; that process saves what it receives to a file
 * and reports each job on an output line. Second, a receipt whose tax regime was never set must
 * carry the shop's self-verifiable code.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using TalroVia.Adapters.Hardware.Transports;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;

namespace TalroVia.Application.Tests.Adapters;

public sealed class ReceiptPrintingTests
{
    [Fact]
    public async Task A_receipt_rendered_to_esc_pos_reaches_the_network_printer()
    {
        string output = Path.Combine(Path.GetTempPath(), "talrovia-printer-" + Guid.NewGuid().ToString("N") + ".bin");
        using Process printer = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "NetworkPrinter.dll"), "0", output])
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            string banner = (await printer.StandardOutput.ReadLineAsync())!;
            // The first output line names the port the printer process chose.
            int port = int.Parse(Regex.Match(banner, @"127\.0\.0\.1:(\d+)").Groups[1].Value);

            PrinterProfile profile = PrinterProfile.ForWidth(PaperWidth.Mm80);
            ReceiptDocument receipt = new(Guid.NewGuid(), "INV-KHI-2503-000001",
            [
                new ReceiptText("Corner Shop", ReceiptAlignment.Centre),
                new ReceiptAmountRow("Total", "260.60"),
            ]);
            RenderedDocument rendered = EscPosRenderer.Render(receipt, profile, openDrawer: false);

            PrintOutcome outcome = await new NetworkReceiptPrinter("Front", "127.0.0.1", port, profile)
                .SendAsync(rendered.Payload, TimeSpan.FromSeconds(5));
            Assert.True(outcome.Succeeded, outcome.Detail);

            // The next output line reports the job with its size in bytes.
            string job = (await printer.StandardOutput.ReadLineAsync())!;
            Assert.Contains($"job of {rendered.Payload.Length} bytes", job);
            byte[] printed = await File.ReadAllBytesAsync(output);
            Assert.Equal(rendered.Payload, printed);
            // The payload starts with ESC @, the ESC/POS initialise command.
            Assert.Equal([0x1B, 0x40], printed[..2]);
            Assert.True(printed.AsSpan().IndexOf("Corner Shop"u8) >= 0);
        }
        finally
        {
            printer.Kill();
            File.Delete(output);
        }
    }

    [Fact]
    public void A_receipt_whose_tax_regime_was_never_set_carries_the_shop_s_own_code()
    {
        // The default regime is the one never set; with it, the slot gives a SelfVerifiable code
        // and requires no pending notice.
        ReceiptQr? qr = ReceiptQrSlot.Resolve(default, null, "SP1.local");
        Assert.Equal(ReceiptQrKind.SelfVerifiable, qr?.Kind);
        Assert.False(ReceiptQrSlot.RequiresPendingNotice(default));
    }
}
