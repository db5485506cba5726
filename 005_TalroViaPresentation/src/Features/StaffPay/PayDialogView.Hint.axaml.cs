using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Dialog de pago de pedido — layout 2-col.
/// Col izquierda: teclado numérico + input de monto + efectivo rápido.
/// Col derecha: badge KDS + resumen pedido + métodos de pago + confirmar.
///
/// MODELO DE NEGOCIO:
/// - El pedido queda registrado SIEMPRE al confirmar (aunque falte dinero).
/// - Se permite múltiples métodos de pago acumulativos.
/// - Si falta dinero: queda en cuenta (deuda del customer).
/// - Si sobra: se muestra vuelto.
/// </summary>
public sealed partial class PayDialogView : UserControl
{
    /// <summary>
    /// Texto de ayuda enlazado al propio dato, con estilo "hint" y ajuste de línea.
    /// </summary>
    private static TextBlock BuildHintText()
    {
        var text = new TextBlock();
        // The "." path binds to the inherited DataContext itself, so the text shows that whole
        // value, typically a string; a null context leaves it empty.
        text.Bind(TextBlock.TextProperty, new Binding("."));
        // Lets any "TextBlock.hint" style selectors in scope restyle this text.
        text.Classes.Add("hint");
        // Without wrapping, long hints stay on one line and are clipped.
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
}
