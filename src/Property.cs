/*
 * Models camera properties as a three-level tree: a property holds elements, and each element
 * holds interfaces, the typed handles (list, switch, range, absolute value, button) through which
 * values are read and written. The IC classes implement that tree, and each interface takes a Guid
 * derived from its element's Guid and its own ID. ICPropertyInterface gives its subclasses two
 * shared paths: Load turns a saved string into a typed write, and Change wraps a write in the
 * before-change, changing and changed events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ImageSource
{
    public interface Property
    {
        PropertyID ID { get; }
        Guid Guid { get; }
        string Name { get; }
        string Category { get; }
        IEnumerable<PropertyElement> Elements { get; }
    }

    public interface PropertyElement
    {
        PropertyElementID ID { get; }
        Guid Guid { get; }
        string Name { get; }
        Property Property { get; }
        IEnumerable<PropertyInterface> Interfaces { get; }
    }

    public interface PropertyInterface
    {
        event EventHandler<PropertyUpdateEventArgs> PropertyBeforeChange;
        event EventHandler<PropertyUpdateEventArgs> PropertyChanging;
        event EventHandler<PropertyUpdateEventArgs> PropertyChanged;

        PropertyInterfaceID ID { get; }
        Guid Guid { get; }
        PropertyElement Element { get; }
        bool Available { get; }
        bool ReadOnly { get; }
        void Update();
        void Reset();
        void Load(string value);
    }

    public interface ListValueInterface : PropertyInterface
    {
        string Value { get; set; }
        string Default { get; }
        IEnumerable<string> Values { get; }
    }

    public interface SwitchInterface : PropertyInterface
    {
        bool Switch { get; set; }
        bool Default { get; }
    }

    public interface RangeInterface : PropertyInterface
    {
        int Value { get; set; }
        int Default { get; }
    }

    public interface AbsoluetValueInterface : PropertyInterface
    {
        double Value { get; set; }
        double Default { get; }
    }

    public interface ButtonInterface : PropertyInterface
    {
        void Push();
    }

    public interface VideoFormatProperty : Property
    {
        IEnumerable<VideoFormat> Formats { get; }
        VideoFormat FormatFromString(string value);
    }

    public class PropertyUpdateEventArgs : EventArgs
    {
        public PropertyID PropertyID { get; set; }
        public PropertyElementID ElementID { get; set; }
        public PropertyInterface Value { get; set; }
        public bool Cancel { get; set; }
    }

    public class PropertyBase : Property
    {
        public PropertyBase(PropertyID id, Guid guid, string category)
        {
            ID = id;
            Guid = guid;
            Name = id.ToString();
            Category = category;
            Elements = new List<PropertyElement>();
        }

        public PropertyID ID { get; private set; }
        public Guid Guid { get; protected set; }
        public string Name { get; set; }
        public string Category { get; private set; }
        public IEnumerable<PropertyElement> Elements { get; set; }

        /// <summary>
        /// Replaces Elements with a new list of the old elements followed by the given ones, so a
        /// list obtained earlier from Elements keeps its old contents. Duplicates are kept, and a
        /// null argument throws from Concat.
        /// </summary>
        public void AddElements(List<PropertyElement> elements)
        {
            Elements = Elements.Concat(elements).ToList();
        }
    }

    public class ICProperty : PropertyBase
    {
        public ICProperty(ImageSource source, PropertyID id, Guid guid, string category)
            : base(id, guid, category)
        {
            Source = source;
        }

        public ImageSource Source { get; private set; }
    }

    public class ICPropertyElement : PropertyElement
    {
        public ICPropertyElement(Property property, PropertyElementID id, IEnumerable<PropertyInterface> interfaces, Guid guid)
        {
            Property = property;
            ID = id;
            Interfaces = interfaces;
            Guid = guid;
            Name = id.ToString();
        }

        public PropertyElementID ID { get; private set; }
        public Guid Guid { get; private set; }
        public string Name { get; set; }
        public Property Property { get; private set; }
        public IEnumerable<PropertyInterface> Interfaces { get; private set; }
    }

    public abstract class ICPropertyInterface : PropertyInterface
    {
        public event EventHandler<PropertyUpdateEventArgs> PropertyBeforeChange;
        public event EventHandler<PropertyUpdateEventArgs> PropertyChanging;
        public event EventHandler<PropertyUpdateEventArgs> PropertyChanged;
        public event EventHandler<PropertyUpdateEventArgs> PropertyInvalid;

        /// <summary>
        /// element must be non-null, because its Guid is read here to derive this interface's Guid.
        /// The Guid setter stays public, so the value can be changed afterwards.
        /// </summary>
        protected ICPropertyInterface(ICPropertyElement element, PropertyInterfaceID id)
        {
            Element = element;
            ID = id;
            Guid = ICPropertyFactory.MakeGuid(element.Guid, id);
        }

        public PropertyInterfaceID ID { get; private set; }
        public Guid Guid { get; set; }
        public PropertyElement Element { get; private set; }
        public abstract bool Available { get; }
        public abstract bool ReadOnly { get; }
        public abstract void Update();
        public abstract void Reset();

        /// <summary>
        /// Chooses the parse by the first type test that passes, in the order absolute, range,
        /// switch, list. Numbers use the invariant culture, so "1.5" loads as 1.5 on any locale,
        /// and bool.Parse accepts "True" or "false" in any letter case. A malformed string throws
        /// from the parse before anything is written. An interface of none of these kinds, such as
        /// a button, ignores the value.
        /// </summary>
        public void Load(string value)
        {
            if (this is AbsoluetValueInterface)
                (this as AbsoluetValueInterface).Value = double.Parse(value, CultureInfo.InvariantCulture);
            else if (this is RangeInterface)
                (this as RangeInterface).Value = int.Parse(value, CultureInfo.InvariantCulture);
            else if (this is SwitchInterface)
                (this as SwitchInterface).Switch = bool.Parse(value);
            else if (this is ListValueInterface)
                (this as ListValueInterface).Value = value;
        }

        /// <summary>
        /// Fills fresh args with this interface's property and element IDs, so Element and its
        /// Property must be set. It invokes handlers only if any are subscribed, and it returns the
        /// args so the caller can read what they set.
        /// </summary>
        private PropertyUpdateEventArgs Raise(EventHandler<PropertyUpdateEventArgs> handler)
        {
            var e = new PropertyUpdateEventArgs { PropertyID = Element.Property.ID, ElementID = Element.ID, Value = this };
            handler?.Invoke(this, e);
            return e;
        }

        protected PropertyUpdateEventArgs OnPropertyChange()
        {
            return Raise(PropertyBeforeChange);
        }

        protected void OnPropertyChanging()
        {
            Raise(PropertyChanging);
        }

        protected void OnPropertyChanged()
        {
            Raise(PropertyChanged);
        }

        /// <summary>
        /// A before-change handler that sets Cancel stops the write and all later events. Otherwise
        /// the write runs before Changing and Changed fire back to back, so both see the new value.
        /// If write throws, neither of them fires.
        /// </summary>
        protected void Change(Action write)
        {
            if (OnPropertyChange().Cancel)
                return;
            write();
            OnPropertyChanging();
            OnPropertyChanged();
        }
    }
}
