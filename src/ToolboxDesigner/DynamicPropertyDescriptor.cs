/*
 * Describes one dictionary entry as a property for TypeDescriptor-based editors such as a property
 * grid. It keeps references to the value and attribute dictionaries plus its key, so every read
 * and write goes to the live entry. Metadata comes from the entry's PropertyAttributes, with the
 * base descriptor's values as the fallback. A write raises PropertyChanged only when the value's
 * text changes.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Collections;
using System.CodeDom;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ToolboxDesigner
{
    class DynamicPropertyDescriptor<TKey, TValue> : PropertyDescriptor, INotifyPropertyChanged
    {
        private readonly IDictionary<TKey, TValue> valueDictionary;
        private readonly TKey key;

        private readonly IDictionary<TKey, PropertyAttributes> attributeDictionary;

        public event PropertyChangedEventHandler PropertyChanged;

        internal DynamicPropertyDescriptor(TKey key, IDictionary<TKey, TValue> valueDictionary, Attribute[] AttributeArray,
                                           IDictionary<TKey, PropertyAttributes> attributeDictionary = null,
                                           Attribute[] newAttributes = null) : base(key.ToString(), AddAttributes(AttributeArray, newAttributes))
        {
            this.valueDictionary = valueDictionary;
            this.attributeDictionary = attributeDictionary;
            this.key = key;
        }

        static Attribute[] AddAttributes(Attribute[] attributes, Attribute[] newAttributes)
        {
            // Without extra attributes, the caller's array itself is returned.
            if (newAttributes == null || newAttributes.Length == 0)
                return attributes;

            // Array.Resize points the local parameter at a new, longer array, so the caller's
            // array is left as it was. The extra attributes fill the new tail in reverse. For
            // example, base [A] with extra [X, Y] gives length 3; i = 0 writes X at index 2 and i
            // = 1 writes Y at index 1, so the result is [A, Y, X].
            Array.Resize(ref attributes, attributes.Length + newAttributes.Length);
            for (var i = 0; i < newAttributes.Length; i += 1)
                attributes[attributes.Length - i - 1] = newAttributes[i];

            return attributes;
        }

        /// <summary>
        /// The attribute indexer is used directly, so the key must be present whenever the
        /// attribute dictionary exists. A null dictionary, a null entry or a null field falls back
        /// to the base descriptor's value.
        /// </summary>
        public override string Category => attributeDictionary?[key]?.Category ?? base.Category;
        
        public override Type ComponentType => null;
        
        public override string Description => attributeDictionary?[key]?.Description ?? base.Description;
                
        public override string DisplayName => attributeDictionary?[key]?.DisplayName ?? base.DisplayName;

        /// <summary>
        /// Without metadata, the property is editable.
        /// </summary>
        public override bool IsReadOnly => attributeDictionary?[key]?.IsReadOnly ?? false;
               
        /// <summary>
        /// This uses the runtime type of the current value, or TValue when the value is null, and the editor
        /// type follows whatever value is currently stored.
        /// </summary>
        public override Type PropertyType => ((object)this.valueDictionary[key])?.GetType() ?? typeof(TValue);

        //--------------------------------------------------------------------------------------
        public string ValueType => attributeDictionary?[key]?.ValueType ?? "";
        //--------------------------------------------------------------------------------------
        public override bool CanResetValue(object component)
        {
            return true;
        }
               
        public override object GetValue(object component)
        {
            // The component argument is ignored; the value is read from the stored dictionary, so
            // it reflects changes made elsewhere.
            object value = this.valueDictionary[key];
            
            return value;
        }
         
        public override void ResetValue(object component)
        {
        }
        
        public override void SetValue(object component, object value)
        {
            // Old and new values are compared by their string forms, and null formats as an empty
            // string. With TValue object, replacing the int 5 by the string "5" gives "5" on both
            // sides, so no event is raised. The cast to TValue must succeed, or it throws before
            // anything is stored.
            var oldValue = $"{this.valueDictionary[key]}";
            this.valueDictionary[key] = (TValue)value;
            if (oldValue != $"{value}")
                OnPropertyChanged(key as string);
        }
        
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }


        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
