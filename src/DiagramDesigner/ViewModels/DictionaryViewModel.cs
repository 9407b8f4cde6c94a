/*
 * Edits a diagram property that holds a dictionary, showing it as an editable list of key/value
 * rows. The constructor deserializes the property's value into the rows and subscribes to change
 * events on both the property and the global variables object, so Dispose has to be called to drop
 * those subscriptions. TrySerialize turns the rows back into a dictionary for storing in the
 * property. LoadFromFile and SaveToFile import and export the rows as JSON through file dialogs.
 * The read-only flag and the title follow whether the current run mode is one of the running
 * modes.
 */
using System;
using DiagramDesigner.Models;
using System.Collections.Generic;
using MahApps.Metro.Controls;
using MVVM_Framework;
using System.ComponentModel;
using DiagramDesigner.Infrastructure;
using System.Linq;

namespace DiagramDesigner.ViewModels
{
    class DictionaryViewModel : ViewModelBase, IPropertySerializer, IDisposable
    {
        private DiagramProperty _property;
        private MetroWindow _window;

        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => this.SetProperty(ref _isReadOnly, value);
        }
        private string _title;
        public string Title
        {
            get => _title;
            set => this.SetProperty(ref _title, value);
        }

        /// <summary>
        /// SetDictionary replaces this list rather than editing it in place, so any code that
        /// reloads it must then raise a change notification for Dictionary, as
        /// Property_PropertyChanged and LoadFromFile do.
        /// </summary>
        public List<MutableKeyValuePair> Dictionary { get; set; }

        public DictionaryViewModel(DiagramProperty property, MetroWindow window)
        {
            // IsReadOnly is set first because UpdateTitle reads it to choose the title.
            IsReadOnly = Globals.Variables.IsCurrentModeInRunningModes;
            UpdateTitle();

            _property = property;
            _window = window;

            _property.PropertyChanged += Property_PropertyChanged;
            Globals.Variables.PropertyChanged += Variables_PropertyChanged;

            var dictionary = property.DeserializeTo<Dictionary<object, object>>();
            SetDictionary(dictionary);
        }

        /// <summary>
        /// Rows with a null key are dropped. Any other failure shows its message in a warning box
        /// and returns false with value left null. Example: rows ("a",1), (null,2), ("a",3) skip
        /// the second row, then Dictionary.Add throws on the repeated "a", so the result is false.
        /// </summary>
        public bool TrySerialize(out string value)
        {
            value = null;
            try
            {
                var dictionary = new Dictionary<object, object>();
                var validKeyValuePairs = Dictionary.Where(kv => kv.Key != null);
                foreach (var kv in validKeyValuePairs)
                {
                    dictionary.Add(kv.Key, kv.Value);
                }
                value = Serializer.Binary.Serialize(dictionary);
                return true;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
        }

        private void UpdateTitle()
        {
            // Read-only means a running mode, so the title names the current value; otherwise it
            // names the default value.
            if (IsReadOnly) 
                Title = "Dictionary (" + Languages.Properties.Resources.CurrentValue + ")";
            else
                Title = "Dictionary (" + Languages.Properties.Resources.DefaultValue + ")";
        }

        private void Variables_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentRunMode changes matter here; every other global property change is
            // ignored.
            if (e.PropertyName == "CurrentRunMode")
            {
                IsReadOnly = Globals.Variables.IsCurrentModeInRunningModes;
                UpdateTitle();
            }
        }

        private void Property_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var property = sender as DiagramProperty;
            // Reloading on every Value change discards any unsaved edits in the rows.
            if (property != null && e.PropertyName == "Value")
            {
                var dictionary = property.DeserializeTo<Dictionary<object, object>>();
                SetDictionary(dictionary);
                OnPropertyChanged(nameof(Dictionary));
            }
        }

        /// <summary>
        /// A null dictionary yields an empty list; otherwise there is one row per entry, in the
        /// dictionary's enumeration order.
        /// </summary>
        private void SetDictionary(Dictionary<object, object> dictionary)
        {
            if (dictionary == null)
            {
                Dictionary = new List<MutableKeyValuePair>();
            }
            else
            {
                Dictionary = new List<MutableKeyValuePair>();
                foreach (var kv in dictionary)
                {
                    var keyValuePair = new MutableKeyValuePair(kv.Key, kv.Value);
                    Dictionary.Add(keyValuePair);
                }
            }
        }

        /// <summary>
        /// Without this, both event sources keep this view model referenced and its handlers keep
        /// reloading rows and titles after it is no longer used.
        /// </summary>
        public void Dispose()
        {
            _property.PropertyChanged -= Property_PropertyChanged;
            Globals.Variables.PropertyChanged -= Variables_PropertyChanged;
        }

        /// <summary>
        /// Cancelling the dialog leaves the rows unchanged. Read and parse errors are swallowed
        /// with no message, unlike saving, which warns.
        /// </summary>
        internal void LoadFromFile()
        {
            try
            {
                var openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Json files (*.json)|*.json|All files (*.*)|*.*";
                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                string jsonvalues = System.IO.File.ReadAllText(openFileDialog.FileName, System.Text.Encoding.UTF8);
                FromJson(jsonvalues);
                // Needed because FromJson replaces the list instance the view is bound to.
                OnPropertyChanged(nameof(Dictionary));
            }
            catch
            {
            }
        }

        internal void SaveToFile()
        {
            try
            {
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                saveFileDialog.Filter = "Json files (*.json)|*.json|All files (*.*)|*.*";
                saveFileDialog.DefaultExt = "json";
                if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                // ToJson has already shown its warning when it returns null, so no file is created
                // or overwritten.
                string jsonvalues = ToJson();
                if (jsonvalues == null)
                    return;
                System.IO.File.WriteAllText(saveFileDialog.FileName, jsonvalues, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invalid JSON leaves the current rows as they were. The JSON literal null deserializes to
        /// null, which SetDictionary turns into an empty list.
        /// </summary>
        private void FromJson(string jsonvalue)
        {
            try
            {
                var dictionary = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<object, object>>(jsonvalue);
                SetDictionary(dictionary);
            }
            catch
            {
            }
        }

        /// <summary>
        /// This mirrors TrySerialize: null keys are skipped and any failure, such as a duplicate
        /// key, shows the message and yields null, so nothing gets written to the file.
        /// </summary>
        private string ToJson()
        {
            try
            {
                var dictionary = new Dictionary<object, object>();
                foreach (var item in Dictionary.Where(kv => kv.Key != null))
                {
                    dictionary.Add(item.Key, item.Value);
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(dictionary);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return null;
            }
        }
    }
}
