/*
 * Exposes a pair of dictionaries as a bag of dynamic properties that a property grid can show and
 * edit. One dictionary maps keys to values and the other maps the same keys to optional
 * PropertyAttributes. GetProperties builds a fresh DynamicPropertyDescriptor for each value entry
 * and hands it both dictionaries and the entry's extra attributes, so the grid reads and writes
 * the live dictionaries through those descriptors. Each descriptor's change notification is
 * relayed to this object's own OnPropertyChanged. The dictionary members mostly delegate to the
 * value dictionary while keeping the attribute dictionary in step, because GetProperties expects
 * an attribute entry for every value key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace ToolboxDesigner
{ 
    /// <summary>
    /// RefreshProperties.All makes a property grid re-query the whole property list after a value
    /// changes. The CategoryOrder attributes rank the same four categories in three languages, so
    /// whichever set of category names the properties carry, the categories come in this order.
    /// </summary>
    [RefreshProperties(RefreshProperties.All)]
    [DisplayName((string)null)]
    [CategoryOrder("Основные свойства", 1)]
    [CategoryOrder("Дополнительные свойства", 2)]
    [CategoryOrder("Выход", 3)]
    [CategoryOrder("Обработка ошибок и логгирование", 4)]

    [CategoryOrder("Main properties", 1)]
    [CategoryOrder("Custom properties", 2)]
    [CategoryOrder("Output", 3)]
    [CategoryOrder("Error processing", 4)]

    [CategoryOrder("Principais propriedades", 1)]
    [CategoryOrder("Propriedades personalizadas", 2)]
    [CategoryOrder("Saída", 3)]
    [CategoryOrder("Erros de processamento e registo", 4)]
    public class DynamicProperties<TKey, TValue> :MVVM_Framework.BindableBase, ICustomTypeDescriptor, 
                                                            IDictionary<TKey, TValue>, ICollection<KeyValuePair<TKey, TValue>>, IEnumerable<KeyValuePair<TKey, TValue>>, IEnumerable
    {
        /// <summary>
        /// Keys, Values, Count and IsReadOnly reflect only the value dictionary; the attribute
        /// dictionary is not consulted.
        /// </summary>
        public ICollection<TKey> Keys => this.propertyValueDictionary.Keys;

        public ICollection<TValue> Values => this.propertyValueDictionary.Values;

        public int Count => this.propertyValueDictionary.Count;

        public bool IsReadOnly => this.propertyValueDictionary.IsReadOnly;

        /// <summary>
        /// Holds optional metadata per key, where a null entry makes the descriptor fall back to
        /// its defaults. Every key of the value dictionary must also be a key here, because
        /// GetProperties reads this dictionary with its indexer.
        /// </summary>
        private readonly IDictionary<TKey, PropertyAttributes> propertyAttributeDictionary = new Dictionary<TKey, PropertyAttributes>();
        /// <summary>
        /// These initializers give the parameterless constructor two empty dictionaries; the other
        /// constructor replaces them with the caller's instances.
        /// </summary>
        private readonly IDictionary<TKey, TValue> propertyValueDictionary = new Dictionary<TKey, TValue>();
        //--------------------------------------------------------------------------------------
        public string Caption { get; set; } = string.Empty;
        /// <summary>
        /// Like Caption, these strings are not part of the property list: GetProperties enumerates
        /// only dictionary entries, so a grid going through this type descriptor does not show
        /// them.
        /// </summary>
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string UrlVideo { get; set; } = string.Empty;
        //--------------------------------------------------------------------------------------
        public DynamicProperties(IDictionary<TKey, TValue> propertyValueDictionary,
                                 IDictionary<TKey, PropertyAttributes> propertyAttributeDictionary = null)
        {
            // The caller's dictionary is stored by reference, so later changes made through either
            // reference are seen by both.
            this.propertyValueDictionary = propertyValueDictionary;
            // Without an attribute dictionary, one is built with a null entry for every value key
            // already present, which keeps the lookup in GetProperties from failing. If the value
            // dictionary is null as well, the attribute dictionary stays null.
            this.propertyAttributeDictionary = propertyAttributeDictionary
                                               ?? propertyValueDictionary?.Keys.ToDictionary(k => k, k => (PropertyAttributes)null);
        }
        //--------------------------------------------------------------------------------------        
        public DynamicProperties()
        {
        }
        //--------------------------------------------------------------------------------------
        public AttributeCollection GetAttributes()
        {
            // Passing true as noCustomTypeDesc makes TypeDescriptor skip this
            // ICustomTypeDescriptor implementation and use the class's own metadata, which avoids
            // calling back into these methods; the other delegating members do the same.
            return TypeDescriptor.GetAttributes(this, true);
        }
        //--------------------------------------------------------------------------------------
        public Attribute[] GetAttributes(string PropertyName)
        {
            // Matches on the key's string form, so for non-string keys the caller passes the key's
            // ToString(). The scan is linear and stops at the first match. Null is returned both
            // when no key matches and when the matching entry has no PropertyAttributes.
            foreach (var pair in propertyAttributeDictionary)
            {
                if (pair.Key.ToString() == PropertyName)
                {
                    return pair.Value?.Attributes.ToArray();
                }
            }
            return null;
        }
        //--------------------------------------------------------------------------------------
        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }
        //--------------------------------------------------------------------------------------
        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }
        //--------------------------------------------------------------------------------------
        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }
        //--------------------------------------------------------------------------------------
        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }
        //--------------------------------------------------------------------------------------
        public PropertyDescriptor GetDefaultProperty()
        {
            return null;
        }
        //--------------------------------------------------------------------------------------
        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }
        //--------------------------------------------------------------------------------------
        public EventDescriptorCollection GetEvents( Attribute[] attributes )  
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }
        //--------------------------------------------------------------------------------------
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Each call creates new descriptors with their own event handlers, so descriptors from
            // an earlier call are not reused.
            ArrayList properties = new ArrayList();

            foreach (KeyValuePair<TKey, TValue> pair in propertyValueDictionary)
            {
                // The filter array becomes the base attribute set of every descriptor.
                // AddAttributes builds a new array when it appends the entry's extra attributes,
                // so this shared array is left unchanged. The attribute indexer requires an entry
                // for pair.Key; AddProperty and the indexer setter both add one.
                DynamicPropertyDescriptor<TKey, TValue> cpd = new DynamicPropertyDescriptor<TKey, TValue>(pair.Key, propertyValueDictionary,
                                                                                                          attributes,
                                                                                                          propertyAttributeDictionary,
                                                                                                          propertyAttributeDictionary[pair.Key]?.Attributes.ToArray());

                // Relays a change made through the grid to listeners of this object, using the
                // name the descriptor reports.
                cpd.PropertyChanged += delegate (object o, PropertyChangedEventArgs e)
                                                    {
                                                         OnPropertyChanged(e.PropertyName);
                                                    };
                properties.Add(cpd);
            }

            // Converts the properties to a PropertyDescriptorCollection:
            PropertyDescriptor[] props = (PropertyDescriptor[])(properties.ToArray(typeof(PropertyDescriptor)));
            PropertyDescriptorCollection propertyDescriptorCollection = new PropertyDescriptorCollection(props);

            return propertyDescriptorCollection;
        }
        //--------------------------------------------------------------------------------------
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Descriptors ignore the component and read the dictionaries they were given, so this
            // owner only tells the grid which object the properties belong to.
            return this;
        }
        //--------------------------------------------------------------------------------------
        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }
        //--------------------------------------------------------------------------------------
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            // An empty filter gives each descriptor no base attributes, only the entry's own extra
            // attributes.
            return GetProperties(new Attribute[] { });
        }
        //--------------------------------------------------------------------------------------
        public void AddProperty(TKey name, TValue value, string category = null, string displayName = null, string description = null)
        {
            // Both AddProperty overloads overwrite an existing key instead of throwing. This
            // overload stores a null attribute entry, so GetProperties lists the key with default
            // metadata.
            this.propertyValueDictionary[name] = value;
            this.propertyAttributeDictionary[name] = null;
        }
        //--------------------------------------------------------------------------------------
        public void AddProperty(TKey name, TValue value, PropertyAttributes attributes)
        {
            this.propertyValueDictionary[name] = value;
            this.propertyAttributeDictionary[name] = attributes;
        }
        //--------------------------------------------------------------------------------------
        public bool ContainsKey(TKey key)
        {
            return this.propertyValueDictionary.ContainsKey(key);
        }
        //--------------------------------------------------------------------------------------
        public void Add(TKey key, TValue value)
        {
            // Unlike Dictionary.Add, a duplicate key overwrites the old value instead of throwing,
            // because the call goes through AddProperty.
            AddProperty(key, value);
        }
        //--------------------------------------------------------------------------------------
        public bool Remove(TKey key)
        {
            // The attribute entry is removed whether or not the value removal succeeds; the result
            // reflects only the value dictionary.
            this.propertyAttributeDictionary?.Remove(key);
            return this.propertyValueDictionary.Remove(key);
        }
        //--------------------------------------------------------------------------------------
        public bool TryGetValue(TKey key, out TValue value)
        {
            return this.propertyValueDictionary.TryGetValue(key, out value);
        }
        //--------------------------------------------------------------------------------------
        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }
        //--------------------------------------------------------------------------------------
        public void Clear()
        {
            // Clearing both dictionaries keeps their key sets in step.
            this.propertyValueDictionary.Clear();
            this.propertyAttributeDictionary?.Clear();
        }
        //--------------------------------------------------------------------------------------
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return this.propertyValueDictionary.Contains(item);
        }
        //--------------------------------------------------------------------------------------
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            this.propertyValueDictionary.CopyTo(array, arrayIndex);
        }
        //--------------------------------------------------------------------------------------
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // The pair form removes the entry only when both key and value match, and only then is
            // the attribute entry dropped.
            if (!this.propertyValueDictionary.Remove(item))
                return false;

            this.propertyAttributeDictionary?.Remove(item.Key);
            return true;
        }
        //--------------------------------------------------------------------------------------
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return propertyValueDictionary.GetEnumerator();
        }
        //--------------------------------------------------------------------------------------
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        //--------------------------------------------------------------------------------------
        public TValue this[TKey key]
        {
            // A missing key returns default(TValue) instead of throwing; for example, it returns
            // null when TValue is object.
            get { return this.propertyValueDictionary.ContainsKey(key) ? this.propertyValueDictionary[key] : default(TValue); }
            set
            {
                // When the attribute dictionary exists but lacks the key, a null entry is added
                // first so GetProperties can look the key up. If that dictionary is null, null ==
                // false evaluates to false and this step is skipped.
                if (this.propertyAttributeDictionary?.ContainsKey(key) == false)
                    this.propertyAttributeDictionary[key] = null;
                // The property name is key as string, which is null whenever TKey is not string.
                // The notification fires even when the value is unchanged, unlike the descriptor's
                // SetValue.
                this.propertyValueDictionary[key] = value; OnPropertyChanged(key as string);
            }
        }
        //--------------------------------------------------------------------------------------        
    }

}
