using System.Collections.Generic;
using System.Xml.Serialization;

namespace ModularDeploymentValidator.Configuration
{
    /// <summary>
    /// One configuration layer, or the merge of several: named groups of named properties.
    /// </summary>
    public class AppConfig
    {
        [XmlAttribute]
        public string ConfigVersion { get; set; }

        /// <summary>
        /// Starts null, so the first merged layer's groups are taken as they are.
        /// </summary>
        [XmlElement("Group")]
        public List<Group> Groups { get; set; }
    }

    public class Group
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement("Property")]
        public List<Property> Properties { get; set; }
    }

    /// <summary>
    /// A property holds a single value, a list of values, or neither.
    /// </summary>
    public class Property
    {
        [XmlAttribute]
        public string Name { get; set; }

        public Value Value { get; set; }

        public ValueList ValueList { get; set; }
    }

    public class Value
    {
        [XmlText]
        public string Text { get; set; }

        public Value()
        {
        }

        public Value(string text)
        {
            Text = text;
        }
    }

    public class ValueList
    {
        [XmlElement("Value")]
        public List<Value> Values { get; set; }

        public ValueList()
        {
        }

        public ValueList(List<Value> values)
        {
            Values = values;
        }
    }
}
