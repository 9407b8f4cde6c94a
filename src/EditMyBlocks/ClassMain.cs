using System;
using System.IO;

namespace EditMyBlocks
{
    /// <summary>
    /// The editor of one My Blocks file: loads it (or a new empty package where the file is
    /// missing), shows the editor window, saves with a backup and reports each save by
    /// MyBlocksChanged with the file name.
    /// </summary>
    public class ClassMain
    {
        public event EventHandler<string> MyBlocksChanged;

        private readonly ClassData Data = new ClassData();
        private EditMyBlocksWindow Window = null;

        public string BackupPath
        {
            get => Data.BackupPath;
            set => Data.BackupPath = value ?? "";
        }

        /// <summary>
        /// A file name without folder is taken in pathMyBlocks; language captions a new package.
        /// </summary>
        public void Initialize(string pathMyBlocks, string language, string fileMyBlocks)
        {
            string fileName = Path.IsPathRooted(fileMyBlocks) ? fileMyBlocks : Path.Combine(pathMyBlocks, fileMyBlocks);

            if (File.Exists(fileName))
            {
                Error error = Data.LoadFile(fileName);
                if (error != null)
                    throw new InvalidDataException(error.Message);
            }
            else
            {
                Data.LoadDefaultData(language);
            }

            Data.FileName = fileName;
        }

        /// <summary>
        /// Shows the editor, or brings the open one to the front.
        /// </summary>
        public void ShowForm()
        {
            if (Window == null)
            {
                Window = new EditMyBlocksWindow(Data);
                Window.Saved += (s, e) => MyBlocksChanged?.Invoke(this, Data.FileName);
                Window.Closed += OnWindowClosed;
                Window.Show();
            }

            Window.Activate();
        }

        /// <summary>
        /// Edits left unsaved are dropped: the package is read again from its file.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            Window = null;
            string fileName = Data.FileName;
            if (File.Exists(fileName))
                Data.LoadFile(fileName);
        }
    }
}
