using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MVVM_Framework;

namespace DiagramDesigner.Models
{
    /// <summary>
    /// A bindable model with validation rules by property name. A rule is a check that must hold;
    /// when it fails, its message is the property's error, which WPF bindings show through
    /// IDataErrorInfo.
    /// </summary>
    public abstract class ValidatingModelBase : BindableBase, IDataErrorInfo
    {
        private readonly Dictionary<string, List<KeyValuePair<Func<bool>, string>>> rules = new Dictionary<string, List<KeyValuePair<Func<bool>, string>>>();

        protected void AddValidationRule(string propertyName, Func<bool> rule, string message)
        {
            if (!rules.TryGetValue(propertyName, out var list))
            {
                list = new List<KeyValuePair<Func<bool>, string>>();
                rules[propertyName] = list;
            }
            list.Add(new KeyValuePair<Func<bool>, string>(rule, message));
        }

        /// <summary>
        /// True when every rule of the property holds.
        /// </summary>
        protected bool Validate(string propertyName)
        {
            return GetError(propertyName) == null;
        }

        private string GetError(string propertyName)
        {
            if (propertyName == null || !rules.TryGetValue(propertyName, out var list)) return null;
            foreach (var rule in list)
            {
                if (!rule.Key()) return rule.Value;
            }
            return null;
        }

        public string this[string columnName] => GetError(columnName) ?? "";

        public string Error => string.Join(Environment.NewLine, rules.Keys.Select(GetError).Where(e => e != null));
    }
}
