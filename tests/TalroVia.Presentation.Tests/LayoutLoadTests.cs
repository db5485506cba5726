using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace TalroVia.Presentation.Tests;

/// <summary>
/// Every layout the program compiles, that can be built on its own, builds and renders on the headless
/// platform under the program's own App: a missing resource, style or template fails it.
/// </summary>
public sealed class LayoutLoadTests
{
    private static IEnumerable<Type> StandaloneLayouts() =>
        typeof(App).Assembly.GetTypes()
            .Where(type => typeof(Control).IsAssignableFrom(type) && !type.IsAbstract && !type.IsGenericTypeDefinition
                && type.GetMethod("InitializeComponent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is not null
                && type.GetConstructor(Type.EmptyTypes) is not null);

    [AvaloniaFact]
    public void Every_standalone_layout_builds_and_renders()
    {
        List<string> failures = [];
        int built = 0;
        foreach (Type type in StandaloneLayouts())
        {
            try
            {
                Control control = (Control)Activator.CreateInstance(type)!;
                Window host = control as Window ?? new Window { Content = control };
                host.Show();
                host.UpdateLayout();
                host.Close();
                built++;
            }
            catch (Exception fault)
            {
                Exception inner = fault is TargetInvocationException { InnerException: { } cause } ? cause : fault;
                failures.Add(type.FullName + ": " + inner.GetType().Name + ": " + inner.Message);
            }
        }

        Assert.True(built > 0);
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }
}
