// Stand-in for the XAML loader of Microsoft.Maui.Controls.Xaml: builds a page's object tree from its XAML, embedded in
// its assembly, at run time.
using System.ComponentModel;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Maui.Controls.Xaml
{
    public static class Extensions
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Loads the embedded XAML whose x:Class is callingType into view.</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : notnull
        {
            var root = callingType.Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml"))
                .Select(n => Load(callingType.Assembly, n)).First(e => (string?)e.Attribute(X + "Class") == callingType.FullName);
            Build(root, view, view);
            return view;
        }

        static XElement Load(Assembly assembly, string name)
        {
            using var stream = assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("No XAML resource " + name);
            return XDocument.Load(stream).Root!;
        }

        /// <summary>Sets the attributes that name a property or an event, then the children: property elements, else Content or Add.</summary>
        static void Build(XElement element, object target, object root)
        {
            var type = target.GetType();
            // In this stub, any attribute value that names a property is passed to the type
            // converter as plain text, so markup extensions such as {Binding} or {StaticResource}
            // are not evaluated as MAUI evaluates them.
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == X + "Name")
                    root.GetType().GetField(attribute.Value, InstanceMembers)!.SetValue(root, target);
                else if (type.GetProperty(attribute.Name.LocalName) is { } property)
                    property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
                else if (type.GetEvent(attribute.Name.LocalName) is { } e)
                    e.AddEventHandler(target, Delegate.CreateDelegate(e.EventHandlerType!, root, attribute.Value));
            }

            if (target is ResourceDictionary { Source: { } source } && element.Attribute("Source") != null)
                Build(Load(root.GetType().Assembly, source.OriginalString), target, target);

            foreach (var child in element.Elements())
            {
                var dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    Add(target, type.GetProperty("Content"), Create(child, root));
                    continue;
                }
                var property = type.GetProperty(child.Name.LocalName[(dot + 1)..])!;
                foreach (var value in child.Elements())
                    Add(target, property, Create(value, root));
            }
        }

        /// <summary>Sets property to value where it takes it, else adds value to the property's collection, or to target itself.</summary>
        static void Add(object target, PropertyInfo? property, object value)
        {
            if (property != null && property.PropertyType.IsInstanceOfType(value) && property.CanWrite)
                property.SetValue(target, value);
            else
            {
                var collection = property == null ? target : property.GetValue(target)!;
                collection.GetType().GetMethod("Add")!.Invoke(collection, [value]);
            }
        }

        static object Create(XElement element, object root)
        {
            // The element's XML namespace is ignored here: every type is looked up only in
            // Microsoft.Maui.Controls, whereas MAUI resolves clr-namespace and other xmlns
            // mappings.
            var value = Activator.CreateInstance(typeof(Application).Assembly.GetType("Microsoft.Maui.Controls." + element.Name.LocalName, true)!)!;
            Build(element, value, root);
            return value;
        }
    }
}
