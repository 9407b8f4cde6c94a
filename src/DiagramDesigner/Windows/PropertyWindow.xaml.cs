/*
 * Shows an editor for one diagram property's default value, choosing a view model from the
 * property's Type string and binding it as the DataContext. OK serializes the view model's content
 * into DefaultValue unless the app is in a running mode, and Cancel discards it; both dispose the
 * view model before closing. The Load and Save buttons forward to the view model's file methods,
 * found by trying each concrete type in turn. On load the window is sized 800 by 450 and centered
 * over the main window.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using MahApps.Metro.Controls;
using System;
using System.Drawing;
using System.Windows;
using static DiagramDesigner.Models.Globals;

namespace DiagramDesigner.Windows
{
    public partial class PropertyWindow : MetroWindow
    {
        /// <summary>
        /// Set once in the constructor. It is the DataContext and the only source of serialized
        /// text, so every button handler depends on it.
        /// </summary>
        private IPropertySerializer _propertyViewModel;
        /// <summary>
        /// The property whose DefaultValue receives the serialized text on OK.
        /// </summary>
        private DiagramProperty _property;


        public PropertyWindow(DiagramProperty property)
        {
            this.InitializeComponent();
            this._property = property;

            // Matching is exact and case-sensitive. A Type that matches none of the six names
            // leaves _propertyViewModel null.
            if (property.Type == "Text")
            {
                this._propertyViewModel = new TextViewModel(property, this);
            }

            if (property.Type == "List")
            {
                this._propertyViewModel = new ListViewModel(property, this);
            }

            if (property.Type == "Hashtable")
            {
                this._propertyViewModel = new HashtableViewModel(property, this);
            }

            if (property.Type == "Dictionary")
            {
                this._propertyViewModel = new DictionaryViewModel(property, this);
            }

            if (property.Type == "DataTable")
            {
                this._propertyViewModel = new DataTableViewModel(property, this);
            }

            // The Object editor has no file Load or Save, so both buttons are hidden. The cast
            // chains in the click handlers also have no branch for it.
            if (property.Type == "Object")
            {
                this._propertyViewModel = new ObjectViewModel(property, this);
                butLoad.Visibility = Visibility.Collapsed;
                butSave.Visibility = Visibility.Collapsed;
            }

            base.DataContext = this._propertyViewModel;



        }

        private void Ok_Click(object sender, RoutedEventArgs eventArgs)
        {
            string text;
            // Nothing is written in a running mode. When TrySerialize returns false, DefaultValue
            // keeps its old value; the window closes either way.
            if (!Variables.IsCurrentModeInRunningModes && this._propertyViewModel.TrySerialize(out text))
            {
                this._property.DefaultValue = text;
            }

            // Dispose runs before Close, so the view model is released whether or not
            // serialization succeeded.
            this.Dispose();
            this.Close();
           
        }

        private void Cancel_Click(object sender, EventArgs eventArgs)
        {
            this.Dispose();
            this.Close();
        }

        /// <summary>
        /// Releases only the view model; each caller closes the window separately.
        /// </summary>
        public void Dispose()
        {
            this._propertyViewModel.Dispose();

        }

        /// <summary>
        /// Tries the Text, List, Hashtable, DataTable and Dictionary view models in that order and
        /// calls LoadFromFile on the first match. Unlike Save, any error here is swallowed
        /// silently.
        /// </summary>
        private void butLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TextViewModel textViewModel = this._propertyViewModel as TextViewModel;
                if (textViewModel != null)
                {
                    textViewModel.LoadFromFile();
                }
                else
                {
                    ListViewModel listViewModel = this._propertyViewModel as ListViewModel;
                    if (listViewModel != null)
                    {
                        listViewModel.LoadFromFile();
                    }
                    else
                    {
                        HashtableViewModel hashtableViewModel = this._propertyViewModel as HashtableViewModel;
                        if (hashtableViewModel != null)
                        {
                            hashtableViewModel.LoadFromFile();
                        }
                        else
                        {
                            DataTableViewModel dataTableViewModel = this._propertyViewModel as DataTableViewModel;
                            if (dataTableViewModel != null)
                            {
                                dataTableViewModel.LoadFromFile();
                            }
                            else
                            {
                                DictionaryViewModel dictionaryViewModel = this._propertyViewModel as DictionaryViewModel;
                                if (dictionaryViewModel != null)
                                {
                                    dictionaryViewModel.LoadFromFile();
                                }
                            }
                        }
                    }
                }

            }
            catch { }
        }
        /// <summary>
        /// Same type order as Load; any failure during saving is shown to the user.
        /// </summary>
        private void butSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TextViewModel textViewModel = this._propertyViewModel as TextViewModel;
                if (textViewModel != null)
                {
                    textViewModel.SaveToFile();
                }
                else
                {
                    ListViewModel listViewModel = this._propertyViewModel as ListViewModel;
                    if (listViewModel != null)
                    {
                        listViewModel.SaveToFile();
                    }
                    else
                    {
                        HashtableViewModel hashtableViewModel = this._propertyViewModel as HashtableViewModel;
                        if (hashtableViewModel != null)
                        {
                            hashtableViewModel.SaveToFile();
                        }
                        else
                        {
                            DataTableViewModel dataTableViewModel = this._propertyViewModel as DataTableViewModel;
                            if (dataTableViewModel != null)
                            {
                                dataTableViewModel.SaveToFile();
                            }
                            else
                            {
                                DictionaryViewModel dictionaryViewModel = this._propertyViewModel as DictionaryViewModel;
                                if (dictionaryViewModel != null)
                                {
                                    dictionaryViewModel.SaveToFile();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Saving failed: " + ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }




        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Rectangle rect = App.GetMainWindowRect();
                this.Width = 800;
                this.Height = 450;
                // Centers on the main window rectangle. For a rectangle at (100, 50) sized 1600 by
                // 900, Left is 100 + (800 − 400) = 500 and Top is 50 + (450 − 225) = 275.
                this.Left = rect.Left + (rect.Width / 2 - this.Width / 2);
                this.Top = rect.Top + (rect.Height / 2 - this.Height / 2);
                // Only the left and top edges are clamped to zero; a window that extends past the
                // right or bottom edge is left as is.
                if (this.Left < 0) this.Left = 0;
                if (this.Top < 0) this.Top = 0;
            }
            catch { }
        }
    }
}
