/*
 * Builds two code-defined data templates, each matching one view model type and producing its
 * content through a delegate run whenever the template is applied.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;

namespace TalroVia.Presentation.Setup;

public sealed partial class ReturnsPageView : UserControl
{
    private static DataTemplate CreateReturnGoesChoiceTemplate()
    {
        DataTemplate template = new DataTemplate();
        // DataType limits this template to ReturnGoesChoiceViewModel items.
        template.DataType = typeof(ReturnGoesChoiceViewModel);
        // The delegate passes the service provider straight to the builder.
        template.Content = new Func<IServiceProvider?, object?>(services => BuildReturnGoesChoiceContent(services));
        return template;
    }

    private static DataTemplate CreateReasonRowTemplate()
    {
        DataTemplate template = new DataTemplate();
        template.DataType = typeof(ReasonRowViewModel);
        template.Content = new Func<IServiceProvider?, object?>(services => BuildReasonRowContent(services));
        return template;
    }
}
