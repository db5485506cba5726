using System;
using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>The product's plain text box: a <see cref="TextBox"/> styled as every other box.</summary>
public class BrarivanTextBox : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);
}
