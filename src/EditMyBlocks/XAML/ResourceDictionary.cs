using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace EditMyBlocks.XAML
{
    /// <summary>
    /// The XML namespaces of a toolbox file: the WPF presentation namespace of the dictionary, the
    /// XAML namespace of x:Key and the CLR namespace of the toolbox settings classes.
    /// </summary>
    public static class Namespaces
    {
        public const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        public const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        public const string Core = "clr-namespace:ToolboxDesigner.Core;assembly=DiagramDesigner";
    }

    /// <summary>
    /// A toolbox file (MyBlocks*.xaml, RobotBlocks.xaml) as XML: the toolboxes it holds, read and
    /// written by XmlSerializer. The elements and attributes these classes do not name are kept
    /// as they are, so a file loaded and saved again loses nothing.
    /// </summary>
    [XmlRoot("ResourceDictionary", Namespace = Namespaces.Presentation)]
    public class ResourceDictionary
    {
        /// <summary>
        /// The other resources of the file; written before the toolboxes that may refer to them.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] OtherElements { get; set; }

        [XmlElement("ToolboxSettings", Namespace = Namespaces.Core)]
        public List<ToolboxSettings> ToolboxSettings { get; set; } = new List<ToolboxSettings>();

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ToolboxSettings
    {
        [XmlAttribute("Key", Namespace = Namespaces.Xaml)]
        public string Key { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Caption")]
        public string Caption { get; set; }

        [XmlAttribute("Version")]
        public string Version { get; set; }

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }

        [XmlElement("ToolboxSettings.ItemsSettings")]
        public ToolboxSettingsItemsSettings ToolboxSettingsItemsSettings { get; set; } = new ToolboxSettingsItemsSettings();

        [XmlAnyElement]
        public XmlElement[] OtherElements { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ToolboxSettingsItemsSettings
    {
        [XmlElement("ToolboxItemSettingsCollection")]
        public ToolboxItemSettingsCollection ToolboxItemSettingsCollection { get; set; } = new ToolboxItemSettingsCollection();
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ToolboxItemSettingsCollection
    {
        [XmlElement("ToolboxItemSettings")]
        public List<ToolboxItemSettings> ToolboxItemSettings { get; set; } = new List<ToolboxItemSettings>();
    }

    /// <summary>
    /// One block. The values are the attribute texts of the file ("True", "92", ...), as the
    /// designer's XAML reader parses them into ToolboxDesigner.Core.ToolboxItemSettings.
    /// </summary>
    [XmlRoot("ToolboxItemSettings", Namespace = Namespaces.Core)]
    [XmlType(Namespace = Namespaces.Core)]
    public class ToolboxItemSettings
    {
        private XmlCDataSection _code;

        [XmlAttribute("InternalName")]
        public string InternalName { get; set; }

        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }

        [XmlAttribute("FriendlyName")]
        public string FriendlyName { get; set; }

        [XmlAttribute("Version")]
        public string Version { get; set; }

        [XmlAttribute("Invisible")]
        public string Invisible { get; set; }

        [XmlAttribute("NoDelete")]
        public string NoDelete { get; set; }

        [XmlAttribute("PathStyle")]
        public string PathStyle { get; set; }

        [XmlAttribute("PathStyle_DragThumb")]
        public string PathStyle_DragThumb { get; set; }

        [XmlAttribute("PathToImage")]
        public string PathToImage { get; set; }

        [XmlAttribute("PathToToolboxImage")]
        public string PathToToolboxImage { get; set; }

        [XmlAttribute("ImageType")]
        public string ImageType { get; set; }

        [XmlAttribute("Proportional")]
        public string Proportional { get; set; }

        [XmlAttribute("TextColor")]
        public string TextColor { get; set; }

        [XmlAttribute("Width")]
        public string Width { get; set; }

        [XmlAttribute("Height")]
        public string Height { get; set; }

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }

        [XmlElement("ToolboxItemSettings.ConnectorsSettings")]
        public ToolboxItemSettingsConnectorsSettings ToolboxItemSettingsConnectorsSettings { get; set; }

        [XmlElement("ToolboxItemSettings.Properties")]
        public ToolboxItemSettingsProperties ToolboxItemSettingsProperties { get; set; }

        /// <summary>
        /// The block's code as a CDATA section. Setting it drops a Code attribute (as a XAML
        /// writer gives it), so the file never sets the code twice.
        /// </summary>
        [XmlElement("ToolboxItemSettings.Code")]
        public XmlCDataSection ToolboxItemSettingsCode
        {
            get => _code;
            set
            {
                _code = value;
                if (value != null && OtherAttributes != null)
                    OtherAttributes = OtherAttributes.Where(a => a.LocalName != "Code").ToArray();
            }
        }

        [XmlAnyElement]
        public XmlElement[] OtherElements { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ToolboxItemSettingsProperties
    {
        [XmlElement("PropertiesCollection")]
        public PropertiesCollection PropertiesCollection { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class PropertiesCollection
    {
        [XmlElement("Property")]
        public List<Property> Property { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class Property
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Caption")]
        public string Caption { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("Tooltip")]
        public string Tooltip { get; set; }

        [XmlAttribute("CatalogName")]
        public string CatalogName { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("EnumVariants")]
        public string EnumVariants { get; set; }

        [XmlAttribute("Visible")]
        public string Visible { get; set; }

        [XmlAttribute("DefaultValue")]
        public string DefaultValue { get; set; }

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ToolboxItemSettingsConnectorsSettings
    {
        [XmlElement("ConnectorsSettingsCollection")]
        public ConnectorsSettingsCollection ConnectorsSettingsCollection { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ConnectorsSettingsCollection
    {
        [XmlElement("ConnectorSettings")]
        public List<ConnectorSettings> ConnectorSettings { get; set; }
    }

    [XmlType(Namespace = Namespaces.Core)]
    public class ConnectorSettings
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Caption")]
        public string Caption { get; set; }

        [XmlAttribute("Orientation")]
        public string Orientation { get; set; }

        [XmlAttribute("RelativePosition")]
        public string RelativePosition { get; set; }

        [XmlAttribute("MaxInConnections")]
        public string MaxInConnections { get; set; }

        [XmlAttribute("MaxOutConnections")]
        public string MaxOutConnections { get; set; }

        [XmlAnyAttribute]
        public XmlAttribute[] OtherAttributes { get; set; }
    }
}
