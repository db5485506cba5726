using FluentIcons.Common;
using TalroVia.Domain.Payments;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the payment screen's method list.</summary>
/// <param name="Method">The method the row stands for.</param>
/// <param name="Name">The method's shown name.</param>
/// <param name="Icon">The method's icon.</param>
/// <param name="IsAvailable">Whether the method can take a tender now.</param>
/// <param name="IsSelected">Whether the method is the one being tendered.</param>
public sealed record PaymentMethodOption(PaymentMethod Method, string Name, Symbol Icon, bool IsAvailable, bool IsSelected)
{
    /// <summary>The method's identity.</summary>
    public Guid Uid => Method.Uid;

    /// <summary>The key token that selects the method, if any.</summary>
    public string ShortcutToken => Method.ShortcutToken;
}
