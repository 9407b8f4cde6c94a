/*
 * Defines the value wrappers that ToolboxItemSettings.SetPropertyValue puts into the property bag,
 * and the Property description they are built from. EnumType and EnumMultiType hold a list of
 * choices and a selected string. They raise a change named after their owning property, so the
 * settings object can copy the selection back. Expression and ImageType wrap an expression text
 * and an image GUID, and each carries a type converter attribute. Property.ToPropertyAttributes
 * turns one description into PropertyAttributes: display name, category, order, watermark,
 * required and verification flags, visibility, and an editor chosen from Type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DiagramDesigner;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace ToolboxDesigner.Core
{
    /// <summary>
    /// Keeps its selection as one string, and ToString returns it unchanged, so the owning settings
    /// object stores exactly that text.
    /// </summary>
    public class EnumMultiType : MVVM_Framework.BindableBase
    {
        private string _selectedValue;
        /// <summary>
        /// Name of the owning Property; it is used as the name of the extra change event.
        /// </summary>
        public string propertyName;

        public string SelectedValue
        {
            get => _selectedValue;
            // The two explicit raises run on every assignment, whatever SetProperty decides. The
            // event named after propertyName is the one that
            // ToolboxItemSettings.OnDynamicPropertyChanged matches against its Properties.
            set
            {
                SetProperty(ref _selectedValue, value);
                OnPropertyChanged(nameof(SelectedValue));
                OnPropertyChanged(propertyName);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> EnumList { get; } =
            new System.Collections.ObjectModel.ObservableCollection<string>();

        public EnumMultiType(IEnumerable<string> enums, string propertyName)
        {
            this.propertyName = propertyName;
            // Replaces the empty list from the initializer with a copy of the given choices.
            EnumList = new System.Collections.ObjectModel.ObservableCollection<string>(enums);
        }

        /// <summary>
        /// Splits on ';', so "a;b;c" gives three choices and "" gives a single empty choice.
        /// </summary>
        public EnumMultiType(string enums, string propertyName)
            : this(enums.Split(';'), propertyName)
        {
        }

        /// <summary>
        /// May return null before any selection. This is the text that gets copied into
        /// Property.Value.
        /// </summary>
        public override string ToString()
        {
            return SelectedValue;
        }
    }

    /// <summary>
    /// Single-choice counterpart with the same notification path: an assignment raises
    /// SelectedValue and then an event named propertyName.
    /// </summary>
    public class EnumType : MVVM_Framework.BindableBase
    {
        private string _selectedValue;
        public string propertyName;
        public string SelectedValue
        {
            get => _selectedValue;
            set
            {
                SetProperty(ref _selectedValue, value);
                OnPropertyChanged(nameof(SelectedValue));
                OnPropertyChanged(propertyName);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> EnumList { get; } =
            new System.Collections.ObjectModel.ObservableCollection<string>();

        public EnumType(IEnumerable<string> enums, string propertyName)
        {
            this.propertyName = propertyName;
            EnumList = new System.Collections.ObjectModel.ObservableCollection<string>(enums);
        }

        /// <summary>
        /// Uses the same ';' split as EnumMultiType, so "Yes;No" yields two choices.
        /// </summary>
        public EnumType(string enums, string propertyName)
            : this(enums.Split(';'), propertyName)
        {
        }

        public override string ToString()
        {
            return SelectedValue;
        }
    }

    /// <summary>
    /// ToString returns the raw text, so saving the bag writes the expression back unchanged.
    /// </summary>
    [TypeConverter(typeof(DiagramDesigner.Infrastructure.ExpressionTypeConverter))]
    public class Expression : MVVM_Framework.BindableBase
    {
        private string _value;

        public Expression(string value)
        {
            Value = value;
        }

        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// Wraps an image identifier. Its change events are what the image handler in SetPropertyValue
    /// listens to in order to push edits back into the Property.
    /// </summary>
    [TypeConverter(typeof(DiagramDesigner.Infrastructure.ImageTypeConverter))]
    public class ImageType : MVVM_Framework.BindableBase
    {
        private Guid _id;

        public Guid Id
        {
            get => _id;
            set
            {
                SetProperty(ref _id, value);
            }
        }

        public ImageType()
        {
        }

        /// <summary>
        /// Null, empty or unparseable text leaves Id at its default Guid; parse errors are
        /// swallowed.
        /// </summary>
        public ImageType(string value)
        {
            try
            {
                if (!string.IsNullOrEmpty(value)) Id = Guid.Parse(value);
            }
            catch { }
        }

        public ImageType(Guid id)
        {
            try
            {
                Id = id;
            }
            catch { }
        }

        public override string ToString()
        {
            return Id.ToString();
        }
    }

    /// <summary>
    /// Describes one block property as it is read from the block definition. Value is always text;
    /// SetPropertyValue gives it a type based on Type.
    /// </summary>
    [DataContract]
    public class Property
    {
        [DataMember(IsRequired = false)]
        public string Name { get; set; }

        [DataMember]
        public string Caption { get; set; }

        /// <summary>
        /// Members without DataMember, such as this one and those below, are not written or read by
        /// the DataContract serializer.
        /// </summary>
        public string Type { get; set; }

        [DataMember(IsRequired = false)]
        public string Tooltip { get; set; }

        [DataMember(IsRequired = false)]
        public string CatalogName { get; set; }

        public string Value { get; set; }

        public bool ReadOnly { get; set; }

        public string EnumVariants { get; set; }

        public string DefaultValue { get; set; }

        public string ValueType { get; set; }

        public bool Visible { get; set; } = true;

        public bool IsRequired { get; set; } = false;

        public bool IsPSVerified { get; set; } = true;

        public string ProtoName { get; set; } = "";

        /// <summary>
        /// Uses Caption as the display name, or Name when Caption is empty. The catalog "Required"
        /// moves the property into Main properties, sets IsRequired on this object and appends "*".
        /// Example: Name "Path" in catalog Required is shown as "Path*" under the translated main
        /// category. An index below zero, the default, adds no order attribute.
        /// </summary>
        public PropertyAttributes ToPropertyAttributes(int index = -1)
        {
            string n = string.IsNullOrEmpty(Caption) ? Name : Caption;
            string c = CatalogName;

            if (CatalogName == "Required")
            {
                IsRequired = true;
                c = "Main properties";
                n = n + "*";
            }
            
            PropertyAttributes p = new PropertyAttributes
            {
                Category = c,
                Description = Tooltip,
                IsReadOnly = ReadOnly,
                DisplayName = n,
                ValueType = ValueType
            };

            // Runs after a possible move to Main properties, so a required property also gets the
            // localized category name.
            TranslateCategory(ref p);

            if (!string.IsNullOrEmpty(DefaultValue))
            {
                p.Attributes.Add(new DiagramDesigner.Infrastructure.WatermarkAttribute(DefaultValue));
            }

            // Both flags are always attached, true or false, so consumers can read them from every
            // property.
            p.Attributes.Add(new RequiredAttribute(IsRequired));
            p.Attributes.Add(new PSVerifiedAttribute(IsPSVerified));

            if (index >= 0) p.Attributes.Add(new PropertyOrderAttribute(index, UsageContextEnum.Categorized));

            // Hides these three properties from the grid by name or caption, while they remain in
            // the bag.
            if (Name == "ThumbImage") p.Attributes.Add(new BrowsableAttribute(false));
            if (Caption == "RobotBlockProcessArguments") p.Attributes.Add(new BrowsableAttribute(false));
            if (Caption == "RobotBlockRobotData") p.Attributes.Add(new BrowsableAttribute(false));

            // Types enum, enummulti, bool and any unlisted type get no editor attribute here and
            // keep whatever the grid picks by default.
            switch (Type.ToLower())
            {
                case "string":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.StringEditor), typeof(DiagramDesigner.Editors.StringEditor)));
                    break;
                case "int32":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.IntegerEditor), typeof(DiagramDesigner.Editors.IntegerEditor)));
                    break;
                case "int64":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.LongEditor), typeof(DiagramDesigner.Editors.LongEditor)));
                    break;
                case "float":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.FloatEditor), typeof(DiagramDesigner.Editors.FloatEditor)));
                    break;
                case "double":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.DoubleEditor), typeof(DiagramDesigner.Editors.DoubleEditor)));
                    break;
                case "date":
                case "datetime":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.DateTimeEditor), typeof(DiagramDesigner.Editors.DateTimeEditor)));
                    break;
                case "expression":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.ExpressionEditor), typeof(DiagramDesigner.Editors.ExpressionEditor)));
                    break;
                case "variable":
                    // An application setting decides whether variable properties are edited with
                    // the expression editor or the variable editor.
                    if (DiagramDesigner.Infrastructure.Settings.Instance.ForVariableEditUseExpression)
                    {
                        p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.ExpressionEditor), typeof(DiagramDesigner.Editors.ExpressionEditor)));
                    }
                    else
                    {
                        p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.VariableEditor), typeof(DiagramDesigner.Editors.VariableEditor)));
                    }
                    break;
                case "selector":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.SelectorEditor), typeof(DiagramDesigner.Editors.SelectorEditor)));
                    break;
                case "container":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.StringEditor), typeof(DiagramDesigner.Editors.StringEditor)));
                    break;
                case "image":
                    p.Attributes.Add(new System.ComponentModel.EditorAttribute(typeof(DiagramDesigner.Editors.ImageEditor), typeof(DiagramDesigner.Editors.ImageEditor)));
                    break;
            }

            return p;
        }

        /// <summary>
        /// Replaces only the four exact English category names with localized resources; any other
        /// category passes through unchanged.
        /// </summary>
        private void TranslateCategory(ref PropertyAttributes propertyAttributes)
        {
            if (propertyAttributes.Category == "Main properties") propertyAttributes.Category = Languages.Properties.Resources.CategoryMainProperties;
            if (propertyAttributes.Category == "Custom properties") propertyAttributes.Category = Languages.Properties.Resources.CategoryCustomProperties;
            if (propertyAttributes.Category == "Output") propertyAttributes.Category = Languages.Properties.Resources.CategoryOutput;
            if (propertyAttributes.Category == "Error processing") propertyAttributes.Category = Languages.Properties.Resources.CategoryErrorProcessing;
        }

        /// <summary>
        /// Display label that falls back to Name when Caption is empty.
        /// </summary>
        public string CaptionName => Caption.IsEmpty() ? Name : Caption;
    }
}
