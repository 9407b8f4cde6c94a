/*
 * Edits the image attached to a block. The dialog works on a copy of the block's ImageType, lets
 * the user pick a PNG file, take a screen capture or clear the image, and only OK writes the
 * result. On OK, the stored file is kept in an "images" folder beside the diagram file and named
 * by the image's Guid; it is deleted and replaced by a copy of the chosen file, and the final Guid
 * is written back into the caller's ImageType. Cancel only closes the window, so neither the
 * folder nor the caller's object changes. OnLoaded looks up the stored file so the current image
 * is shown.
 */
namespace DiagramDesigner.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    using Microsoft.Win32;

    using MVVM_Framework;

    using Languages.Properties;

    using ToolboxDesigner.Core;

    using DiagramDesigner.ViewModels;

    internal class ImageViewModel : BindableBase
    {
        /// <summary>
        /// Static, so the last folder used by the file dialog or a screen capture is shared by
        /// every instance and reused as the dialog's start folder.
        /// </summary>
        private static string previousImageDirectory;
        private FileInfo _imageFile;
        private DirectoryInfo _imageDirectory;
        private ImageType _imageType;

        public ICommand LoadImageCommand { get; set; }
        public ICommand LoadedCommand { get; set; }
        public ICommand ClearCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ScreenCaptureCommand { get; } 

        public FileInfo ImageFile
        {
            get => _imageFile;
            set
            {
                if (this.SetProperty(ref _imageFile, value))
                {
                    // The hint text block stays visible only while no file is selected.
                    TextBlockVisible = value == null ? true : false;
                }
            }
        }
        
        /// <summary>
        /// The caller's ImageType object. Edits go to the ImageType copy, and OnOk writes the final
        /// Id back into this object.
        /// </summary>
        public ImageType OldValue { get; private set; }

        public ImageType ImageType
        {
            get => _imageType;
            set => SetProperty(ref _imageType, value);
        }

        public bool TextBlockVisible
        {
            get => _textBlockVisible;
            set => SetProperty(ref _textBlockVisible, value);
        }

        private bool _textBlockVisible = true;
        public ImageViewModel(ImageType value, FileInfo diagramDirectory)
        {
            // Uses the folder that contains the given file. Stored images live in its "images"
            // subfolder, which OnOk creates when needed.
            _imageDirectory = new DirectoryInfo(Path.Combine(diagramDirectory.DirectoryName, "images"));

            // A fresh ImageType is built from the Id's string form, so nothing reaches the
            // caller's object until OK.
            ImageType = new ImageType(value.Id.ToString());
            OldValue = value;

            LoadImageCommand = new DelegateCommand(OnLoadImage);
            LoadedCommand = new DelegateCommand(OnLoaded);
            ClearCommand = new DelegateCommand(OnClear);
            OkCommand = new DelegateCommand<Window>(OnOk);
            CancelCommand = new DelegateCommand<Window>(w => w.Close());
            ScreenCaptureCommand = new DelegateCommand(() =>
            {
                App.MainModel.CaptureImageScreenThumbCommand.Execute(null);
            }); 
        }

        private void OnOk(Window window)
        {
            try
            {
                // The stored image is deleted only here, once it has been cleared or replaced, so
                // Cancel keeps it.
                if (ImageType.Id != Guid.Empty && _imageDirectory.Exists && ImageFile?.DirectoryName != _imageDirectory.FullName)
                {
                    // The match ignores the extension, so every file whose base name is the Guid
                    // is removed. ToList fixes the set of files before any of them is deleted.
                    var name = ImageType.Id.ToString();
                    foreach (var f in _imageDirectory.EnumerateFiles().Where(f => Path.GetFileNameWithoutExtension(f.Name).Equals(name)).ToList())
                        f.Delete();
                }

                if (ImageFile != null && ImageFile.DirectoryName != _imageDirectory.FullName)
                {
                    if (!_imageDirectory.Exists)
                    {
                        Directory.CreateDirectory(_imageDirectory.FullName);
                    }

                    // A block without an image gets a new Guid here. That Guid names the stored
                    // file and later becomes OldValue.Id.
                    if (ImageType.Id == Guid.Empty)
                    {
                        ImageType.Id = Guid.NewGuid();
                    }

                    // Example: an Id and a chosen file photo.PNG give "<Id>.PNG" inside the images
                    // folder.
                    var newImageName = ImageType.Id.ToString() + ImageFile.Extension;

                    var newFilelName = Path.Combine(_imageDirectory.FullName, newImageName);

                    try
                    {
                        // Removes any leftover file of that name, because File.Copy without the
                        // overwrite flag throws when the target exists. A failed delete is
                        // ignored, and the copy below then reports the problem.
                        File.Delete(newFilelName);
                    }
                    catch
                    {
                    }

                    File.Copy(ImageFile.FullName, newFilelName);
                }

                // Clearing the image resets the Id to Guid.Empty, which stands for "no image" on
                // the block.
                if (ImageFile == null)
                    ImageType.Id = Guid.Empty;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs even after an error was shown above, so the caller's ImageType gets whatever Id
            // was reached and the window closes either way.
            OldValue.Id = ImageType.Id;

            window.Close();
        }

        private void OnClear()
        {
            try
            {
                // A file inside the images folder is owned by the block and gets deleted in OnOk,
                // so Cancel keeps it; an outside file is only deselected.
                ImageFile = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the stored image for the current Id when the view loads. When no file's base name
        /// equals the Id, FirstOrDefault leaves ImageFile null and the hint text shows.
        /// </summary>
        private void OnLoaded()
        {
            try
            {
                var name = ImageType.Id.ToString();

                if (_imageDirectory.Exists)
                    ImageFile = _imageDirectory.EnumerateFiles().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name).Equals(name));
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// The filter offers only PNG files. The dialog opens in the last used folder, or in the
        /// user's Personal folder the first time.
        /// </summary>
        private void OnLoadImage()
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = Resources.ImageFiles + " (*.PNG" + ")|*.PNG",

                    InitialDirectory = previousImageDirectory?? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                };

                bool? result = openFileDialog.ShowDialog();

                if (result == true)
                {
                    try
                    {
                        ImageFile = new FileInfo(openFileDialog.FileName);

                        previousImageDirectory = ImageFile.DirectoryName;

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selects the given file as the new image in the same way as a pick in OnLoadImage and
        /// remembers its folder. Like any outside file, OK then copies it into the images folder.
        /// </summary>
        internal void SetImageScreenThumb(string filename)
        {
            try
            {
                ImageFile = new FileInfo(filename);
                previousImageDirectory = ImageFile.DirectoryName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
