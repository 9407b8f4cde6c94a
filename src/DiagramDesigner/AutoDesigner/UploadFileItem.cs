/*
 * A file chosen for upload, wrapped in a FileInfo created once in the constructor. The name,
 * length, path and extension are read from that FileInfo on each access, and the type flags are
 * set once from the lower-cased extension; for example, "Report.XLSX" sets IsFileExcel. Unlike
 * FileItem, it has no update or fallback folder lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace DiagramDesigner.AutoDesigner
{
    public class UploadFileItem : INotifyPropertyChanged
    {
        public string Name => ThisPath.Name;
        public string NameLimit => ClassSystem.LimitFileName(ThisPath.Name, 20);
        /// <summary>
        /// FileInfo.Length throws when the file does not exist. The constructor does not check
        /// whether the file exists.
        /// </summary>
        public long Length => ThisPath.Length;
        public string FullName => ThisPath.FullName;
        public string Extension => ThisPath.Extension;
        private FileInfo ThisPath = null;

        public bool IsFileExcel { get; set; } = false;
        public bool IsFileWord { get; set; } = false;
        public bool IsFileArchive { get; set; } = false;
        public bool IsFileAudio { get; set; } = false;
        public bool IsFileImage { get; set; } = false;
        public bool IsFilePdf { get; set; } = false;
        public bool IsFilePowerpoint { get; set; } = false;

        /// <summary>
        /// True when none of the seven flags is set. The constructor sets only the Excel, Word,
        /// image and PDF flags, so archive, audio and PowerPoint files count as unknown unless a
        /// caller sets those flags.
        /// </summary>
        public bool IsFileUnknown
        {
            get
            {
                return
                !IsFileExcel
                && !IsFileWord
                && !IsFileArchive
                && !IsFileAudio
                && !IsFileImage
                && !IsFilePdf
                && !IsFilePowerpoint;
            }
        }

        public UploadFileItem(string file) 
        {
            ThisPath = new FileInfo(file);
            var ext = this.Extension.ToLower();
            IsFileExcel = ext == ".xlsx";
            IsFileWord = ext == ".docx";
            IsFileImage = ext == ".png" || ext == ".bmp" || ext == ".jpeg" || ext == ".jpg";
            IsFilePdf = ext == ".pdf";
        }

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
    }
}
