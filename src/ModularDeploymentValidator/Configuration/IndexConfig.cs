using System.Collections.Generic;
using System.Xml.Serialization;

namespace ModularDeploymentValidator.Configuration
{
    /// <summary>
    /// The package's IndexConfig.xml: the product id and, per application version, the name of
    /// the version file without its extension.
    /// </summary>
    public class IndexConfig
    {
        [XmlAttribute]
        public string ProductId { get; set; }

        [XmlElement("ConfigMap")]
        public List<ConfigMap> ConfigMaps { get; set; }
    }

    public class ConfigMap
    {
        [XmlAttribute]
        public string AppVersion { get; set; }

        [XmlText]
        public string Text { get; set; }
    }
}
