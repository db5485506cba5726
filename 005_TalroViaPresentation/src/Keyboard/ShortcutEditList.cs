/*
 * Builds two data templates for ShortcutEditRowViewModel items from a service provider. Each
 * builder creates a context and pushes the new template as its parent. It then sets the template's
 * data type and a deferred content factory that points at another builder, pops the parent and
 * returns the template.
 */
using Avalonia;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls;


#pragma warning disable 105, 108, 114, 168, 219, 414

namespace TalroVia.Presentation.Keyboard
{
    public sealed partial class ShortcutEditList : Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_179
        {
            public static unsafe object Build_6(System.IServiceProvider p)
            {
            var ctx = CreateContext(p);
            var deferred = new Avalonia.Markup.Xaml.Templates.DataTemplate();
            // The template stays the context's current parent while its properties are set, so
            // PopParent below must balance this push.
            ctx.PushParent(deferred); 
            deferred.DataType = typeof(global::TalroVia.Presentation.ViewModels.ShortcutEditRowViewModel);
            // Passes Build_7 by function pointer with the same context, so the row's controls are
            // created when the template is applied, not now.
            deferred.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate*<System.IServiceProvider, object>)&Build_7, ctx);
            ctx.PopParent();
            return deferred;
            }
            

            /// <summary>
            /// Follows the same steps as Build_6, but the content comes from Build_9.
            /// </summary>
            public static unsafe object Build_8(System.IServiceProvider p)
            {
            var ctx = CreateContext(p);
            var deferred = new Avalonia.Markup.Xaml.Templates.DataTemplate();
            ctx.PushParent(deferred); 
            deferred.DataType = typeof(global::TalroVia.Presentation.ViewModels.ShortcutEditRowViewModel);
            deferred.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate*<System.IServiceProvider, object>)&Build_9, ctx);
            ctx.PopParent();
            return deferred;
            }
            
        }
    }
}
