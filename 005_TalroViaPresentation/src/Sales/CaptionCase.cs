using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TalroVia.Presentation.Sales;

/// <summary>Caption strings are resources rendered through a presentation case converter, so an
/// authored capitalisation is not hard-coded into the text.</summary>
public static class CaptionCase
{
    /// <summary>The upper-case converter for the panel captions, using the operator's
    /// CurrentUICulture.</summary>
    public static readonly IValueConverter Upper =
        new FuncValueConverter<string, string>(
            text => text?.ToUpper(CultureInfo.CurrentUICulture) ?? string.Empty);
}
