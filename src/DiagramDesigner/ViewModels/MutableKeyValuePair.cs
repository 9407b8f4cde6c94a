/*
 * One row of a key/value editor. SetProperty raises a change notification whenever Key or Value is
 * set, and ToString formats a row as, for example, "Key:a Value:1".
 */
using System;
using System.Collections.Generic;
using MVVM_Framework;

namespace DiagramDesigner.ViewModels
{
    public class MutableKeyValuePair : ViewModelBase
    {
        public MutableKeyValuePair()
        {

        }

        public MutableKeyValuePair(object key, object value)
        {
            Key = key;
            Value = value;
        }

        private object _key;
        public object Key { get => _key; set => SetProperty(ref _key, value); }

        private object _value;
        public Object Value { get => _value; set => SetProperty(ref _value, value); }

        public IEnumerable<MutableKeyValuePair> Table { get; set; }

        public override string ToString()
        {
            return $"Key:{Key} Value:{Value}";
        }
    }
}
