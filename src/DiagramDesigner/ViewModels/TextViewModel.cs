/*
 * Edits a text-type diagram property in a dialog, deserializing it to a string for display and
 * wrapping it in quotes before serializing it back. When Variables reports a running mode, the
 * editor is read-only and its title says current value instead of default value. Handlers follow
 * changes to the property and to the run mode until Dispose unhooks them. Text can also be loaded
 * from or saved to a UTF-8 file.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using MahApps.Metro.Controls;
using MVVM_Framework;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace DiagramDesigner.ViewModels
{
    internal class TextViewModel : ViewModelBase, IPropertySerializer, IDisposable
    {
        DiagramProperty _property;
        MetroWindow _window;
        private bool _isReadOnly;
        private string _title;

        public bool IsReadOnly  
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        public string Title {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Text { get; set; }


        public TextViewModel(DiagramProperty property, MetroWindow window) 
        {
            // Read-only state must be set before UpdateTitle, which picks the title from it.
            IsReadOnly = Variables.IsCurrentModeInRunningModes;

            UpdateTitle();
            _property = property;
            _window = window;
            property.PropertyChanged += Property_PropertyChanged;
			Variables.PropertyChanged += Variables_PropertyChanged;


			Text = property.DeserializeTo<String>();

        }

		/// <summary>
		/// Text shorter than two characters or not starting with a quote is wrapped in quotes with
		/// inner quotes doubled, e.g. a"b becomes "a""b"; text that already starts with a quote is
		/// passed on unchanged. A null Text throws, and the method then returns false.
		/// </summary>
		public bool TrySerialize(out string value)
		{
            try
            {
                var text = Text;
                if (text.Length<2 || text[0] != '"')
                    text = "\"" + text.Replace("\"","\"\"") + "\"";
				value = Serializer.Binary.Serialize(text);
				return true;
			}
			catch {
				value = null;
				return false;
			}
		}

        void UpdateTitle()
        {
            if (IsReadOnly) Title = "Text (" + Languages.Properties.Resources.CurrentValue + ")";
            else Title = "Text (" + Languages.Properties.Resources.DefaultValue + ")";
        }

        /// <summary>
        /// Each run mode change recomputes read-only state and title together, so they stay
        /// consistent.
        /// </summary>
        void Variables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Variables.CurrentRunMode))
            {
                IsReadOnly = Variables.IsCurrentModeInRunningModes;
                UpdateTitle();
            }
        }

        /// <summary>
        /// Replaces the edited text whenever the property value changes, discarding unsaved edits.
        /// </summary>
        void Property_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DiagramProperty prop = sender as DiagramProperty;
            if (prop != null && e.PropertyName == nameof(DiagramProperty.Value))
            {
                Text = prop.DeserializeTo<String>();
                OnPropertyChanged(nameof(Text));
            }
        }

		public void Dispose()
		{
			_property.PropertyChanged -= Property_PropertyChanged;
			Variables.PropertyChanged -= Variables_PropertyChanged;
		}

		/// <summary>
		/// A cancelled dialog leaves Text as it was, and read errors are ignored silently.
		/// </summary>
		internal void LoadFromFile()
		{
            try
            {
                var dialog = new System.Windows.Forms.OpenFileDialog();
                dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string newText = System.IO.File.ReadAllText(dialog.FileName, Encoding.UTF8);
                Text = newText;
                OnPropertyChanged(nameof(Text));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike loading, write errors are shown in a message box.
        /// </summary>
        internal void SaveToFile()
        {
            try
            {
                var dialog = new System.Windows.Forms.SaveFileDialog();
                dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                dialog.DefaultExt = "txt";

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                System.IO.File.WriteAllText(dialog.FileName, Text, Encoding.UTF8);
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message); }
        }
    }
}
