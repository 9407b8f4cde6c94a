/*
 * Holds the settings of one toolbox block and turns its list of string-valued Property entries
 * into a typed DynamicProperties bag for property editing. Assigning Properties, or calling
 * Update, raises a Properties change. The handler subscribed in the constructor answers it by
 * running InitValues, which converts each value through SetPropertyValue and registers it with its
 * attributes, and then sets the bag's caption, ID, name and video link. Edits flow back the other
 * way: change notifications from DynamicProperties and from the enum wrappers are copied into the
 * matching Property.Value as strings. GetNestedDiagramName reads the DiagramName entry, can ask
 * the user for a name, and builds a file name from it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;
using DiagramDesigner;
using DiagramDesigner.AutoDesigner;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using MVVM_Framework;
using Newtonsoft.Json;
using Xceed.Wpf.Toolkit.PropertyGrid;
using DiagramDesigner.Windows;
using static DiagramDesigner.Models.Globals;
using System.Globalization;
using System.Windows.Media.Animation;
using Languages.Properties;
using ToolboxDesigner.Core;
using DiagramDesigner.Services;
using System.Windows.Controls;

namespace ToolboxDesigner.Core
{
    [DataContract]
    public class ToolboxItemSettings:BindableBase
    {
        private string _displayName;
        /// <summary>
        /// Starts as an empty collection, so InitValues and the lookups in the change handlers have
        /// something to walk before any properties are assigned.
        /// </summary>
        private PropertiesCollection _properties = new PropertiesCollection();

        /// <summary>
        /// Holds the selector text as it was before SetPropertyValue converted it; it stays empty
        /// unless a conversion reported a change.
        /// </summary>
        public string OldSelector =  "";
        [DataMember]
        [XmlAttribute("InternalName")]
        public string InternalName { get; set; }

        [DataMember]
        [XmlAttribute("DisplayName")]
        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        [DataMember]
        [XmlAttribute("FriendlyName")]
        public string FriendlyName { get; set; }

        [DataMember]
        public string UrlVideo { get; set; }

        public Style PathStyle { get; set; }
        public Style PathStyle_DragThumb { get; set; }
        public bool NoDelete { get; set; }
        public bool NoResize { get; set; }
        public bool Invisible { get; set; }
        public bool Proportional { get; set; }
        public bool Container { get; set; }
        public string Code { get; set; }
        public int Version { get; set; }

        public string PathToToolboxImage { get; set; }
        public string PathToImage { get; set; }

        public ImageBlockType ImageType { get; set; }

        [DataMember]
        public ConnectorsSettingsCollection ConnectorsSettings { get; set; }
        [DataMember]
        public PropertiesCollection Properties
        {
            get => _properties;
            set => SetProperty(ref _properties, value);
        }

        public string TextColor { get; set; } = "#FF000000";

        public int Height { get; set; } = 92;
        public int Width { get; set; } = 92;

        /// <summary>
        /// These defaults are overwritten in the constructor by the values from Settings.Instance.
        /// </summary>
        public string MouseOverColor { get; set; } = "Gray";
        public string MouseOverFill { get; set; } = "Transparent";

        public bool IsExpressionOnPause { get; set; } = false;
        public string ExpressionOnPause { get; set; } = "";

        public bool IsCollapsedBlock { get; set; } = false;

        public bool Breakpoint { get; set; } = false;

        public string DirivedFrom { get; set; } = "";

        public string DerivedFrom { get; set; } = "";

        public string ProtoName { get; set; } = "";
        public string Language { get; set; } = "";
        public bool LinuxAvailable { get; set; } = true;
        /// <summary>
        /// Not written by designer serialization; its contents are rebuilt from Properties by
        /// InitValues.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DynamicProperties<string, object> DynamicProperties { get; set; } = new DynamicProperties<string, object>();

        /// <summary>
        /// Subscribing to its own PropertyChanged is what makes every later Properties assignment
        /// rebuild the bag; without it InitValues would run only when called directly.
        /// </summary>
        public ToolboxItemSettings()
        {
            PropertyChanged += OnPropertiesCollectionChanged;
            DynamicProperties.PropertyChanged += OnDynamicPropertyChanged;
            MouseOverColor = Settings.Instance.MouseOverColor;
            MouseOverFill = Settings.Instance.MouseOverFill;

        }
        /// <summary>
        /// Copies an edited value back into its Property as text. The Property is found
        /// case-insensitively, but the bag lookup uses the event name exactly, so a spelling that
        /// differs only in case copies nothing. Example: the bag entry Timeout changes to 30, so
        /// the Property named timeout gets Value "30" and Timeout is raised again on this object.
        /// </summary>
        private void OnDynamicPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var property = Properties.FirstOrDefault(x => x.Name.ToLower().Equals(e.PropertyName.ToLower()));
            if (property != null)
            {
                if (DynamicProperties.ContainsKey(e.PropertyName))
                {
                    property.Value = DynamicProperties[e.PropertyName].ToString();
                    OnPropertyChanged(e.PropertyName);
                }
            }
        }
        /// <summary>
        /// Reacts only to the Properties notification. The caption prefers the palette item's
        /// DisplayName when a main model exists and its palette knows this InternalName, and
        /// otherwise falls back to this object's own DisplayName. A fresh GUID is assigned as the
        /// bag ID on every rebuild.
        /// </summary>
        private void OnPropertiesCollectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Properties))
            {
                InitValues();
                string dispName = DisplayName;
                if (App.MainModel != null)
                {
                    var block = App.MainModel.Toolbox.paletteService.GetItemByInternalName(InternalName);
                    if (block != null)
                    {
                        dispName = block.DisplayName;
                    }
                }
                DynamicProperties.Caption = dispName;
                DynamicProperties.ID = Guid.NewGuid().ToString();
                DynamicProperties.Name = FriendlyName;
                DynamicProperties.UrlVideo = UrlVideo;
            }
        }

        /// <summary>
        /// Entries whose Value is null are skipped and use no order index, so the order numbers
        /// stay consecutive: if only the first and third properties have values, they get orders 0
        /// and 1.
        /// </summary>
        public void InitValues()
        {
            int i = 0;
            foreach (var propertyItem in Properties)
            {
                if (propertyItem.Value != null)
                {
                    // SetPropertyValue runs before ToPropertyAttributes on the next line, so
                    // changes it makes to the Property, such as clearing DefaultValue, are already
                    // seen when the attributes are built.
                    dynamic val = SetPropertyValue(propertyItem, propertyItem.Value);
                    DynamicProperties.AddProperty(propertyItem.Name, val, propertyItem.ToPropertyAttributes(i++));
                }
            }
        }
        /// <summary>
        /// Raises the Properties notification, which forces a full rebuild of the bag without
        /// replacing the collection.
        /// </summary>
        public void Update()
        {
            OnPropertyChanged(nameof(Properties));
        }
        /// <summary>
        /// Matches Property.Type case-insensitively. string, variable and any unknown type get the
        /// raw string. Numeric, bool and date text that fails to parse gives the type's zero or
        /// default value instead of throwing.
        /// </summary>
        public object SetPropertyValue(Property property, string value)
        {
            switch (property.Type.ToLower())
            {
                case "string":
                    return value;
                case "variable":
                    return value;
                // Goes through the TypeDescriptor converter, so "abc" gives 0 rather than an
                // exception.
                case "int32":
                    return Convert(value, 0);
                case "int64":
                    return Convert(value, 0L);
                case "bool":
                    return Convert(value, false);
                // Commas become dots and parsing uses the invariant culture, so "1,5" and "1.5"
                // both give 1.5. NumberStyles.Float allows no group separators, so "1,000" turns
                // into "1.000" and parses as 1.
                case "float":
                    {
                        float result;
                        return float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0f;
                    }
                case "double":
                    {
                        double result;
                        return double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0d;
                    }
                // Parsed with the ru-RU culture, so numeric dates are read day before month. Text
                // that does not parse gives default(DateTime).
                case "date":
                case "datetime":
                    {
                        DateTime result;
                        return DateTime.TryParse(value, new CultureInfo("ru-RU"), DateTimeStyles.None, out result) ? result : default;
                    }
                // Clearing DefaultValue means ToPropertyAttributes adds no watermark for this
                // property. Changes to the wrapper's selection raise an event named after the
                // property, and OnDynamicPropertyChanged copies that back into Property.Value.
                case "enum":
                    {
                        property.DefaultValue = "";
                        var enumVal = new EnumType(property.EnumVariants, property.Name);
                        enumVal.SelectedValue = value;
                        enumVal.PropertyChanged += OnDynamicPropertyChanged;
                        return enumVal;
                    }
                case "enummulti":
                    {
                        property.DefaultValue = "";
                        var enumMultiVal = new EnumMultiType(property.EnumVariants, property.Name);
                        enumMultiVal.SelectedValue = value;
                        enumMultiVal.PropertyChanged += OnDynamicPropertyChanged;
                        return enumMultiVal;
                    }
                case "expression":
                    return new Expression(value);


                case "selector":
                    {
                        // When ConvertSelector rewrites the text, the previous text is kept in
                        // OldSelector and the converted form is written into Property.Value, so
                        // the converted form is what the property holds from then on.
                        string res = AutoDesignerHelpers.ConvertSelector(value, out bool isChanged);
                        if (isChanged)
                        {
                            OldSelector = value;
                            property.Value = res;
                        }
                            
                        return new Selector(res);
                    }
                case "image":
                    {
                        var image = new ImageType(value);
                        // When the image Id changes, the current bag entry is written as text into
                        // the Property and back into the bag. Raising Properties then rebuilds the
                        // whole bag through InitValues.
                        image.PropertyChanged += delegate (object s, PropertyChangedEventArgs e)
                        {
                            var prop = Properties.FirstOrDefault(x => x.Name.ToLower().Equals(property.Name.ToLower()));
                            prop.Value = DynamicProperties[property.Name].ToString();
                            this.DynamicProperties[property.Name] = prop.Value;
                            OnPropertyChanged(nameof(Properties));
                        };
                        return image;
                    }
                default:
                    return value;
            }
        }



        /// <summary>
        /// Returns "" in each of these cases: there is no DiagramName entry, the entry is empty and
        /// isShowDialog is false, the dialog is cancelled, or anything throws. Otherwise the quotes
        /// are trimmed, the extension is removed with ClassSystem.GetNameWithoutExtension, and "."
        /// plus Variables.DiagramExtension is appended. Example: a stored "Orders" gives Orders
        /// followed by a dot and that extension.
        /// </summary>
        public string GetNestedDiagramName(bool isShowDialog = false)
        {
            string retVal = "";
            try
            {
                if (DynamicProperties.ContainsKey("DiagramName"))
                {
                    string str = $"{DynamicProperties["DiagramName"]}";
                    if (string.IsNullOrEmpty(str))
                    {
                        if (!isShowDialog)
                            return "";
                        string nameNewDiagram = App.MainModel.Project.GenerateNameDiagram();
                        var inputBox = new InputBoxWindow();
                        inputBox.FormCaption = Languages.Properties.Resources.FormNewNameDiagram_text;
                        inputBox.LabelCaption = Languages.Properties.Resources.FormNewNameDiagram_label;
                        inputBox.DefaultValue = nameNewDiagram;
                        inputBox.Owner = Application.Current.MainWindow;
                        bool? result = inputBox.ShowDialog();
                        if (result != true)
                            return "";
                        nameNewDiagram = inputBox.InputValue;
                        // The name is stored wrapped in double quotes, the same form that the Trim
                        // below removes. DisplayName also takes the entered name.
                        DynamicProperties["DiagramName"] = "\"" + nameNewDiagram + "\"";
                        DisplayName = nameNewDiagram;
                    }
                    str = $"{DynamicProperties["DiagramName"]}";
                    // A value containing "$" is not turned into a file name; this marker string is
                    // returned instead.
                    if (str.Contains("$"))
                        return "{{{IsExpression}}}";
                    str = str.Trim('\"');
                    retVal = ClassSystem.GetNameWithoutExtension(str) + "." + Variables.DiagramExtension;
                }
            }
            catch { }
            return retVal;
        }
        private T DefaultValue<T>(T type) where T : struct
        {
            return default(T);
        }
        /// <summary>
        /// Any exception from the converter returns defaultVal. The caller's default is therefore
        /// the fallback for text that cannot be parsed.
        /// </summary>
        public T Convert<T>(string input, T defaultVal = default(T))
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (converter != null)
            {
                try
                {
                    return (T)converter.ConvertFromString(input);
                }
                catch
                {
                    return defaultVal;
                }
            }
            return defaultVal;
        }
    }
}
