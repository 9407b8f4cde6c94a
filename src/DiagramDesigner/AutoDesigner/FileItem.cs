/*
 * A reference to a file attached to a chat message. Only FullName is saved to JSON; the FileInfo
 * and every type flag are rebuilt by Update. If the saved path no longer exists, Update looks for
 * a file of the same name in the designer's file folder and switches to it when found. The type
 * flags come from the lower-cased extension. ConvertToJpg produces a JPEG path for image upload,
 * either the original file or a temporary copy.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DiagramDesigner.AutoDesigner
{
    public class FileItem : INotifyPropertyChanged
    {
        public string FullName { get; set; } = null;
        /// <summary>
        /// Name, ShortName, NameLimit, Length and Extension all read ThisPath. ThisPath is not
        /// serialized, so after loading from JSON Update must run before any of them, or they throw
        /// on null.
        /// </summary>
        [JsonIgnore]
        public string Name => ThisPath.Name;

        [JsonIgnore]
        public string ShortName => ClassSystem.GetShortName(ThisPath.Name);

        [JsonIgnore]
        public string NameLimit => ClassSystem.LimitFileName(ThisPath.Name, 20);

        /// <summary>
        /// FileInfo.Length throws when the file does not exist, so check IsFileExists first.
        /// </summary>
        [JsonIgnore]
        public long Length => ThisPath.Length;

        [JsonIgnore]
        public string Extension => ThisPath.Extension;

        [JsonIgnore]
        public System.IO.FileInfo ThisPath { get; set; } = null;

        [JsonIgnore]
        public bool IsFileExcel { get; set; } = false;

        [JsonIgnore]
        public bool IsFileWord { get; set; } = false;

        [JsonIgnore]
        public bool IsFileArchive { get; set; } = false;

        [JsonIgnore]
        public bool IsFileAudio { get; set; } = false;

        [JsonIgnore]
        public bool IsFileImage { get; set; } = false;

        [JsonIgnore]
        public bool IsFilePdf { get; set; } = false;

        [JsonIgnore]
        public bool IsFilePowerpoint { get; set; } = false;
        /// <summary>
        /// True when none of the seven flags is set. Update assigns only the Excel, Word, image and
        /// PDF flags, so the other three stay false unless a caller sets them.
        /// </summary>
        [JsonIgnore]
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

        [JsonIgnore]
        public bool IsFileExists { get; set; } = false;

        /// <summary>
        /// Has no setter. Newtonsoft writes it to JSON but does not read it back.
        /// </summary>
        public bool IsFileNotExists
        {
            get
            {
                return !IsFileExists;
            }
        }


        public FileItem() { }
        public FileItem(string path) 
        {
            FullName = path;
            Update();
        }

        /// <summary>
        /// Exceptions are swallowed, for example a null FullName. In that case ThisPath and the
        /// flags keep their previous values.
        /// </summary>
        public void Update()
        {
            try
            {
                ThisPath = new System.IO.FileInfo(FullName);
                if (!ThisPath.Exists)
                {
                    var file = System.IO.Path.Combine(MainHelpers.Paths.PathAutoDesignerFiles, ThisPath.Name);
                    if(System.IO.File.Exists(file))
                    {
                        FullName = file;
                        ThisPath = new System.IO.FileInfo(FullName);
                    }
                }
                IsFileExists = ThisPath.Exists;
                // For example, "Scan.JPEG" becomes ".jpeg" and sets IsFileImage.
                var ext = this.Extension.ToLower();
                IsFileExcel = ext == ".xlsx";
                IsFileWord = ext == ".docx";
                IsFileImage = ext == ".png" || ext == ".bmp" || ext == ".jpeg" || ext == ".jpg";
                IsFilePdf = ext == ".pdf";
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be decoded. Only the ".jpg" extension
        /// returns the original path; every other extension, ".jpeg" included, is re-encoded into a
        /// new temp file. The using block disposes the image, which releases the source file.
        /// </summary>
        internal string ConvertToJpg()
        {
            try
            {
                if (!ThisPath.Exists) return null;
                var ext = ThisPath.Extension.ToLower();
                if (ext == ".jpg") return ThisPath.FullName; //Jpeg
                using (var image = System.Drawing.Image.FromFile(ThisPath.FullName))
                {
                    var file = MainHelpers.Paths.GetTempFile(".jpg");
                    image.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return file;
                }
            }
            catch { }
            return null;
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
