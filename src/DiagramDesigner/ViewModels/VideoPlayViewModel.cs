/*
 * Holds the video Uri for a playback window, with an OK command that only closes the window passed
 * to it.
 */
namespace DiagramDesigner.ViewModels
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    using Microsoft.Win32;

    using MVVM_Framework;

    using Languages.Properties;

    using ToolboxDesigner.Core;

    using DiagramDesigner.ViewModels;

    internal class VideoPlayViewModel : BindableBase
    {
        private Uri _videoUrl;

        public ICommand OkCommand { get; }

        public Uri VideoUrl
        {
            get => _videoUrl;
            set
            {
                if (this.SetProperty(ref _videoUrl, value))
                {
                }
            }
        }

        public VideoPlayViewModel(Uri url)
        {
            VideoUrl = url;
            // The window to close arrives as the command parameter, so the view has to bind its
            // own window to it.
            OkCommand = new DelegateCommand<Window>(OnOk);
        }

        private void OnOk(Window window)
        {
            window.Close();
        }
    }
}
