/*
 * Stand-in for the WinUI XAML compiler, used only where that compiler can't run (off Windows).
 * For each .xaml with an x:Class it writes what the XAML compiler would: the partial class with its
 * base type, a field for each x:Name, and InitializeComponent(), which loads the XAML at run time
 * with XamlReader.Load, connects each x:Name field and hooks up each event handler the XAML
 * names. For App.xaml (an Application) InitializeComponent loads Application.Resources, and the
 * program entry XamlGeneratedProgram.XamlGeneratedMain() is written beside it.
 * Element types are resolved through the Compilation, like the real compiler resolves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace NasSync.Stubs.XamlStandIn;

/// <summary>
/// Makes the partial class behind each .xaml given as an AdditionalFile.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class XamlStandInGenerator : IIncrementalGenerator
{
    private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string XamlLanguage = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// The namespaces the default XAML namespace stands for, searched in this order.
    /// </summary>
    private static readonly string[] PresentationNamespaces =
    {
        "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Shapes", "Microsoft.UI.Xaml.Documents",
        "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Media.Imaging", "Microsoft.UI.Xaml.Input",
        "Microsoft.UI.Xaml.Data", "Microsoft.UI.Xaml.Automation", "Windows.UI",
    };

    private static readonly DiagnosticDescriptor Unreadable = new(
        "XSI001", "XAML file can't be read", "{0}: {1}", "XamlStandIn", DiagnosticSeverity.Error, true);

    private static readonly DiagnosticDescriptor UnknownType = new(
        "XSI002", "XAML element type not found", "{0}: no type for the element <{1}>", "XamlStandIn", DiagnosticSeverity.Error, true);

    /// <inheritdoc />
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider
            .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Combine(context.CompilationProvider);

        context.RegisterSourceOutput(files, (spc, pair) => Make(spc, pair.Left, pair.Right));
    }

    /// <summary>
    /// Writes the partial class for one .xaml file, or a diagnostic if it can't.
    /// </summary>
    private static void Make(SourceProductionContext spc, AdditionalText file, Compilation compilation)
    {
        var text = file.GetText(spc.CancellationToken)?.ToString();
        if (text == null)
        {
            return;
        }

        XDocument doc;
        try
        {
            doc = XDocument.Parse(text, LoadOptions.None);
        }
        catch (System.Xml.XmlException e)
        {
            spc.ReportDiagnostic(Diagnostic.Create(Unreadable, Location.None, file.Path, e.Message));
            return;
        }

        var root = doc.Root!;
        var xClass = root.Attribute(XName.Get("Class", XamlLanguage))?.Value;
        if (string.IsNullOrEmpty(xClass))
        {
            // A loose dictionary or a file loaded by hand: the compiler makes no class for it either.
            return;
        }

        // No code-behind in this compilation (its file left out of the build): nothing to join.
        if (compilation.GetTypeByMetadataName(xClass!) == null)
        {
            return;
        }

        var rootType = Resolve(root.Name, compilation);
        if (rootType == null)
        {
            spc.ReportDiagnostic(Diagnostic.Create(UnknownType, Location.None, file.Path, root.Name.LocalName));
            return;
        }

        var dot = xClass!.LastIndexOf('.');
        var ns = dot < 0 ? null : xClass.Substring(0, dot);
        var name = xClass.Substring(dot + 1);

        var fields = new List<(string Name, string Type, string Modifier)>();
        var hooks = new List<(string Element, string Type, string Event, string Handler)>();
        var made = 0;

        var isApplication = IsOrDerives(rootType, "Microsoft.UI.Xaml.Application");

        // Elements in the root's name scope only: not property elements (<Grid.ColumnDefinitions>),
        // not the root, and nothing inside a template or a resource dictionary, whose names
        // belong to scopes of their own. An Application's file holds resources only.
        foreach (var element in isApplication ? new List<XElement>() : InScope(root).ToList())
        {
            var type = Resolve(element.Name, compilation);
            if (type == null)
            {
                if (element.Attribute(XName.Get("Name", XamlLanguage)) == null)
                {
                    // Unnamed and of a type not known here: it can have no field, and an event on
                    // it would go unseen, as the loader reports anyway.
                    continue;
                }

                spc.ReportDiagnostic(Diagnostic.Create(UnknownType, Location.None, file.Path, element.Name.LocalName));
                return;
            }

            var xName = element.Attribute(XName.Get("Name", XamlLanguage));
            var modifier = element.Attribute(XName.Get("FieldModifier", XamlLanguage));
            modifier?.Remove();

            foreach (var attribute in element.Attributes().Where(a => a.Name.NamespaceName.Length == 0).ToList())
            {
                if (FindEvent(type, attribute.Name.LocalName) == null)
                {
                    continue;
                }

                if (xName == null)
                {
                    // XamlReader.Load takes no event handlers: the element gets a name to be found by.
                    element.SetAttributeValue(XName.Get("Name", XamlLanguage), "__XamlStandIn" + made++);
                    xName = element.Attribute(XName.Get("Name", XamlLanguage));
                }

                hooks.Add((xName!.Value, Full(type), attribute.Name.LocalName, attribute.Value));
                attribute.Remove();
            }

            if (xName != null && !xName.Value.StartsWith("__XamlStandIn", StringComparison.Ordinal))
            {
                fields.Add((xName.Value, Full(type), (modifier?.Value ?? "private").ToLowerInvariant()));
            }
        }

        root.Attribute(XName.Get("Class", XamlLanguage))!.Remove();
        var code = new StringBuilder();
        code.AppendLine("// <auto-generated> by the XAML stand-in (stubs/XamlStandIn) from " + System.IO.Path.GetFileName(file.Path) + " </auto-generated>");
        code.AppendLine("#nullable disable");
        if (ns != null)
        {
            code.AppendLine("namespace " + ns + ";");
        }

        code.AppendLine();
        code.AppendLine("partial class " + name + " : " + Full(rootType));
        code.AppendLine("{");
        code.AppendLine("    private bool _contentLoaded;");
        foreach (var f in fields)
        {
            code.AppendLine("    " + f.Modifier + " " + f.Type + " " + f.Name + ";");
        }

        code.AppendLine();
        code.AppendLine("    /// <summary>Loads the XAML of " + System.IO.Path.GetFileName(file.Path) + " into this object.</summary>");
        code.AppendLine("    public void InitializeComponent()");
        code.AppendLine("    {");
        code.AppendLine("        if (_contentLoaded) return;");
        code.AppendLine("        _contentLoaded = true;");

        if (isApplication)
        {
            WriteApplication(code, root);
        }
        else
        {
            WriteElement(code, root, rootType, compilation, fields, hooks);
        }

        code.AppendLine("    }");
        code.AppendLine("}");
        if (isApplication)
        {
            WriteProgram(code, name);
        }

        spc.AddSource(name + ".g.cs", SourceText.From(code.ToString(), Encoding.UTF8));
    }

    /// <summary>
    /// App.xaml: its Application.Resources become the application's resources.
    /// </summary>
    private static void WriteApplication(StringBuilder code, XElement root)
    {
        var resources = root.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal));
        if (resources == null)
        {
            return;
        }

        var children = resources.Elements().ToList();
        XElement dictionary;
        if (children.Count == 1 && children[0].Name.LocalName == "ResourceDictionary")
        {
            dictionary = new XElement(children[0]);
        }
        else
        {
            dictionary = new XElement(XName.Get("ResourceDictionary", Presentation), children.Select(c => new XElement(c)));
        }

        // The namespaces declared on the root hold for the dictionary once it stands alone.
        foreach (var declared in root.Attributes().Where(a => a.IsNamespaceDeclaration))
        {
            if (dictionary.Attribute(declared.Name) == null)
            {
                dictionary.SetAttributeValue(declared.Name, declared.Value);
            }
        }

        code.AppendLine("        this.Resources = (global::Microsoft.UI.Xaml.ResourceDictionary)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(" + Literal(dictionary.ToString()) + ");");
    }

    /// <summary>
    /// App.xaml also gives the program's entry. With DISABLE_XAML_GENERATED_MAIN defined the XAML
    /// compiler writes XamlGeneratedProgram.XamlGeneratedMain() in place of its own Main, for the
    /// project's Main to call: it starts the XAML framework on this thread and makes the App.
    /// </summary>
    private static void WriteProgram(StringBuilder code, string name)
    {
        code.AppendLine();
        code.AppendLine("#if DISABLE_XAML_GENERATED_MAIN");
        code.AppendLine("internal static class XamlGeneratedProgram");
        code.AppendLine("{");
        code.AppendLine("    internal static void XamlGeneratedMain()");
        code.AppendLine("    {");
        code.AppendLine("        global::WinRT.ComWrappersSupport.InitializeComWrappers();");
        code.AppendLine("        global::Microsoft.UI.Xaml.Application.Start(_ =>");
        code.AppendLine("        {");
        code.AppendLine("            // Awaits in the App come back to the window's thread.");
        code.AppendLine("            global::System.Threading.SynchronizationContext.SetSynchronizationContext(new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(");
        code.AppendLine("                global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));");
        code.AppendLine("            new " + name + "();");
        code.AppendLine("        });");
        code.AppendLine("    }");
        code.AppendLine("}");
        code.AppendLine("#endif");
    }

    /// <summary>
    /// A page, user control or window: the XAML is loaded as a new object of the root type, then
    /// its named parts are connected and its root properties and content handed to this object.
    /// </summary>
    private static void WriteElement(StringBuilder code, XElement root, INamedTypeSymbol rootType, Compilation compilation,
        List<(string Name, string Type, string Modifier)> fields, List<(string Element, string Type, string Event, string Handler)> hooks)
    {
        var full = Full(rootType);
        // Event handlers set on the root itself: hooked up below, and taken out of the XAML first,
        // since XamlReader.Load takes no event handlers.
        var rootHooks = root.Attributes().Where(a => a.Name.NamespaceName.Length == 0 && FindEvent(rootType, a.Name.LocalName) != null).ToList();
        rootHooks.Remove();
        code.AppendLine("        var loaded = (" + full + ")global::Microsoft.UI.Xaml.Markup.XamlReader.Load(" + Literal(root.ToString()) + ");");

        // A window is no FrameworkElement: its names are found through its content.
        var scope = IsOrDerives(rootType, "Microsoft.UI.Xaml.Window")
            ? "((global::Microsoft.UI.Xaml.FrameworkElement)loaded.Content)"
            : "loaded";

        // Found before the content moves, while the loaded root still holds their name scope.
        foreach (var f in fields)
        {
            code.AppendLine("        this." + f.Name + " = (" + f.Type + ")" + scope + ".FindName(\"" + f.Name + "\");");
        }

        foreach (var h in hooks)
        {
            code.AppendLine("        ((" + h.Type + ")" + scope + ".FindName(\"" + h.Element + "\"))." + h.Event + " += this." + h.Handler + ";");
        }

        // Root attributes (Background="...") and root property elements (<Page.Resources>).
        var properties = root.Attributes()
            .Where(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName.Length == 0)
            .Select(a => a.Name.LocalName)
            .Concat(root.Elements()
                .Where(e => e.Name.LocalName.StartsWith(root.Name.LocalName + ".", StringComparison.Ordinal))
                .Select(e => e.Name.LocalName.Substring(root.Name.LocalName.Length + 1)))
            .Distinct()
            .ToList();

        // The content is taken from the loaded object first: an element has one parent.
        var content = ContentProperty(rootType, compilation);
        if (content != null && root.Elements().Any(e => !e.Name.LocalName.Contains('.')))
        {
            code.AppendLine("        var content = loaded." + content + ";");
            code.AppendLine("        loaded." + content + " = null;");
            code.AppendLine("        this." + content + " = content;");
        }

        foreach (var property in properties.Where(p => p != content))
        {
            if (FindEvent(rootType, property) != null)
            {
                continue;
            }

            if (property == "Resources")
            {
                code.AppendLine("        var resources = loaded.Resources;");
                code.AppendLine("        loaded.Resources = new global::Microsoft.UI.Xaml.ResourceDictionary();");
                code.AppendLine("        this.Resources = resources;");
                continue;
            }

            code.AppendLine("        this." + property + " = loaded." + property + ";");
        }

        foreach (var attribute in rootHooks)
        {
            code.AppendLine("        this." + attribute.Name.LocalName + " += this." + attribute.Value + ";");
        }
    }

    /// <summary>
    /// The elements below the root that share its name scope.
    /// </summary>
    private static IEnumerable<XElement> InScope(XElement parent)
    {
        foreach (var child in parent.Elements())
        {
            var local = child.Name.LocalName;
            if (local.EndsWith("Template", StringComparison.Ordinal) || local.EndsWith(".Resources", StringComparison.Ordinal)
                || local == "ResourceDictionary")
            {
                continue;
            }

            if (!local.Contains('.'))
            {
                yield return child;
            }

            foreach (var below in InScope(child))
            {
                yield return below;
            }
        }
    }

    /// <summary>
    /// The type an element names: the default namespace stands for the WinUI namespaces, and
    /// "using:Some.Namespace" for that namespace.
    /// </summary>
    private static INamedTypeSymbol? Resolve(XName element, Compilation compilation)
    {
        var xmlns = element.NamespaceName;
        IEnumerable<string> namespaces = xmlns == Presentation
            ? PresentationNamespaces
            : xmlns.StartsWith("using:", StringComparison.Ordinal) ? new[] { xmlns.Substring(6) }
            : Array.Empty<string>();

        return namespaces
            .Select(ns => compilation.GetTypeByMetadataName(ns + "." + element.LocalName))
            .FirstOrDefault(t => t != null);
    }

    /// <summary>
    /// The event of that name on the type or one of its bases, or null.
    /// </summary>
    private static IEventSymbol? FindEvent(INamedTypeSymbol type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var found = t.GetMembers(name).OfType<IEventSymbol>().FirstOrDefault();
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The property that the type's [ContentProperty] names, looked up through its bases.
    /// </summary>
    private static string? ContentProperty(INamedTypeSymbol type, Compilation compilation)
    {
        var attribute = compilation.GetTypeByMetadataName("Microsoft.UI.Xaml.Markup.ContentPropertyAttribute");
        for (var t = type; t != null; t = t.BaseType)
        {
            var data = t.GetAttributes().FirstOrDefault(a => SymbolEqualityComparer.Default.Equals(a.AttributeClass, attribute));
            var named = data?.NamedArguments.FirstOrDefault(n => n.Key == "Name").Value.Value as string;
            if (named != null)
            {
                return named;
            }
        }

        return null;
    }

    private static bool IsOrDerives(INamedTypeSymbol type, string fullName)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            if (t.ToDisplayString() == fullName)
            {
                return true;
            }
        }

        return false;
    }

    private static string Full(ITypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

    private static string Literal(string text) => "@\"" + text.Replace("\"", "\"\"") + "\"";
}
