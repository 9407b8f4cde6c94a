/*
 * A modal dialog in which the user picks one package from a supplied list and types a description.
 * The caller fills the list with SetLocalPackages, shows the window, and on a true DialogResult
 * reads SelectedItem and Description. The window is its own DataContext, so data bindings resolve
 * against these properties.
 */
using DiagramDesigner.Infrastructure;
using MVVM_Framework;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Logica di interazione per PublishPackageVersionWindow.xaml
    /// </summary>
    public partial class PublishPackageVersionWindow : Window, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion


        #region > Properties <

        /// <summary>
        /// Backed by _selectedItem and raises no PropertyChanged, so assigning it from code does
        /// not notify bound controls; the OK handler refuses to close while it is null.
        /// </summary>
        public EditMyBlocks.ClassData SelectedItem { get => _selectedItem; set => _selectedItem = value; }

        /// <summary>
        /// SetLocalPackages only clears and refills this instance and never replaces it, so
        /// anything observing the collection keeps seeing the same object.
        /// </summary>
        public ObservableCollection<EditMyBlocks.ClassData> LocalPackages { get; set; } = new ObservableCollection<EditMyBlocks.ClassData>();

        EditMyBlocks.ClassData _selectedItem = null;

        public string Description { get; set; } = "";

        #endregion






        #region > Constructors <
        public PublishPackageVersionWindow()
        {
            InitializeComponent();
            this.DataContext = this;
        }
        #endregion




        #region > Metodi disponibili <

        /// <summary>
        /// Evento caricamento finestra
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Comando OK
        /// </summary>
        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            // With no package selected, OK does nothing and the dialog stays open.
            if (SelectedItem == null) return;
            // Description is copied from the text box only on OK, so after Cancel it keeps its
            // earlier value, "" by default.
            Description = text_description.Text;
            this.DialogResult = true;
        }

        /// <summary>
        /// Comando CANCEL
        /// </summary>
        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }


        /// <summary>
        /// Imposta i packages in locale ricevuti
        /// </summary>
        /// <param name="packages"></param>
        public void SetLocalPackages(List<EditMyBlocks.ClassData> packages)
        {
            // Clearing first makes each call replace the previous contents rather than append to
            // them.
            LocalPackages.Clear();
            foreach (EditMyBlocks.ClassData item in packages) LocalPackages.Add(item);
        }

        #endregion

    }
}
