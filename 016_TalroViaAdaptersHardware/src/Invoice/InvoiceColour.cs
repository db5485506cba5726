/*
 * Defines an RGB colour value with a fixed palette and two drawable marks, text and filled box,
 * that carry it. Each type is tagged with the BasicBilling edition feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Invoice;

[EditionFeature(Feature.BasicBilling)]
public readonly record struct InvoiceColour(byte Red, byte Green, byte Blue)
{
    /// <summary>
    /// Each palette property builds a new three-byte value on every read, since it uses an
    /// expression body.
    /// </summary>
    public static InvoiceColour Ink => new(17, 24, 39);
    public static InvoiceColour Muted => new(91, 99, 112);
    public static InvoiceColour Rule => new(201, 206, 214);
    public static InvoiceColour Hairline => new(229, 231, 235);
    public static InvoiceColour Panel => new(241, 243, 245);
    public static InvoiceColour Paper => new(255, 255, 255);
    public static InvoiceColour Alert => new(180, 35, 24);
}

[EditionFeature(Feature.BasicBilling)]
public sealed record InvoiceTextMark(double X, double Baseline, string Text, double Size, InvoiceFont Font, InvoiceColour Colour) : InvoiceMark;

[EditionFeature(Feature.BasicBilling)]
public sealed record InvoiceBoxMark(double X, double Y, double Width, double Height, InvoiceColour Fill) : InvoiceMark;
