using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MVVM_Framework
{
    /// <summary>
    /// A model whose properties are checked by rules registered per property name. WPF reads the
    /// result through IDataErrorInfo; a failed check is handed to OnError.
    /// </summary>
    public abstract class ValidatingModelBase : BindableBase, IDataErrorInfo
    {
        readonly Dictionary<string, List<KeyValuePair<Func<bool>, string>>> _rules = new Dictionary<string, List<KeyValuePair<Func<bool>, string>>>();
        readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        public void AddValidationRule(string propertyName, Func<bool> rule, string errorMessage)
        {
            if (!_rules.TryGetValue(propertyName, out var list))
                _rules[propertyName] = list = new List<KeyValuePair<Func<bool>, string>>();
            list.Add(new KeyValuePair<Func<bool>, string>(rule, errorMessage));
        }

        /// <summary>
        /// Runs the rules of the property in the order they were added. The first one that fails
        /// gives the error text, and OnError is called; returns whether all passed.
        /// </summary>
        protected bool Validate(string propertyName)
        {
            _errors.Remove(propertyName);
            if (!_rules.TryGetValue(propertyName, out var list))
                return true;

            var failed = list.FirstOrDefault(r => !r.Key());
            if (failed.Key == null)
                return true;

            _errors[propertyName] = failed.Value;
            OnError(propertyName);
            return false;
        }

        protected virtual void OnError(string propertyName)
        {
        }

        public string this[string columnName] => Validate(columnName) ? null : _errors.TryGetValue(columnName, out var error) ? error : null;

        public string Error => string.Join(Environment.NewLine, _errors.Values);
    }
}
