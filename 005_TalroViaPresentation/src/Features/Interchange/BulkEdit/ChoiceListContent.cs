using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// One popup's content: which column it answers for, the choices the shop
/// has already used, and the rules for taking a value that is not on either
/// list. The popup draws this; the screen builds it from the column kind.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
internal sealed class ChoiceListContent
{
    /// <summary>
    /// Starts empty rather than null, so a popup built without a column still draws a title. The
    /// empty suggestions string likewise stands for no values used yet. KeepTypedNote has no
    /// default and stays null until the screen sets it, even where KeepsText is true.
    /// </summary>
    internal string ColumnTitle { get; set; } = string.Empty;

    /// <summary>Easy-mode list: one value per row, names as the grid shows them.</summary>
    internal List<BulkEditChoiceItem> Items { get; } = [];

    /// <summary>Advanced list: values already used on the shop, bar-joined.</summary>
    internal string Suggestions { get; set; } = string.Empty;

    /// <summary>Whether a value that is not on either list may be typed.</summary>
    internal bool KeepsText { get; set; }

    /// <summary>Capitalise each word of a kept typed value.</summary>
    internal bool CapitaliseTyped { get; set; }

    /// <summary>The one-line rule that names and keeps a value that is not on either list.</summary>
    internal Func<string, string> KeepTypedNote { get; set; }
}
