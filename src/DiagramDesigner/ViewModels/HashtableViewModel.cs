/*
 * Edits a diagram property that stores a serialized Hashtable, showing it as a list of editable
 * key/value rows. The constructor deserializes the property into rows and subscribes to the
 * property and to the global Variables. A new property value rebuilds the rows, and a run-mode
 * change updates IsReadOnly and the title. Dispose removes both handlers. TrySerialize turns the
 * rows back into a binary-serialized Hashtable, and LoadFromFile and SaveToFile move rows through
 * JSON files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DiagramDesigner;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using MahApps.Metro.Controls;
using MVVM_Framework;
using Newtonsoft.Json;

namespace DiagramDesigner.ViewModels
{
    class HashtableViewModel : ViewModelBase, IPropertySerializer, IDisposable
    {
        private DiagramProperty _property;
        private MetroWindow _window;

        private bool _isReadOnly;
        public bool IsReadOnly { get => _isReadOnly; set => SetProperty(ref _isReadOnly, value); }

        private string _title;
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public List<MutableKeyValuePair> Hashtable { get; set; }

        public HashtableViewModel(DiagramProperty property, MetroWindow window)
        {
            // UpdateTitle reads only IsReadOnly, so it can run before the fields below are
            // assigned.
            IsReadOnly = Models.Globals.Variables.IsCurrentModeInRunningModes;
            UpdateTitle();
            _property = property;
            _window = window;

            property.PropertyChanged += Property_PropertyChanged;
            Models.Globals.Variables.PropertyChanged += Variables_PropertyChanged;

            Hashtable dict = property.DeserializeTo<Hashtable>();
            SetHashtable(dict);
        }

        public bool TrySerialize(out string value)
        {
            value = null;

            try
            {
                Hashtable ht = new Hashtable();
                // Rows with a null key are skipped because Hashtable.Add throws on a null key. A
                // duplicate key still throws, which shows a warning and returns false with value
                // left null.
                var exceedItems = Hashtable.Where(kv => kv.Key != null);
                foreach (var item in exceedItems)
                {
                    ht.Add(item.Key, item.Value);
                }

                value = Serializer.Binary.Serialize(ht);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,"",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }

        }

        private void UpdateTitle()
        {
            if (IsReadOnly)
                Title = "Hashtable (" + Languages.Properties.Resources.CurrentValue + ")";
            else
                Title = "Hashtable (" + Languages.Properties.Resources.DefaultValue + ")";
        }

        private void Variables_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Models.Globals.Variables.CurrentRunMode))
            {
                IsReadOnly = Models.Globals.Variables.IsCurrentModeInRunningModes;
                UpdateTitle();
            }
        }

        // Update Hashtable when the property value changed
        private void Property_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var property = sender as DiagramProperty;
            if (property != null && e.PropertyName == nameof(property.Value))
            {
                // SetHashtable replaces the list instance, and the Hashtable auto-property raises
                // no notification itself, so the explicit OnPropertyChanged is what makes bindings
                // pick up the new list.
                Hashtable dict = property.DeserializeTo<Hashtable>();
                SetHashtable(dict);
                OnPropertyChanged(nameof(Hashtable));
            }
        }

        /// <summary>
        /// A null table gives an empty list. Row order follows Hashtable enumeration, which does
        /// not keep insertion order.
        /// </summary>
        private void SetHashtable(Hashtable hashtable)
        {
            if (hashtable == null)
            {
                Hashtable = new List<MutableKeyValuePair>();
            }
            else
            {
                Hashtable = new List<MutableKeyValuePair>();
                foreach (var item in hashtable)
                {
                    DictionaryEntry de = (DictionaryEntry)item;
                    var kv = new MutableKeyValuePair(de.Key, de.Value);
                    Hashtable.Add(kv);
                }
            }
        }

        public void Dispose()
        {
            _property.PropertyChanged -= Property_PropertyChanged;
            Models.Globals.Variables.PropertyChanged -= Variables_PropertyChanged;
        }

        /// <summary>
        /// Loading changes only the rows, not the property, until the rows are serialized again.
        /// Invalid JSON is swallowed in FromJson, which leaves the rows unchanged.
        /// </summary>
        internal void LoadFromFile()
        {
            try
            {
                var dlg = new OpenFileDialog();
                dlg.Filter = "Json files (*.json)|*.json|All files (*.*)|*.*";
                if (dlg.ShowDialog() != DialogResult.OK) return;
                string sValue = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                FromJson(sValue);
                OnPropertyChanged(nameof(Hashtable));
            }
            catch
            {
            }
        }

        internal void SaveToFile()
        {
            try
            {
                var dlg = new SaveFileDialog();
                dlg.Filter = "Json files (*.json)|*.json|All files (*.*)|*.*";
                dlg.DefaultExt = "json";
                if (dlg.ShowDialog() != DialogResult.OK) return;
                string sValue = ToJson();
                if (string.IsNullOrEmpty(sValue)) return;
                File.WriteAllText(dlg.FileName, sValue, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private void FromJson(string jsonvalue)
        {
            try
            {
                var ht = JsonConvert.DeserializeObject<Hashtable>(jsonvalue);
                SetHashtable(ht);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Unlike TrySerialize, null keys are not filtered here, so such a row makes Add throw. The
        /// warning shown then returns "", and SaveToFile writes no file for an empty result.
        /// </summary>
        private string ToJson()
        {
            try
            {
                var ht = new Hashtable();
                foreach (var kv in Hashtable)
                {
                    ht.Add(kv.Key, kv.Value);
                }
                return JsonConvert.SerializeObject(ht);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,"",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return "";
            }
        }
    }
}
