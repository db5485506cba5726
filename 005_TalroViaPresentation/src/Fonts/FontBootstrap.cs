/*
 * Registers the bundled Nastaliq and Naskh families as the app-wide font fallbacks on an
 * AppBuilder and returns it for chaining.
 */
using Avalonia;
using Avalonia.Media;
using TalroVia.Presentation.Fonts;
using System;

namespace TalroVia.Presentation.Fonts;

public static class FontBootstrap
{
    public static AppBuilder WithBundledFonts(this AppBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder.With(new FontManagerOptions()
        {
            FontFallbacks = [..AppFonts.Fallbacks]
        });
    }
}
