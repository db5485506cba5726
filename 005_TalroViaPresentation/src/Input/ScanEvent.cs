using System;

namespace TalroVia.Presentation.Input;

/// <summary>
/// One scan inside the input seam: the text as captured, which device produced it, and
/// the duration of the capture.
/// </summary>
public readonly record struct ScanEvent(string Text, ScanSource Source, TimeSpan Duration);
