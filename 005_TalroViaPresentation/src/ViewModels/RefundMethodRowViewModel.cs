/*
 * Immutable record for one refund method row: its index, mode, method id, label, icon, and
 * enabled, selected and original flags.
 */
namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;
using TalroVia.Application.Sales;
using System;

public sealed record RefundMethodRowViewModel(int Index, RefundMode Mode, Guid MethodUid, string Name, Symbol Icon, bool IsEnabled, bool IsSelected, string Detail, bool IsOriginal = false)
{
    /// <summary>
    /// True only when Detail has at least one character.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;
}
