// Stand-in for the valorizations of the parameters-manager framework (ParametersManager.Valorizations), the
// maker's library: models, configurations (also nested), parameters and typed attributes, read from the
// plain model XML that README shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Ranges;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager.Valorizations
{
    /// <summary>
    /// An element of a model.
    /// </summary>
    public interface IElement
    {
        string Id { get; }

        IElement Parent { get; }
    }

    /// <summary>
    /// Base of the elements of a model: an id, a parent and children.
    /// </summary>
    public class Element : IElement
    {
        private readonly List<Element> children = new List<Element>();

        public Element(string id, Element parent)
        {
            this.Id = id;
            this.Parent = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
        }

        public string Id { get; private set; }

        public IElement Parent { get; private set; }

        internal IEnumerable<Element> Children
        {
            get { return this.children; }
        }

        public Element GetChild(string id)
        {
            return this.children.FirstOrDefault(child => child.Id == id);
        }
    }
}

namespace ParametersManager.Valorizations.Model
{
    /// <summary>
    /// A model of parameters.
    /// </summary>
    public interface IModel : IElement
    {
        IEnumerable<IConfiguration> GetConfigurations();
    }

    /// <summary>
    /// A model read from its XML: Model, Configuration, Parameter, Attribute, Property and Range elements.
    /// </summary>
    public class Model : Element, IModel
    {
        private Model(string id)
            : base(id, null)
        {
        }

        public static Model Read(string modelXml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(modelXml);
            Model model = new Model(document.DocumentElement.GetAttribute("id"));
            ReadChildren(document.DocumentElement, model);
            return model;
        }

        /// <summary>
        /// Gets every configuration of the model, nested ones included.
        /// </summary>
        public IEnumerable<IConfiguration> GetConfigurations()
        {
            return GetConfigurations(this);
        }

        private static IEnumerable<IConfiguration> GetConfigurations(Element element)
        {
            foreach (Configuration configuration in element.Children.OfType<Configuration>())
            {
                yield return configuration;
                foreach (IConfiguration nested in GetConfigurations(configuration))
                {
                    yield return nested;
                }
            }
        }

        private static void ReadChildren(XmlElement node, Element parent)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                string id = child.GetAttribute("id");
                switch (child.Name)
                {
                    case "Configuration":
                        ReadChildren(child, new Configuration(id, parent));
                        break;
                    case "Parameter":
                        ReadChildren(child, new Parameter(id, parent, child.GetAttribute("persisted") != "false"));
                        break;
                    case "Attribute":
                    case "Property":
                        ReadChildren(child, new ExtendedAttribute(id, parent, child.GetAttribute("type"), child.GetAttribute("value")));
                        break;
                    case "Range":
                        ((ExtendedAttribute)parent).Range.AddAllowedRange(new ValueRange(child.GetAttribute("min"), child.GetAttribute("max")));
                        break;
                }
            }
        }
    }
}

namespace ParametersManager.Valorizations.Configurations
{
    /// <summary>
    /// A configuration: a group of parameters.
    /// </summary>
    public interface IConfiguration : IElement
    {
        IEnumerable<IParameter> GetParameters();
    }

    /// <summary>
    /// A configuration of a model.
    /// </summary>
    public class Configuration : Element, IConfiguration
    {
        public Configuration(string id, Element parent)
            : base(id, parent)
        {
        }

        /// <summary>
        /// Gets the parameters of this configuration, not those of nested ones.
        /// </summary>
        public IEnumerable<IParameter> GetParameters()
        {
            return this.Children.OfType<IParameter>();
        }
    }
}

namespace ParametersManager.Valorizations.Parameters
{
    /// <summary>
    /// A parameter: a set of attributes.
    /// </summary>
    public interface IParameter : IElement
    {
        bool Persisted { get; }

        IExtendedAttribute GetAttribute(string name);
    }

    /// <summary>
    /// A parameter of a model.
    /// </summary>
    public class Parameter : Element, IParameter
    {
        public Parameter(string id, Element parent, bool persisted)
            : base(id, parent)
        {
            this.Persisted = persisted;
        }

        public bool Persisted { get; private set; }

        public IExtendedAttribute GetAttribute(string name)
        {
            return this.GetChild(name) as IExtendedAttribute;
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    /// <summary>
    /// Handler of an attribute's value change.
    /// </summary>
    public delegate void IAttributeValueChangedHandler(object sender, IAttribute attribute);

    /// <summary>
    /// A typed value.
    /// </summary>
    public interface IAttribute
    {
        string AsString();

        object AsObject();

        byte[] AsBytes();

        void ChangeFrom(object sender, object value);
    }

    /// <summary>
    /// An attribute with properties, a range and a change event.
    /// </summary>
    public interface IExtendedAttribute : IAttribute
    {
        event IAttributeValueChangedHandler ValueChanged;

        IRange Range { get; }

        void ChangeFromString(object sender, string value);

        IAttribute GetProperty(string name);
    }

    /// <summary>
    /// An attribute of a parameter or a configuration, or a property of an attribute, typed by the name of a
    /// System type (Int32, UInt16, Boolean, String...).
    /// </summary>
    public class ExtendedAttribute : Element, IExtendedAttribute
    {
        private readonly Type type;

        private object value;

        public ExtendedAttribute(string id, Element parent, string typeName, string value)
            : base(id, parent)
        {
            this.type = Type.GetType("System." + typeName, true);
            this.value = Convert.ChangeType(value, this.type, CultureInfo.InvariantCulture);
            this.Range = new AttributeRange();
        }

        public event IAttributeValueChangedHandler ValueChanged;

        public IRange Range { get; private set; }

        public string AsString()
        {
            return Convert.ToString(this.value, CultureInfo.InvariantCulture);
        }

        public object AsObject()
        {
            return this.value;
        }

        /// <summary>
        /// Gets the value's bytes, little-endian in the width of its type; a string's in UTF-8.
        /// </summary>
        public byte[] AsBytes()
        {
            switch (Type.GetTypeCode(this.type))
            {
                case TypeCode.Int32:
                    return BitConverter.GetBytes((int)this.value);
                case TypeCode.UInt16:
                    return BitConverter.GetBytes((ushort)this.value);
                case TypeCode.Boolean:
                    return BitConverter.GetBytes((bool)this.value);
                default:
                    return Encoding.UTF8.GetBytes(this.AsString());
            }
        }

        /// <summary>
        /// Changes the value, converted to the attribute's type; ValueChanged is raised when it differs.
        /// </summary>
        public void ChangeFrom(object sender, object value)
        {
            object newValue = Convert.ChangeType(value, this.type, CultureInfo.InvariantCulture);
            if (!newValue.Equals(this.value))
            {
                this.value = newValue;
                if (this.ValueChanged != null)
                {
                    this.ValueChanged(sender, this);
                }
            }
        }

        public void ChangeFromString(object sender, string value)
        {
            this.ChangeFrom(sender, value);
        }

        public IAttribute GetProperty(string name)
        {
            return this.GetChild(name) as IAttribute;
        }
    }
}

namespace ParametersManager.Valorizations.Attributes.Ranges
{
    /// <summary>
    /// An allowed interval of values.
    /// </summary>
    public interface IValueRange
    {
    }

    /// <summary>
    /// An allowed single value.
    /// </summary>
    public interface ISetRange : IValueRange
    {
    }

    /// <summary>
    /// The values allowed for an attribute.
    /// </summary>
    public interface IRange
    {
        bool CheckRangeEnabled { get; set; }

        IEnumerable<IValueRange> AllowedValues { get; }

        void Clear();

        void AddAllowedRange(IValueRange range);

        void AddAllowedValue(string value);
    }

    /// <summary>
    /// An interval of values, from min to max.
    /// </summary>
    public class ValueRange : IValueRange
    {
        private readonly string min;
        private readonly string max;

        public ValueRange(string min, string max)
        {
            this.min = min;
            this.max = max;
        }

        public override string ToString()
        {
            return this.min == this.max ? this.min : this.min + ".." + this.max;
        }
    }

    /// <summary>
    /// A single value.
    /// </summary>
    public class SetRange : ValueRange, ISetRange
    {
        public SetRange(string value)
            : base(value, value)
        {
        }
    }

    /// <summary>
    /// The allowed ranges and values of an attribute, and whether they are checked.
    /// </summary>
    public class AttributeRange : IRange
    {
        private readonly List<IValueRange> allowedValues = new List<IValueRange>();

        public AttributeRange()
        {
            this.CheckRangeEnabled = true;
        }

        public bool CheckRangeEnabled { get; set; }

        public IEnumerable<IValueRange> AllowedValues
        {
            get { return this.allowedValues; }
        }

        public void Clear()
        {
            this.allowedValues.Clear();
        }

        public void AddAllowedRange(IValueRange range)
        {
            this.allowedValues.Add(range);
        }

        public void AddAllowedValue(string value)
        {
            this.allowedValues.Add(new SetRange(value));
        }
    }
}
