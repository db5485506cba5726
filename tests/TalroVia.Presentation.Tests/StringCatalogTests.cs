using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TalroVia.Application.Settings;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Tests;

/// <summary>The English string catalog against the code that asks it: a key without a text shows as «key» on screen,
/// and a text without a placeholder the code fills drops that figure from the sentence.</summary>
public sealed class StringCatalogTests
{
    private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    [Fact]
    public void Every_key_the_code_declares_has_a_text_naming_the_placeholders_the_code_fills()
    {
        StringCatalog english = EmbeddedCatalogs.LoadEnglish();
        // The keys the program's types hold (fields, properties, their lists and maps, and a key per value of an enum
        // a method maps), each member by the type and member names the source calls it with.
        var members = new Dictionary<(string Type, string Member), string>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (Type type in typeof(ResourceKey).Assembly.GetTypes().Where(type => !type.ContainsGenericParameters))
        {
            foreach (MemberInfo member in type.GetMembers(Statics))
            {
                object? value = member switch
                {
                    FieldInfo field when HoldsKeys(field.FieldType) => field.GetValue(null),
                    PropertyInfo property when HoldsKeys(property.PropertyType) && property is { GetMethod: not null } && property.GetIndexParameters().Length == 0 => property.GetValue(null),
                    MethodInfo method when method.ReturnType == typeof(ResourceKey) && !method.ContainsGenericParameters && method.GetParameters() is [{ ParameterType.IsEnum: true } only]
                        => Enum.GetValues(only.ParameterType).Cast<object>().Select(each => KeyOf(method, each)).ToList(),
                    _ => null,
                };
                foreach (ResourceKey key in Flatten(value))
                    keys.Add(key.Value);
                if (value is ResourceKey { IsPresent: true } one)
                    members[(type.Name, member.Name)] = one.Value;
            }
        }
        keys.UnionWith(ProductsImportProblemStringKeys.All.SelectMany(problem =>
            new[] { ProductsImportProblemStringKeys.MessageOf(problem).Value, ProductsImportProblemStringKeys.FixOf(problem).Value }));
        // The statements name each ledger account by its chart's key.
        keys.UnionWith(ChartOfAccounts.All.Select(account => account.LabelKey));
        string root = Root();
        foreach (string layout in Directory.EnumerateFiles(Path.Combine(root, "005_TalroViaPresentation", "src"), "*.axaml", SearchOption.AllDirectories))
            keys.UnionWith(Regex.Matches(File.ReadAllText(layout), @"\{\w+:(?:Tr|T|Loc|Localize|Localized|Translate)\s+(?:Key=)?([\w.-]+)").Select(match => match.Groups[1].Value));

        // Each call whose named placeholders can be read in place, in the files each part builds; a key called in several
        // places lacks the names that each of those calls fills.
        var lacking = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var misread = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string file in BuiltSources(root))
        {
            string source = File.ReadAllText(file);
            // A setting's own label and explanation, named through its definition (the setup pages' For(...) names both).
            foreach (Match named in Regex.Matches(source, @"(?:SettingsStringKeys\.(?<part>Label|Explanation)|\bFor)\(SettingsCatalog\.(?<name>\w+)\b"))
            {
                if (typeof(SettingsCatalog).GetProperty(named.Groups["name"].Value)?.GetValue(null) is SettingDefinition setting)
                    keys.UnionWith(named.Groups["part"].Value switch { "Label" => [setting.LabelKey], "Explanation" => [setting.ExplanationKey], _ => new[] { setting.LabelKey, setting.ExplanationKey } });
            }
            // A setting a page asks to confirm, picked by id in a switch: its label and its consequence.
            foreach (Match asked in Regex.Matches(source, @"(?:""[\w.]+""|_)\s*=>\s*(?:\(SettingDefinition\))?SettingsCatalog\.(?<name>\w+)"))
            {
                if (typeof(SettingsCatalog).GetProperty(asked.Groups["name"].Value)?.GetValue(null) is SettingDefinition setting)
                    keys.UnionWith(new[] { setting.LabelKey, setting.ConsequenceKey }.OfType<string>());
            }
            string[] types = [.. Regex.Matches(source, @"(?:\b(?:class|record|struct)\s+|using static (?:\w+\.)*)(\w+)\b").Select(match => match.Groups[1].Value)];
            // A line made from a key and its values (new(SomeStringKeys.Key, …)) is read as a Text.
            foreach (Match call in Regex.Matches(source, @"(?:\.(?<how>Text|Plural)|\b(?<how>new)(?=\(\s*\w*StringKeys\.))\(\s*(?:(?:\w+\.)*(?<type>\w+)\.)?(?<member>\w+)\s*[,)]"))
            {
                string member = call.Groups["member"].Value;
                string? key = call.Groups["type"].Success ? members.GetValueOrDefault((call.Groups["type"].Value, member))
                    : types.Select(type => members.GetValueOrDefault((type, member))).FirstOrDefault(found => found is not null);
                if (key is null || !english.TryGet(ResourceKey.For(key), out StringResource? resource))
                    continue;
                // The localiser throws when a counted text is read with Text, or a single one with Plural.
                if (resource.IsPlural != (call.Groups["how"].Value == "Plural"))
                    misread.Add($"{key} read with {call.Groups["how"].Value}");
                string arguments = WithoutInnerCalls(source[call.Index..Close(source, call.Groups["how"].Index + call.Groups["how"].Length)]);
                // Names the call fills with one same value are alternatives: the text needs one of them.
                var passed = Regex.Matches(arguments, @"\[\s*""(?<name>\w+)""\s*\]\s*=\s*(?<value>[^,}\r\n]+)|(?<!ToString|With|Replace|Equals|Contains|Format|Property)\(\s*""(?<name>\w+)""\s*,\s*(?<value>[^,()]*(?:\([^()]*\)[^,()]*)*)")
                    .Where(match => call.Groups["how"].Value != "Plural" || match.Groups["name"].Value != "count")
                    .GroupBy(match => match.Groups["value"].Value.Trim(), match => match.Groups["name"].Value);
                IReadOnlyList<string> named = NamedPlaceholders.NamesIn(resource!.IsPlural ? resource.Form(PluralCategory.Other) : resource.Text!);
                HashSet<string> here = [.. passed.Where(same => !same.Intersect(named).Any()).Select(same => string.Join("}/{", same.Distinct()))];
                // A call with the key alone fills nothing; one whose arguments cannot be read here is left out.
                if (!passed.Any() && !call.Value.EndsWith(')'))
                    continue;
                if (lacking.TryGetValue(key, out HashSet<string>? before))
                    before.IntersectWith(here);
                else
                    lacking[key] = here;
            }
        }
        Assert.Empty(keys.Where(key => !english.TryGet(ResourceKey.For(key), out _)).Order());
        Assert.Empty(misread);
        Assert.Empty(lacking.Where(each => each.Value.Count > 0).Select(each => $"{each.Key} lacks {{{string.Join("}, {", each.Value)}}}").Order());
    }

    private static bool HoldsKeys(Type type) => type == typeof(ResourceKey)
        || type.IsArray && HoldsKeys(type.GetElementType()!) || type.IsGenericType && type.GetGenericArguments().Any(HoldsKeys);

    private static ResourceKey KeyOf(MethodInfo method, object value)
    {
        try { return (ResourceKey)method.Invoke(null, [value])!; }
        catch (TargetInvocationException) { return default; }
    }

    private static IEnumerable<ResourceKey> Flatten(object? value) => value switch
    {
        ResourceKey key => key.IsPresent ? [key] : [],
        string => [],
        IEnumerable many => many.Cast<object?>().SelectMany(Flatten),
        ITuple tuple => Enumerable.Range(0, tuple.Length).SelectMany(index => Flatten(tuple[index])),
        null => [],
        _ => value.GetType() is { IsGenericType: true } pair && pair.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)
            ? Flatten(pair.GetProperty("Value")!.GetValue(value)) : [],
    };

    /// <summary>The C# files under each part's src/ that its project does not leave out.</summary>
    private static IEnumerable<string> BuiltSources(string root) =>
        Directory.EnumerateDirectories(root, "0*").SelectMany(part => Directory.EnumerateFiles(part, "*.csproj"))
            .SelectMany(project =>
            {
                string part = Path.GetDirectoryName(project)!;
                Regex[] removed = [.. Regex.Matches(File.ReadAllText(project), @"<Compile Remove=""([^""]+)""")
                    .Select(match => new Regex("^" + Regex.Escape(match.Groups[1].Value).Replace(@"\*", "[^/]*") + "$"))];
                return Directory.EnumerateFiles(Path.Combine(part, "src"), "*.cs", SearchOption.AllDirectories)
                    .Where(file => !removed.Any(remove => remove.IsMatch(Path.GetRelativePath(part, file).Replace('\\', '/'))));
            });

    private static int Close(string source, int open)
    {
        for (int index = open, depth = 0; index < source.Length; index++)
        {
            depth += source[index] == '(' ? 1 : source[index] == ')' ? -1 : 0;
            if (depth == 0)
                return index + 1;
        }
        return source.Length;
    }

    /// <summary>A call's arguments without the localiser calls inside them, whose placeholders are their own.</summary>
    private static string WithoutInnerCalls(string call)
    {
        Match inner = Regex.Match(call[1..], @"\.(?:Text|Plural)\(");
        return inner.Success
            ? WithoutInnerCalls(call[..(inner.Index + 1)] + call[Close(call, inner.Index + inner.Length)..])
            : call;
    }

    private static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>The settings search lists the Receipt design page's settings by their names, not as «setting.receipt.design.…» keys.</summary>
    [Fact]
    public async Task The_settings_search_names_the_receipt_design_settings()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var found = host.BuildSetupSearchIndex().Search("receipt", 500)
                .Where(hit => hit.Entry.Destination == TalroVia.Presentation.Navigation.NavigationDestination.SetupReceiptDesign).ToList();
            Assert.NotEmpty(found);
            Assert.Empty(found.SelectMany(hit => new[] { hit.Label, hit.Entry.Explanation is { } why ? host.InterfaceLanguages.Text(why) : "" })
                .Where(text => text.StartsWith('«')));
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The till's search counts a single hit in the singular on its See all line.</summary>
    [AvaloniaFact]
    public async Task The_till_search_counts_one_result_in_the_singular()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
                { Name = "Saffron Lassi", Price = TalroVia.Core.Monetary.Money.FromDecimal(180m, host.BaseCurrency), UnitCode = "piece" });
            var (shown, shell, window) = StartTests.OpenShell(host);
            // The shell ignores a move to the screen already selected: step away first.
            shell.NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.Customers);
            shell.NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.Sales);
            var view = Assert.IsType<TalroVia.Presentation.Sales.SalesView>(shown[^1]);
            window.Content = view;
            window.UpdateLayout();
            view.OnPageShown(true);
            view.GetVisualDescendants().OfType<TalroVia.Presentation.Views.ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "PART_Box").Focus();
            window.KeyTextInput("saffron");
            var picker = Assert.IsType<TalroVia.Presentation.ViewModels.SalesViewModel>(view.DataContext).Picker;
            await StartTests.Until(() => picker.HasSeeAll, () => picker.SeeAllText);
            Assert.Equal("See 1 result", picker.SeeAllText);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
