// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): dependency properties and values.
using System.Collections.Generic;
using System.Windows.Threading;

namespace System.Windows
{
    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public object DefaultValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            object defaultValue = metadata != null ? metadata.DefaultValue
                : (propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null);
            Metadata = new PropertyMetadata(defaultValue);
        }

        internal string Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> localValues = new Dictionary<DependencyProperty, object>();
        private readonly Dictionary<DependencyProperty, object> styleValues = new Dictionary<DependencyProperty, object>();

        /// <summary>Raised after any dependency property of this object changes ({TemplateBinding} listens).</summary>
        internal event Action<DependencyProperty> ValueChanged;

        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        /// <summary>
        /// Only three layers are looked up here: a local value, then a style setter, then the
        /// default. Silverlight also weighs other sources, and an animated value, for one, wins
        /// over a local value.
        /// </summary>
        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (localValues.TryGetValue(dp, out value)) return value;
            if (styleValues.TryGetValue(dp, out value)) return value;
            return dp.Metadata.DefaultValue;
        }

        /// <summary>
        /// Any thread can call this in this stub, and the value's type is not checked. In
        /// Silverlight, setting a dependency property away from the UI thread throws
        /// UnauthorizedAccessException.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            localValues[dp] = value;
            Changed(dp, old, value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            object old = GetValue(dp);
            localValues.Remove(dp);
            Changed(dp, old, GetValue(dp));
            OnValueCleared(dp);
        }

        internal virtual void OnValueCleared(DependencyProperty dp) { }

        /// <summary>A Style's setter: below a local value, above the default.</summary>
        internal void SetStyleValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            styleValues[dp] = value;
            Changed(dp, old, GetValue(dp));
        }

        private void Changed(DependencyProperty dp, object old, object value)
        {
            if (Equals(old, value)) return;
            var handler = ValueChanged;
            if (handler != null) handler(dp);
        }
    }
}
