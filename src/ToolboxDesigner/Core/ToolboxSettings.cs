/*
 * Settings data for a toolbox group and its connectors, marked for data-contract serialization. A
 * DataContractSerializer writes only the members marked DataMember. Other members, such as
 * ToolboxGridType, FileName, RelativePosition, Orientation and Color, are not written. The
 * collection types are plain named List subclasses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;

namespace ToolboxDesigner.Core
{

    [DataContract]
    public class ToolboxSettings
    {

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Caption { get; set; }

        [DataMember]
        public string Version { get; set; }
        public ToolboxType ToolboxGridType { get; set; }
        public string AliasDescription { get; set; }
        public string ProtoName { get; set; }
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Label
        {
            // Falls back to Name when Caption is null or empty.
            get { return string.IsNullOrEmpty(Caption) ? Name : Caption; }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsMyBlocks { get { return Name == "MyBlocks" || Name == "RobotBlocks"; } }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsExpanded { get; set; } = false;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Invisible { get; set; } = false;
        /// <summary>
        /// Starts as an empty collection when the object is constructed.
        /// </summary>
        [DataMember]
        public ToolboxItemSettingsCollection ItemsSettings { get; set; } = new ToolboxItemSettingsCollection();
        public string FileName { get; set; } = "";
    }

    public class ToolboxItemSettingsCollection : List<ToolboxItemSettings>
    {
    }

    public class PropertiesCollection : List<Property>
    {
    }

    public class ConnectorsSettingsCollection : List<ConnectorSettings>
    {
    }

    [DataContract]
    public class ConnectorSettings
    {
        [DataMember]
        public string Name { get; set; }

        public Point RelativePosition { get; set; }

        [DataMember]
        public string Caption { get; set; }

        public ConnectorOrientation Orientation { get; set; } = ConnectorOrientation.None;
        /// <summary>
        /// Both limits default to the largest uint value, 4294967295.
        /// </summary>
        public uint MaxInConnections { get; set; } = UInt32.MaxValue;
        public uint MaxOutConnections { get; set; } = UInt32.MaxValue;
        /// <summary>
        /// Copies the RGB parts of System.Drawing's Lavender. FromRgb sets alpha to 255, so the
        /// color is fully opaque.
        /// </summary>
        public Color Color { get; set; } = System.Windows.Media.Color.FromRgb(System.Drawing.Color.Lavender.R, System.Drawing.Color.Lavender.G, System.Drawing.Color.Lavender.B);
    }
}
