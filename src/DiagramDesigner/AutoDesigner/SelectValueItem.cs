/*
 * One entry of a multi-select list. Its selection flag and text raise change events only when the
 * new value differs from the old one, so bound checkboxes stay in sync without redundant
 * notifications. MessageItem builds these items and reads back the selected values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DiagramDesigner.AutoDesigner
{
    public class SelectValueItem : INotifyPropertyChanged
    {
        private bool _IsSelect = false;
        public bool IsSelect
        {
            get { return _IsSelect; }
            set { SetProperty(ref _IsSelect, value); }
        }

        private string _Value = null;
        public string Value
        {
            get { return _Value; }
            set { SetProperty(ref _Value, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged, as judged by the type's
        /// default equality comparer.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T item, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(item, value)) return false;
            item = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
