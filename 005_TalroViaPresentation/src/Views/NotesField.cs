using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>A box for a few lines of notes: it wraps and takes Enter as a new line.</summary>
public sealed class NotesField : TextBox
{
    public NotesField()
    {
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
    }

    protected override Type StyleKeyOverride => typeof(TextBox);
}
