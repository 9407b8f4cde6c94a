/*
 * Edits an object-type diagram property in a dialog, offering choices from a per-user
 * PredefinedObjects.txt in the designer settings folder. That file is restored from the copy in
 * the program's Settings folder when it is missing. Value starts from the property and follows its
 * later changes through event handlers. Serializing strips surrounding quotes and moves the value
 * to the top of the stored list. Dispose unhooks both handlers.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using MahApps.Metro.Controls;
using MVVM_Framework;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace DiagramDesigner.ViewModels
{
    internal class ObjectViewModel : ViewModelBase, IPropertySerializer, IDisposable
    {
        DiagramProperty _property;
        MetroWindow _window;

        private string _title;
        public string Title 
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Value { get; set; }


        public ObservableCollection<string> PredefinedObjects { get; set; } = new ObservableCollection<string>();

        public ObjectViewModel(DiagramProperty property, MetroWindow window)
        {
            // Runs before the fields are set, which is fine because the title depends only on a
            // resource string.
            UpdateTitle();
            _property = property;
            _window = window;
            // The model subscribes to the property and to the shared Variables object; Dispose
            // must be called to release these subscriptions.
            property.PropertyChanged += Property_PropertyChanged;
			Variables.PropertyChanged += Variables_PropertyChanged;


			Value = property.GetValue();
            LoadPredefinedObjects();
        }

		/// <summary>
		/// Removes all leading and trailing double quotes, so "\"Excel\"" becomes Excel and null
		/// becomes an empty string, then records the value as a recent choice.
		/// </summary>
		public bool TrySerialize(out string value)
		{
			
            try
            {
                string obj = (Value??"").Trim(new[] { '"' });
                value = obj;
                AddPredefinedObjects(value);

                return true;
            }
            catch
            {
                value = null;
                return false;
            }
		}

        void LoadPredefinedObjects()
        {
            try
            {
                PredefinedObjects.Clear();

                var file = Path.Combine(MainHelpers.Paths.PathSettingDesigner, "PredefinedObjects.txt");
                CheckExists(file);

                var filecontent = System.IO.File.ReadAllText(file, Encoding.UTF8);
                // Splitting on both newline characters with empty entries dropped yields one entry
                // per non-blank line, whether the file uses CRLF or LF.
                var preobjs = filecontent.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in preobjs)
                {
                    PredefinedObjects.Add(item);
                }
            }
            catch (Exception) { }
        }

        //Если вдруг удален наш пользовательский список, использующийся в диалоге, то из стандартного списка его можно восстановить
        void CheckExists(string filename)
        {
            // File.Copy with overwrite set only runs when the target is absent, and any error,
            // such as a missing source, is ignored.
            try
            {
                if (!System.IO.File.Exists(filename))
                {
                    var sourceFilename = Path.Combine(MainHelpers.Paths.PathDesigner, "Settings","PredefinedObjects.txt");
                    System.IO.File.Copy(sourceFilename, filename,true);
                }
            }
            catch { }
        }

        private void AddPredefinedObjects(String value)
        {
            try
            {
                var file = Path.Combine(MainHelpers.Paths.PathSettingDesigner, "PredefinedObjects.txt");
                CheckExists(file);
            
                var filecontent = System.IO.File.ReadAllText(file, Encoding.UTF8);
                var preobjs = filecontent.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                var preobjsList = preobjs.ToList();
                // Inserting first and then applying Distinct keeps the first occurrence, so a
                // value already in the list moves to the top instead of appearing twice.
                preobjsList.Insert(0, value);
                preobjsList = preobjsList.Distinct().ToList();

                filecontent = string.Join(Environment.NewLine, preobjsList);
                System.IO.File.WriteAllText(file, filecontent, Encoding.UTF8);
            }
            catch (Exception) { }

        }

        void UpdateTitle()
        {
            Title = "Object (" + Languages.Properties.Resources.DefaultValue + ")";
        }

		/// <summary>
		/// CurrentRunMode changes refresh the title, although the title text here does not depend
		/// on the mode.
		/// </summary>
		void Variables_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Variables.CurrentRunMode))
			{
				UpdateTitle();
			}
		}

		void Property_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DiagramProperty prop = sender as DiagramProperty;
            if (prop != null && e.PropertyName == nameof(DiagramProperty.Value))
            {
                Value = prop.GetValue();
                OnPropertyChanged(nameof(Value));
            }
        }

		public void Dispose()
		{
			_property.PropertyChanged -= Property_PropertyChanged;
			Variables.PropertyChanged -= Variables_PropertyChanged;
		}

        internal void SetValue(string value)
        {
            Value = value;
            OnPropertyChanged(nameof(Value));
        }
    }
}
