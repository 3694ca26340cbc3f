// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): a small XAML loader on System.Xml,
// resource dictionaries, styles, templates and one-way bindings.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>Builds objects from XAML: elements, attributes, attached properties, property elements,
    /// x:Name, x:Key, event attributes, {StaticResource}, {Binding}, {TemplateBinding} and {x:Null}.</summary>
    internal sealed class XamlLoader
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives",
            "System.Windows.Media", "System.Windows.Media.Imaging"
        };

        private readonly List<object> scopes;
        private readonly object root;
        private readonly FrameworkElement templatedParent;
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        internal XamlLoader(IEnumerable<object> scopes, object root, FrameworkElement templatedParent)
        {
            this.scopes = new List<object>(scopes);
            this.root = root;
            this.templatedParent = templatedParent;
        }

        /// <summary>Loads XAML into an existing root object (an x:Class view, a ResourceDictionary).</summary>
        internal static void LoadInto(object component, Uri uri)
        {
            var document = new XmlDocument();
            using (var stream = Application.GetResourceStream(uri).Stream) document.Load(stream);
            var loader = new XamlLoader(new object[0], component, null);
            loader.Fill(component, document.DocumentElement);
            var element = component as FrameworkElement;
            if (element != null) element.NameScope = loader.Names;
        }

        internal object Create(XmlElement el)
        {
            if (el.NamespaceURI == XamlNamespace) throw new NotSupportedException("x:" + el.LocalName);
            var type = ResolveType(el.NamespaceURI, el.LocalName);
            var obj = Activator.CreateInstance(type);
            var template = obj as FrameworkTemplate;
            if (template != null)
            {
                SetAttributes(template, el);
                template.Content = el.ChildNodes.OfType<XmlElement>().FirstOrDefault();
                template.Scopes = scopes.ToList();
                return template;
            }
            Fill(obj, el);
            return obj;
        }

        internal void Fill(object obj, XmlElement el)
        {
            bool scope = obj is FrameworkElement || obj is ResourceDictionary;
            if (scope) scopes.Add(obj);
            var children = el.ChildNodes.OfType<XmlElement>().ToList();
            foreach (var child in children.Where(c => c.LocalName.EndsWith(".Resources"))) SetPropertyElement(obj, child);
            SetAttributes(obj, el);
            foreach (var child in children.Where(c => !c.LocalName.EndsWith(".Resources")))
            {
                if (child.LocalName.Contains(".")) SetPropertyElement(obj, child);
                else AddContent(obj, Create(child), child);
            }
            var text = el.ChildNodes.OfType<XmlText>().FirstOrDefault();
            if (text != null) AddContent(obj, text.Value.Trim(), el);
            if (scope) scopes.Remove(obj);
        }

        private void SetAttributes(object obj, XmlElement el)
        {
            foreach (XmlAttribute attribute in el.Attributes)
            {
                if (attribute.Prefix == "xmlns" || attribute.Name == "xmlns") continue;
                if (attribute.NamespaceURI == XamlNamespace)
                {
                    if (attribute.LocalName == "Name") SetName(obj, attribute.Value);
                    continue;
                }
                string name = attribute.LocalName, value = attribute.Value;
                if (name == "Name") SetName(obj, value);
                if (name.Contains("."))
                {
                    var dp = AttachedProperty(el, attribute.Prefix, name);
                    ((DependencyObject)obj).SetValue(dp, Coerce(ConvertMarkup(value, el, dp.PropertyType), dp.PropertyType, el));
                    continue;
                }
                var evt = obj.GetType().GetEvent(name);
                if (evt != null)
                {
                    var method = root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    evt.AddEventHandler(obj, Delegate.CreateDelegate(evt.EventHandlerType, root, method));
                    continue;
                }
                SetProperty(obj, name, value, el);
            }
        }

        private void SetName(object obj, string name)
        {
            Names[name] = obj;
            var property = FindProperty(obj.GetType(), "Name");
            if (property != null && property.CanWrite) property.SetValue(obj, name, null);
        }

        private DependencyProperty AttachedProperty(XmlElement el, string prefix, string name)
        {
            var parts = name.Split('.');
            var owner = ResolveType(el.GetNamespaceOfPrefix(prefix ?? string.Empty), parts[0]);
            return (DependencyProperty)owner.GetField(parts[1] + "Property", BindingFlags.Static | BindingFlags.Public).GetValue(null);
        }

        private void SetProperty(object obj, string name, string value, XmlElement el)
        {
            var property = FindProperty(obj.GetType(), name);
            if (property == null) throw new XamlParseException(obj.GetType().Name + " has no property " + name);
            if (value.StartsWith("{Binding"))
            {
                var target = (FrameworkElement)obj;
                var expression = new BindingExpression(target, property, ParseBinding(value, el));
                target.Bindings.Add(expression);
                expression.Attach(target.DataContext);
                return;
            }
            if (value.StartsWith("{TemplateBinding"))
            {
                var source = templatedParent;
                var sourceProperty = FindProperty(source.GetType(), value.Substring(16).TrimEnd('}').Trim());
                Action update = () => property.SetValue(obj, Coerce(sourceProperty.GetValue(source, null), property.PropertyType, el), null);
                source.ValueChanged += dp => { if (dp.Name == sourceProperty.Name) update(); };
                update();
                return;
            }
            property.SetValue(obj, Coerce(ConvertMarkup(value, el, property.PropertyType), property.PropertyType, el), null);
        }

        private void SetPropertyElement(object obj, XmlElement child)
        {
            var parts = child.LocalName.Split('.');
            var values = child.ChildNodes.OfType<XmlElement>().Select(Create).ToList();
            var property = FindProperty(obj.GetType(), parts[1]);
            var owner = ResolveType(child.NamespaceURI, parts[0]);
            if (property == null || !owner.IsAssignableFrom(obj.GetType()))
            {
                var list = (IList)owner.GetMethod("Get" + parts[1]).Invoke(null, new[] { obj });
                foreach (var value in values) list.Add(value);
                return;
            }
            var current = property.GetValue(obj, null);
            if (values.Count == 1 && property.CanWrite && property.PropertyType.IsInstanceOfType(values[0]) && !(current is IList && current != null && !(values[0] is IList)))
            {
                property.SetValue(obj, values[0], null);
                return;
            }
            for (int i = 0; i < values.Count; i++) AddTo(current, values[i], child.ChildNodes.OfType<XmlElement>().ElementAt(i));
        }

        private void AddContent(object obj, object value, XmlElement el)
        {
            if (obj is ResourceDictionary) { AddTo(obj, value, el); return; }
            var attribute = (ContentPropertyAttribute)Attribute.GetCustomAttribute(obj.GetType(), typeof(ContentPropertyAttribute), true);
            if (attribute == null) throw new XamlParseException(obj.GetType().Name + " takes no content");
            var property = FindProperty(obj.GetType(), attribute.Name);
            var current = property.GetValue(obj, null);
            if (current is IList && !property.PropertyType.IsInstanceOfType(value)) AddTo(current, value, el);
            else property.SetValue(obj, Coerce(value, property.PropertyType, el), null);
        }

        private static void AddTo(object collection, object value, XmlElement el)
        {
            var dictionary = collection as ResourceDictionary;
            if (dictionary != null)
            {
                var key = el.GetAttribute("Key", XamlNamespace);
                dictionary.Add(string.IsNullOrEmpty(key) ? (object)((Style)value).TargetType : key, value);
                return;
            }
            ((IList)collection).Add(value);
        }

        /// <summary>Resolves {StaticResource k} and {x:Null}; other text stays as it is for conversion.</summary>
        private object ConvertMarkup(string value, XmlElement el, Type type)
        {
            if (value.StartsWith("{StaticResource"))
            {
                var key = value.Substring(15).TrimEnd('}').Trim();
                var found = FindResource(key);
                if (found == null) throw new XamlParseException("Resource not found: " + key);
                return found;
            }
            if (value.StartsWith("{x:Null")) return null;
            return value;
        }

        private object FindResource(object key)
        {
            for (int i = scopes.Count - 1; i >= 0; i--)
            {
                var dictionary = scopes[i] as ResourceDictionary;
                var element = scopes[i] as FrameworkElement;
                if (dictionary == null && element != null && element.HasResources) dictionary = element.Resources;
                if (dictionary != null && dictionary.Contains(key)) return dictionary[key];
            }
            return templatedParent != null ? templatedParent.FindResource(key) : null;
        }

        private Binding ParseBinding(string text, XmlElement el)
        {
            var binding = new Binding();
            var body = text.Substring(1, text.Length - 2).Substring("Binding".Length);
            foreach (var part in SplitArguments(body))
            {
                int eq = part.IndexOf('=');
                string name = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                string value = eq < 0 ? part : part.Substring(eq + 1).Trim();
                switch (name)
                {
                    case "Path": binding.Path = new PropertyPath(value); break;
                    case "Converter": binding.Converter = (IValueConverter)ConvertMarkup(value, el, typeof(IValueConverter)); break;
                    case "ConverterParameter": binding.ConverterParameter = ConvertMarkup(value, el, typeof(object)); break;
                    // Only Path, Converter and ConverterParameter are read here, and any other
                    // argument throws XamlParseException; Silverlight's Binding also takes
                    // arguments such as Mode, ElementName, Source and RelativeSource, and with
                    // Mode=TwoWay it writes target changes back to the source, which this stub
                    // never does.
                    default: throw new XamlParseException("Binding has no " + name);
                }
            }
            return binding;
        }

        private static IEnumerable<string> SplitArguments(string body)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= body.Length; i++)
            {
                if (i == body.Length || (body[i] == ',' && depth == 0))
                {
                    var part = body.Substring(start, i - start).Trim();
                    if (part.Length > 0) yield return part;
                    start = i + 1;
                }
                else if (body[i] == '{') depth++;
                else if (body[i] == '}') depth--;
            }
        }

        internal static Type ResolveType(string namespaceUri, string name)
        {
            IEnumerable<string> namespaces = PresentationNamespaces;
            if (namespaceUri.StartsWith("clr-namespace:"))
                namespaces = new[] { namespaceUri.Substring(14).Split(';')[0] };
            foreach (var ns in namespaces)
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = assembly.GetType(ns + "." + name);
                    if (type != null) return type;
                }
            throw new XamlParseException("Unknown type: " + name + " in " + namespaceUri);
        }

        /// <summary>The most derived public property of that name (a "new" property hides its base's).</summary>
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null) return property;
            }
            return null;
        }

        /// <summary>Brings a value to the property's type; text is converted as XAML converts attribute values.</summary>
        internal static object Coerce(object value, Type type, XmlElement el)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null && value != null) type = underlying;
            if (value == null) return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.CurrentCulture);
            var text = value as string;
            if (text == null) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            var numbers = new Func<double[]>(() => text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray());
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(double)) return text == "Auto" ? double.NaN : double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Thickness))
            {
                var n = numbers();
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            // Only the first number is used, so "4,4,0,0" gives 4 on every corner; Silverlight
            // reads either one value or four values, one per corner.
            if (type == typeof(CornerRadius)) return new CornerRadius(numbers()[0]);
            if (type == typeof(Point)) return new Point(numbers()[0], numbers()[1]);
            if (type == typeof(GridLength))
            {
                if (text == "Auto") return new GridLength(1, GridUnitType.Auto);
                if (text.EndsWith("*")) return new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
                return new GridLength(double.Parse(text, CultureInfo.InvariantCulture), GridUnitType.Pixel);
            }
            if (type == typeof(Color)) return Color.Parse(text);
            if (type.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(Color.Parse(text));
            if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(Type))
            {
                var parts = text.Split(':');
                return parts.Length == 1 ? ResolveType(el.GetNamespaceOfPrefix(string.Empty), parts[0])
                    : ResolveType(el.GetNamespaceOfPrefix(parts[0]), parts[1]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }
}

namespace System.Windows
{
    using System.Windows.Markup;

    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> entries = new Dictionary<object, object>();
        private Uri source;

        public ResourceDictionary() { MergedDictionaries = new List<ResourceDictionary>(); }

        public List<ResourceDictionary> MergedDictionaries { get; private set; }

        /// <summary>Setting it loads the entries of that XAML file.</summary>
        public Uri Source
        {
            get { return source; }
            set { source = value; XamlLoader.LoadInto(this, value); }
        }

        public object this[object key]
        {
            get
            {
                object value;
                if (entries.TryGetValue(key, out value)) return value;
                var merged = MergedDictionaries.LastOrDefault(d => d.Contains(key));
                return merged != null ? merged[key] : null;
            }
            set { entries[key] = value; }
        }

        /// <summary>
        /// A key that is already present is replaced here; Silverlight's ResourceDictionary.Add
        /// throws on a duplicate key.
        /// </summary>
        public void Add(object key, object value) { entries[key] = value; }

        public bool Contains(object key)
        {
            return entries.ContainsKey(key) || MergedDictionaries.Any(d => d.Contains(key));
        }
    }

    public sealed class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        private static readonly Dictionary<Assembly, ResourceDictionary> themes = new Dictionary<Assembly, ResourceDictionary>();

        public Style() { Setters = new List<Setter>(); }

        public Type TargetType { get; set; }
        public List<Setter> Setters { get; private set; }

        /// <summary>The Style keyed by the type in its assembly's Themes/generic.xaml, if any.</summary>
        internal static Style Default(Type key)
        {
            if (key == null) return null;
            ResourceDictionary theme;
            lock (themes)
            {
                if (!themes.TryGetValue(key.Assembly, out theme))
                {
                    theme = new ResourceDictionary();
                    var uri = new Uri("/" + key.Assembly.GetName().Name + ";component/Themes/generic.xaml", UriKind.Relative);
                    if (Application.GetResourceStream(uri) != null) theme.Source = uri;
                    themes[key.Assembly] = theme;
                }
            }
            return theme[key] as Style;
        }

        /// <summary>Dependency properties get the value below local values; other properties are set.</summary>
        internal void Apply(FrameworkElement element)
        {
            foreach (var setter in Setters)
            {
                var field = element.GetType().GetField(setter.Property + "Property", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                if (field != null)
                {
                    var dp = (DependencyProperty)field.GetValue(null);
                    element.SetStyleValue(dp, XamlLoader.Coerce(setter.Value, dp.PropertyType, null));
                    continue;
                }
                // A setter that names a plain CLR property is set directly here; in Silverlight, a
                // Setter's Property must be a dependency property.
                var property = XamlLoader.FindProperty(element.GetType(), setter.Property);
                property.SetValue(element, XamlLoader.Coerce(setter.Value, property.PropertyType, null), null);
            }
        }
    }

    public abstract class FrameworkTemplate
    {
        internal XmlElement Content { get; set; }
        internal List<object> Scopes { get; set; }

        internal FrameworkElement LoadContent(FrameworkElement templatedParent, out Dictionary<string, object> names)
        {
            var loader = new XamlLoader(Scopes, templatedParent, templatedParent);
            var element = (FrameworkElement)loader.Create(Content);
            names = loader.Names;
            return element;
        }

        internal FrameworkElement LoadContent()
        {
            Dictionary<string, object> names;
            var element = LoadContent(null, out names);
            element.NameScope = names;
            return element;
        }
    }

    public sealed class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    public sealed class DataTemplate : FrameworkTemplate { }
}

namespace System.Windows.Data
{
    using System.Windows.Markup;

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public string Path { get; private set; }
    }

    public class Binding
    {
        public PropertyPath Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    /// <summary>One way from the DataContext: follows INotifyPropertyChanged on each object along the path.</summary>
    internal sealed class BindingExpression
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo property;
        private readonly Binding binding;
        private readonly List<INotifyPropertyChanged> listening = new List<INotifyPropertyChanged>();
        private object source;

        internal BindingExpression(FrameworkElement target, PropertyInfo property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        internal void Attach(object dataContext)
        {
            source = dataContext;
            foreach (var n in listening) n.PropertyChanged -= OnSourceChanged;
            listening.Clear();
            object value = source;
            var path = binding.Path == null ? string.Empty : binding.Path.Path;
            foreach (var step in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) break;
                var notify = value as INotifyPropertyChanged;
                if (notify != null)
                {
                    notify.PropertyChanged += OnSourceChanged;
                    listening.Add(notify);
                }
                var p = XamlLoader.FindProperty(value.GetType(), step);
                // As Silverlight's bindings do, a source that throws gives no value instead of an error.
                try { value = p == null ? null : p.GetValue(value, null); }
                catch (TargetInvocationException) { value = null; }
            }
            if (binding.Converter != null)
                value = binding.Converter.Convert(value, property.PropertyType, binding.ConverterParameter, CultureInfo.CurrentCulture);
            value = XamlLoader.Coerce(value, property.PropertyType, null);
            if (!Equals(property.GetValue(target, null), value)) property.SetValue(target, value, null);
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            Attach(source);
        }
    }
}
