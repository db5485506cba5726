using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using FluentIcons.Common;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Opción de cuenta al cobrar una venta: glifo según el tipo de cuenta,
/// nombre, detalle y, si lo hay, el saldo.
/// </summary>
public sealed record AccountChoice(
    Guid Uid, string Name, string Detail, AccountKindIcon Kind, Core.Monetary.Money? Balance)
{
    /// <summary>
    /// Cash, Bank, Card and Wallet get their own glyphs. Any other value, including one not listed
    /// here, falls back to the generic wallet symbol, so a new kind still shows an icon.
    /// </summary>
    public static Symbol GlyphOf(AccountKindIcon kind) => kind switch
    {
        AccountKindIcon.Cash => Symbol.Money,
        AccountKindIcon.Bank => Symbol.Building,
        AccountKindIcon.Card => Symbol.CreditCardToolbox,
        AccountKindIcon.Wallet => Symbol.PhoneShake,
        _ => Symbol.Wallet,
    };
}
