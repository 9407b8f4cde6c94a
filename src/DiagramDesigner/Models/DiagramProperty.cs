/*
 * Models a diagram variable with a name, type, default value, current value, description and
 * global flag, stored as XML attributes and checked by validation rules registered in the
 * constructor. Changing Type resets both values to that type's default, and setting DefaultValue
 * copies an accepted value into Value while a rejected one is rolled back. Text values are held in
 * Serializer.Binary form and shown as plain text through TextDefaultValue and the one-line preview
 * properties. BeginEdit takes a snapshot that CancelEdit and a failed name check restore from.
 */
using DiagramDesigner.Infrastructure;
using MVVM_Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace DiagramDesigner.Models
{
    public class DiagramProperty : ValidatingModelBase, System.ComponentModel.IEditableObject
    {
        DiagramProperty _backupCopy;
        bool _inEdit;

        /// <summary>
        /// Accepts one or more Latin or Cyrillic letters, digits, hyphens or underscores, e.g.
        /// "Total_1" or "Итог-2"; the А-Я and а-я ranges do not include Ё and ё, and a space fails.
        /// </summary>
        bool ValidateNameChars() => Regex.IsMatch(Name, @"^[A-Za-z0-9А-Яа-я\-_]+$");

        bool ValidateNameIsBlank() => !String.IsNullOrWhiteSpace(Name);

        public DiagramProperty()
        {
            AddValidationRule("Name", ValidateNameIsBlank, Languages.Properties.Resources.EmptyNameMessage);
            AddValidationRule("Name", ValidateNameChars, Languages.Properties.Resources.InvalidNameCharactersMessage);

            // All four rules run for DefaultValue, but each one checks only when Type equals its
            // own type name, so at most one of them can fail for a given value.
            AddValidationRule("DefaultValue", () => ValidateDefaultValue("Logical"), Languages.Properties.Resources.InvalidLogicalValueMessage);
            AddValidationRule("DefaultValue", () => ValidateDefaultValue("Number"), Languages.Properties.Resources.InvalidNumberValueMessage);
            AddValidationRule("DefaultValue", () => ValidateDefaultValue("Money"), Languages.Properties.Resources.InvalidNumberValueMessage);
            AddValidationRule("DefaultValue", () => ValidateDefaultValue("DateTime"), Languages.Properties.Resources.InvalidNumberValueMessage);
        }

        /// <summary>
        /// Number and Money accept anything double.TryParse takes with NumberStyles.Any in the
        /// invariant culture, e.g. " 1,234.50 " or "1e3"; DateTime allows an empty string or text
        /// parsable in the current culture; Logical needs "True" or "False" in any letter case, so
        /// "1" fails.
        /// </summary>
        bool ValidateDefaultValue(string type) 
        {
            if (Type == type)
            {
                double doubleValue;
                switch (type)
                {
                    case "Number": return double.TryParse(DefaultValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out doubleValue);
                    case "Money": return double.TryParse(DefaultValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out doubleValue);
                    case "DateTime": if (DefaultValue.Length != 0) { DateTime dateTimeValue; return DateTime.TryParse(DefaultValue, out dateTimeValue); } else return true;
                    case "Logical": if (DefaultValue.Equals("True", StringComparison.OrdinalIgnoreCase) || DefaultValue.Equals("False", StringComparison.OrdinalIgnoreCase)) { return true; } else return false;
                }
            }
            return true;
        }

        string _prefix = "$";
        [XmlIgnore]
        public string Prefix { get => _prefix; set => SetProperty(ref _prefix, value); }

        [XmlIgnore]
        public bool IsDescription { get; set; } = false;

        [XmlAttribute]
        public string Name { get => _name; set { if (SetProperty(ref _name, value, nameof(this.Name))) { } } }


        string _type;

        [XmlAttribute]
        public string Type
        {
            get => _type;
            set
            {
                // Only a real type change resets the values, so assigning the same type keeps
                // them.
                if (SetProperty(ref _type, value, nameof(this.Type))) 
                { 
                    ChangeValue(); 
                }
            }
        }

        string _defaultValue;

        string _value;

        string _name;

        [XmlAttribute]
        public string Description { get => this._description; set 
            {
                if (this.SetProperty(ref this._description, value, nameof(this.Description)))
                {
                    // IsDescription follows the IsEmpty check on the new text and is announced by
                    // hand, because it is a plain auto-property.
                    this.IsDescription = this._description.IsEmpty();
                    OnPropertyChanged("IsDescription");
                }
            }
        }
        string _description;

        [XmlAttribute("IsGlobal")]
        public string IsGlobal_
        {
            get
            {
                return IsGlobal.ToString();
            }
            set
            {
                IsGlobal = value.ToBoolean();
            }
        }

        [XmlIgnore]
        public bool IsGlobal
        {
            // A missing value counts as "True", so a property is global until set otherwise; the
            // setter stores the bool in its string form and refreshes OneLineDefaultValue.
            get
            {
                if (_isglobal == null) _isglobal = "True";
                return _isglobal.ToBoolean();
            }

            set
            {
                var sValue = value.ToString();
                if (this.SetProperty(ref this._isglobal, sValue, nameof(this.IsGlobal)))
                {
                    this.OnPropertyChanged("OneLineDefaultValue");
                }
            }
        }
        string _isglobal;

        [XmlAttribute]
        public string DefaultValue 
        { 
            get
            {
                return _defaultValue;
            }

            // Order matters: the value is converted, stored, and then the rules are checked
            // against the stored field. Only if storing changed it and the rules pass is it copied
            // into Value; otherwise the field reverts to the old text. OneLineDefaultValue is
            // announced in every case.
            set
            {
                var v = value;
                v = CheckIsBinary(v);

                var old = _defaultValue;
                if (SetProperty(ref _defaultValue, v, "DefaultValue") && Validate("DefaultValue"))
                {
                    Value = v;
                } else
                    _defaultValue = old;

                OnPropertyChanged("OneLineDefaultValue");
            }
        }

        /// <summary>
        /// Applies only to Text: input that Serializer.Binary.Check recognises passes unchanged,
        /// and anything else is serialized, so plain text handed to DefaultValue or Value ends up
        /// encoded.
        /// </summary>
        private string CheckIsBinary(string s)
        {
            if (this._type != "Text")
                return s;

            if (Serializer.Binary.Check(s))
                return s;
            else return Serializer.Binary.Serialize(s);
        }

        [XmlAttribute]
        public string Value 
        { 
            get
            {
                return _value;
            }

            // Converted the same way as DefaultValue but without validation, and OneLineValue is
            // announced even when nothing changed.
            set
            {
                var v = value;
                v = CheckIsBinary(v);

                var committed = SetProperty(ref _value, v, nameof(this.Value));
                OnPropertyChanged("OneLineValue");
            }
        }

        [XmlIgnore]
        public string TextDefaultValue
        {
            get
            {
                if (this.Type != "Text")
                    return "";

                // Decodes the stored Text value back to a plain string and yields "" when decoding
                // gives null; the setter encodes plain text and routes it through DefaultValue, so
                // validation and the copy into Value apply.
                return this.DeserializeTo<string>() ?? "";
            }
            set
            {
                if (this.Type != "Text")
                    return;

                this.DefaultValue = Serializer.Binary.Serialize(value);
            }
        }

        [XmlIgnore]
        public string OneLineDefaultValue { 
            get 
            {
                if (this.Type != "Text")
                    return "";

                // Splits on each newline character and keeps the first piece, e.g.
                // "first\r\nsecond" gives "first".
                return this.DeserializeTo<string>()?.Split(Environment.NewLine.ToCharArray())[0] ?? "";
            }
        }

        [XmlIgnore]
        public string OneLineValue
        {
            get
            {
                if (this.Type != "Text")
                    return "";

                return this.DeserializeTo<string>()?.Split(Environment.NewLine.ToCharArray())[0] ?? "";
            }
        }

        public DiagramProperty Copy()
        {
            // A field-by-field copy: the clone registers its own validation rules and shares the
            // backup reference with the original.
            return new DiagramProperty
            {
                _backupCopy = _backupCopy,
                _inEdit = _inEdit,
                _prefix = _prefix,
                IsDescription = IsDescription,
                _name = _name,
                _type = _type,
                _defaultValue = _defaultValue,
                _value = _value,
                _description = _description,
                _isglobal = _isglobal
            };
        }

        /// <summary>
        /// Repeated BeginEdit calls keep the first snapshot; MemberwiseClone copies the fields
        /// shallowly into _backupCopy.
        /// </summary>
        public void BeginEdit()
        {
            if (_inEdit)
                return;

            _backupCopy = MemberwiseClone() as DiagramProperty;
            _inEdit = true;
        }

        public void CancelEdit()
        {
            if (!_inEdit)
                return;

            // Only Name, Value and DefaultValue are restored, through their setters, so Type,
            // Description and IsGlobal keep their edited values; DefaultValue is restored last
            // and, when it changes and is accepted, also rewrites Value from it.
            _inEdit = false;

            Name = _backupCopy.Name;
            Value = _backupCopy.Value;
            DefaultValue = _backupCopy.DefaultValue;
        }

        public void EndEdit()
        {
            if (!_inEdit)
                return;

            _inEdit = false;
            _backupCopy = null;
        }

        /// <summary>
        /// Each branch assigns DefaultValue and then sets Value to the same assigned text, so Value
        /// gets the type default even if the DefaultValue setter rejects it. For Expression, Value
        /// is cleared first, and the DefaultValue setter then copies "\"\"" into it when accepted.
        /// </summary>
        private void ChangeValue()
        {
            switch (Type)
            {
                case "Text": { var val = DefaultValue = Serializer.Binary.Serialize("\"\""); Value = val; break; }
                case "Expression": { Value = ""; DefaultValue = "\"\""; break; }
                case "Number": { var val = DefaultValue = "0"; Value = val; break; }
                case "DateTime": { var val = DefaultValue = DateTime.Now.ToString(); Value = val; break; }
                case "Money": { var val = DefaultValue = "0"; Value = val; break; }
                case "Logical": { var val = DefaultValue = "False"; Value = val; break; }
                case "List": { var val = DefaultValue = Serializer.Binary.Serialize(new List<object>()); Value = val; break; }
                case "Hashtable": { var val = DefaultValue = Serializer.Binary.Serialize(new Hashtable()); Value = val; break; }
                case "Dictionary": { var val = DefaultValue = Serializer.Binary.Serialize(new Dictionary<object, object>()); Value = val; break; }
                case "DataTable": { var val = DefaultValue = Serializer.Binary.Serialize(new DataTable()); Value = val; break; }
                case "Object": { var val = DefaultValue = ""; Value = val; break; }
                default: { var val = DefaultValue = ""; Value = val; break; }
            }
        }

        /// <summary>
        /// A failed Name rule puts back the name held in the BeginEdit snapshot.
        /// </summary>
        protected override void OnError(string propertyName)
        {
            if (propertyName == "Name")
            {
                Name = _backupCopy.Name;
            }
        }

        /// <summary>
        /// Writes the field directly, so no change notification is raised and no conversion or
        /// validation runs.
        /// </summary>
        internal void Reset()
        {
            _value = _defaultValue;
        }
    }
}
