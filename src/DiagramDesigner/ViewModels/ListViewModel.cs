/*
 * Backs an editor for a diagram property that holds a list of strings, wrapping each string so the
 * view can bind to and edit it. The constructor loads the list from the property and subscribes to
 * change events on both the property and the global Variables; Dispose must be called to remove
 * those handlers. A change to the property's Value rebuilds the list, and a change of run mode
 * updates the read-only state and the title. TrySerialize writes the items back in binary form,
 * while LoadFromFile and SaveToFile exchange the list with .txt or JSON files.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using MahApps.Metro.Controls;
using MVVM_Framework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;

using System.Windows.Media.Animation;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Windows.Forms;

namespace DiagramDesigner.ViewModels
{
    internal class ListViewModel : ViewModelBase, IPropertySerializer, IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can detach the handler attached in the constructor.
        /// </summary>
        private DiagramDesigner.Models.DiagramProperty _property;
        private MahApps.Metro.Controls.MetroWindow _window;

        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Replaced as a whole rather than edited in place, so the view learns of a new list only
        /// through OnPropertyChanged(nameof(List)).
        /// </summary>
        public List<Wrapper<string>> List { get; set; }

        public ListViewModel(DiagramDesigner.Models.DiagramProperty property, MahApps.Metro.Controls.MetroWindow window)
        {
            // The title depends only on IsReadOnly, so it can be set before the fields are
            // assigned.
            IsReadOnly = Variables.IsCurrentModeInRunningModes;
            UpdateTitle();

            _property = property;
            _window = window;

            property.PropertyChanged += Property_PropertyChanged;
            Variables.PropertyChanged += Variables_PropertyChanged;

            var l = property.DeserializeToList();
            SetList(l);
        }

        /// <summary>
        /// A null list becomes an empty one, so List is never null after SetList.
        /// </summary>
        private void SetList(List<string> list)
        {
            if (list == null)
            {
                List = new List<Wrapper<string>>();
            }
            else
            {
                List = list.Select(s => new Wrapper<string>(s)).ToList();
            }

        }

        /// <summary>
        /// Array overload used for the lines of a text file, with the same null handling.
        /// </summary>
        private void SetList(string[] list)
        {
            if (list == null)
            {
                List = new List<Wrapper<string>>();
            }
            else
            {
                List = list.Select(s => new Wrapper<string>(s)).ToList();
            }

        }



        public bool TrySerialize(out string value)
        {
            try
            {
                // Null and empty items are dropped, so ["a", "", null, "b"] is stored as ["a",
                // "b"], while whitespace-only items are kept.
                var truelist = List.Select(w => w.Value).Where(s => !string.IsNullOrEmpty(s ?? "")).ToList();
                // Any exception is reported as a false return with a null value rather than being
                // thrown.
                value = Serializer.Binary.Serialize(truelist);

                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }


        private void UpdateTitle()
        {
            // While running the list shows the current value, otherwise the default value.
            if (IsReadOnly)
                Title = $"List ({Languages.Properties.Resources.CurrentValue})";
            else
                Title = $"List ({Languages.Properties.Resources.DefaultValue})";
        }

        private void Variables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Variables.CurrentRunMode))
            {
                IsReadOnly = Variables.IsCurrentModeInRunningModes;
                UpdateTitle();
            }
        }

        private void Property_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is DiagramDesigner.Models.DiagramProperty p)
            {
                if (e.PropertyName == nameof(DiagramDesigner.Models.DiagramProperty.Value))
                {
                    // A null result still yields an empty list through SetList.
                    var l = p.DeserializeTo<List<string>>();
                    SetList(l);
                    // Needed because SetList replaces List without raising any notification.
                    OnPropertyChanged(nameof(List));
                }
            }
        }



        public void Dispose()
        {
            _property.PropertyChanged -= Property_PropertyChanged;
            Variables.PropertyChanged -= Variables_PropertyChanged;

        }

        /// <summary>
        /// Every failure in the dialog, the read or the parse is swallowed, leaving List as it was.
        /// </summary>
        internal void LoadFromFile()
        {
            try
            {
                var openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Json files (*.json)|*.json|Text files (*.txt)|*.txt|All files (*.*)|*.*";

                if (openFileDialog.ShowDialog() != DialogResult.OK)
                    return;

                var extension = Path.GetExtension(openFileDialog.FileName).ToLower();
                // The extension is lowercased, so ".TXT" is also read line by line, and every
                // other extension, including .json, is parsed as JSON.
                if (extension == ".txt")
                {
                    // Each line becomes one item, empty lines included.
                    var lines = File.ReadAllLines(openFileDialog.FileName, Encoding.UTF8);
                    SetList(lines);
                }
                else
                {
                    var jsonvalue = File.ReadAllText(openFileDialog.FileName, Encoding.UTF8);
                    // FromJson catches its own parse errors, so invalid JSON leaves List unchanged
                    // and the notification below still fires.
                    FromJson(jsonvalue);
                }

                OnPropertyChanged(nameof(List));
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
                saveFileDialog.Filter = "Json files (*.json)|*.json|Text files (*.txt)|*.txt|All files (*.*)|*.*";
                saveFileDialog.DefaultExt = "json";

                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                    return;


                var extension = Path.GetExtension(saveFileDialog.FileName).ToLower();
                // Unlike TrySerialize, this path keeps empty and null items.
                if (extension == ".txt")
                {
                    File.WriteAllLines(saveFileDialog.FileName, ToArray(), Encoding.UTF8);
                }
                else
                {
                    var jsonvalue = ToJson();
                    File.WriteAllText(saveFileDialog.FileName, jsonvalue, Encoding.UTF8);
                }
            }
            catch
            {

            }
        }

        private string[] ToArray()
        {
            List<string> names = new List<string>();

            foreach (var i in List)
            {
                names.Add(i.Value);
            }

            return names.ToArray();
        }

        private void FromJson(string jsonvalue)
        {
            try
            {
                // The JSON text "null" gives a null list, which SetList turns into an empty one.
                var list = JsonConvert.DeserializeObject<List<string>>(jsonvalue);
                SetList(list);
            }
            catch
            {

            }
        }

        private string ToJson()
        {
            try
            {
                List<string> names = new List<string>();

                foreach (var i in List)
                {
                    names.Add(i.Value);
                }


                return JsonConvert.SerializeObject(names);
            }
            catch
            {
                // On failure the saved file receives this empty string.
                return "";
            }
        }
    }
}
