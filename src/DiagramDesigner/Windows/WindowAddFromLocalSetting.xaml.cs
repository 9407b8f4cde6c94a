/*
 * A dialog that lists local settings read from settingsproject.json in the robot settings path,
 * sorted by name, and lets the user pick one. After OK or a double-click, the chosen Name and Type
 * are left in LocalSettingName and LocalSettingType. Cancel resets both to empty strings, so a
 * caller reads them after the dialog closes and can treat empty as no choice. Read or parse
 * failures leave the list empty.
 */
using DiagramDesigner.ViewModels;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;


namespace DiagramDesigner.Windows
{
    public partial class WindowAddFromLocalSetting : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual bool SetProperty<T>(ref T item, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(item, value)) return false;
            item = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Rows bound to the grid, rebuilt from the file each time LoadData runs.
        /// </summary>
        public ObservableCollection<ParamObject> LocalSettings { get; set; } = new ObservableCollection<ParamObject>();

        /// <summary>
        /// Result values. They stay empty when OK is pressed with no row selected.
        /// </summary>
        public string LocalSettingName { get; set; } = "";
        public string LocalSettingType { get; set; } = "";

        public WindowAddFromLocalSetting()
        {
            InitializeComponent();
            this.Loaded += WindowAddFromLocalSetting_Loaded;
        }

        private void WindowAddFromLocalSetting_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
            LoadData();
        }

        /// <summary>
        /// Clears first, so a repeated Loaded event does not duplicate rows. Only Name and Type are
        /// copied into the displayed objects.
        /// </summary>
        private void LoadData()
        {
            try
            {
                LocalSettings.Clear();
                var models = ReadCurrentLocalSettings();
                models.Sort(SortByName);
                foreach (var model in models)
                {
                    LocalSettings.Add(new ParamObject() { Name = model.Name, Type = model.Type });
                }
            }
            catch { }
        }

        private int SortByName( ParamObject x, ParamObject y)
        {
            // Uses the culture-aware string CompareTo. A null Name on the left throws; the
            // exception is caught in LoadData, which leaves the already cleared list empty.
            return x.Name.CompareTo(y.Name);
        }

        private List<ParamObject> ReadCurrentLocalSettings()
        {
            List<ParamObject> items = new List<ParamObject>();

            // Local settings are read from the file settingsproject.json
            try
            {
                string pathProject = Path.Combine(MainHelpers.Paths.PathSettingRobot, "settingsproject.json");
                if (File.Exists(pathProject))
                {
                    string json = File.ReadAllText(pathProject, Encoding.UTF8);
                    // A file holding JSON null yields a null array, so AddRange throws and the
                    // catch returns the empty list.
                    var objs = JsonConvert.DeserializeObject<ParamObject[]>(json);
                    items.AddRange(objs);
                }
            }
            catch { }

            return items;
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = dataSettings.SelectedItem as ParamObject;
                if( item != null )
                {
                    LocalSettingName = item.Name;
                    LocalSettingType = item.Type;
                }
            }
            catch { }
            // Closes whether or not a row was selected.
            this.Close();
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            LocalSettingName = "";
            LocalSettingType = "";
            this.Close();
        }

        private void dataSettings_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click reuses the OK path; the null arguments are never read there.
            but_ok_Click(null, null);
        }
    }
}
