// Stand-in for Unity: VisualTreeAsset with a plain UXML reader, TemplateContainer and the Uxml attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class)]
    public class UxmlElementAttribute : Attribute
    {
        public readonly string name;
        public UxmlElementAttribute() { }
        public UxmlElementAttribute(string uxmlName) { name = uxmlName; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class UxmlAttributeAttribute : Attribute
    {
        public readonly string name;
        public UxmlAttributeAttribute() { }
        public UxmlAttributeAttribute(string name) { this.name = name; }
    }

    public class TemplateContainer : VisualElement
    {
        public string templateId { get; internal set; }
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private XElement m_Root;
        private string m_Directory;
        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        /// <summary>
        /// Unity has no such method; this stub reads the UXML file straight from disk and keeps its
        /// folder for resolving Style paths.
        /// </summary>
        public static VisualTreeAsset FromFile(string path)
        {
            path = Path.GetFullPath(path);
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset.m_Directory = Path.GetDirectoryName(path);
            asset.m_Root = XDocument.Load(path).Root;
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer { templateId = name };
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            if (m_Root == null || target == null) return;
            foreach (var node in m_Root.Elements()) Build(node, target);
        }

        private void Build(XElement node, VisualElement parent)
        {
            var tag = node.Name.LocalName;
            // Only src is read, relative to the UXML file's folder, and a missing file is skipped
            // silently; the path attribute that Unity's Style element also accepts is ignored.
            if (tag == "Style")
            {
                var src = (string)node.Attribute("src");
                if (src != null)
                {
                    var file = Path.Combine(m_Directory ?? string.Empty, src.Split('?')[0].Replace("project://database/", ""));
                    if (File.Exists(file)) parent.styleSheets.Add(StyleSheet.FromFile(file));
                }
                return;
            }
            // Template and Instance get no special handling here, unlike Unity's UXML, so they are
            // dropped with a warning unless a VisualElement type of that name exists.
            var type = FindType(tag);
            if (type == null)
            {
                Debug.LogWarning("UXML: unknown element <" + tag + ">");
                return;
            }
            var element = (VisualElement)Activator.CreateInstance(type);
            foreach (var attribute in node.Attributes())
            {
                if (attribute.IsNamespaceDeclaration) continue;
                SetAttribute(element, attribute.Name.LocalName, attribute.Value);
            }
            parent.Add(element);
            foreach (var child in node.Elements()) Build(child, element);
        }

        private void SetAttribute(VisualElement element, string name, string value)
        {
            switch (name)
            {
                case "name": element.name = value; return;
                case "class":
                    foreach (var c in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(c);
                    return;
                case "style":
                    foreach (var d in StyleSheet.ParseDeclarations(value, null))
                    {
                        foreach (var kv in StyleProperties.Expand(d.name, d.value, null)) element.m_InlineStyle.values[kv.Key] = kv.Value;
                    }
                    element.InvalidateStyle(false, true);
                    return;
            }
            // Other attributes set the writable property of that name ("picking-mode" -> pickingMode).
            var key = name.Replace("-", "");
            var property = element.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.CanWrite && p.GetIndexParameters().Length == 0
                    && (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)
                        || p.GetCustomAttribute<UxmlAttributeAttribute>()?.name == name));
            if (property == null) return;
            var t = property.PropertyType;
            try
            {
                object converted = t == typeof(string) ? value
                    : t.IsEnum ? Enum.Parse(t, value.Replace("-", ""), true)
                    : t == typeof(bool) ? bool.Parse(value)
                    : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
                property.SetValue(element, converted);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                Debug.LogWarning("UXML: attribute " + name + "=\"" + value + "\" does not fit " + element.GetType().Name + "." + property.Name);
            }
        }

        // Element tags map to VisualElement types by class name (or full name) across the loaded assemblies.
        private static Type FindType(string tag)
        {
            lock (s_Types)
            {
                if (s_Types.TryGetValue(tag, out var known)) return known;
                var simple = tag.Substring(tag.LastIndexOf('.') + 1);
                Type found = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    // The name given to UxmlElementAttribute is not consulted here; only a type's
                    // full name, or its simple class name for a dotless tag, matches.
                    found = types.FirstOrDefault(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract
                        && (t.FullName == tag || (t.Name == simple && !tag.Contains('.'))));
                    if (found != null) break;
                }
                if (found != null) s_Types[tag] = found;
                return found;
            }
        }
    }
}
