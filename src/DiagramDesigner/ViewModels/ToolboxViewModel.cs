/*
 * Builds the block palette shown in the toolbox from the palette service and applies the search
 * filter to it. Each rebuild refills ExternalToolboxList from paletteService and sets the
 * Invisible and IsExpanded flags on toolboxes and their items according to the last filter. It
 * then expands "Main Blocks", and HideBlocks hides the items that must not appear in the current
 * mode. Finally it raises PropertyChanged for the list. A rebuild is triggered by the constructor,
 * by a new filter, by a change of work mode, by the service's NeedUpdateToolbox event, and by
 * saved edits in a custom block file. Editors for those files are created once per file name and
 * kept in ListEdits.
 */
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Services;
using MVVM_Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Languages.Properties;
using EditMyBlocks;
using Microsoft.Win32;

using ToolboxDesigner.Core;
using System.ComponentModel;
using System.Security.Cryptography;

using System.Management;

using DiagramDesigner.Models;
using System.Windows.Controls.Primitives;


namespace DiagramDesigner.ViewModels
{
    public class ToolboxViewModel : INotifyPropertyChanged
    {
        public IPaletteService paletteService;
        /// <summary>
        /// Raised by OnSetSearchText so a loaded toolbox view can put the text into its search box.
        /// </summary>
        public event EventHandler<string> SetSearchText;

        public ICommand MyBlockEditCommand { get; }
        public ICommand UpdateThisCategoryCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// A new mode is saved to Settings and the palette is rebuilt at once. The rebuild is
        /// needed because HideBlocks reads the mode from Settings.Instance, not from this field.
        /// </summary>
        public int WorkModeBlocks
        {
            get
            {
                return _WorkModeBlocks;
            }
            set
            {
                if (_WorkModeBlocks != value)
                {
                    _WorkModeBlocks = value;

                    Settings.Instance.WorkModeBlocks = value;
                    Settings.Instance.Save();

                    GetAllToolBoxes();
                }
            }
        }

        public ObservableCollection<ToolboxSettings> ExternalToolboxList { get; set; } = new ObservableCollection<ToolboxSettings>();

        /// <summary>
        /// One editor per file name. An editor is reused on later opens, so its MyBlocksChanged
        /// handler is attached only once.
        /// </summary>
        private Dictionary<string, EditMyBlocks.ClassMain> ListEdits = new Dictionary<string, EditMyBlocks.ClassMain>();

        /// <summary>
        /// The lower-cased filter from the last GetAllToolBoxes(string) call. The parameterless
        /// overload reuses it, so rebuilds started by other triggers keep the current search.
        /// </summary>
        private string LastFilter = "";
        private int _WorkModeBlocks = 0;

        /// <summary>
        /// Serializes UpdateMyBlocks, which may be reached through Parallel.Invoke rather than
        /// directly from the UI.
        /// </summary>
        object UpdateMyBlocksLock = new object();

        public ToolboxViewModel(IPaletteService _paletteService)
        {
            paletteService = _paletteService;

            paletteService.NeedUpdateToolbox += PaletteService_NeedUpdateToolbox;

            MyBlockEditCommand = new DelegateCommand(OnMyBlockEdit);
            UpdateThisCategoryCommand = new DelegateCommand(OnUpdateThisCategory);

            // Sets the field directly so the constructor neither saves the settings nor rebuilds
            // twice; the single rebuild happens below.
            _WorkModeBlocks = Settings.Instance.WorkModeBlocks;


            // With an empty filter, every toolbox and item starts visible and collapsed.
            GetAllToolBoxes("");
        }

        private void OnUpdateThisCategory(object obj)
        {
            try
            {
                //dispatch the Update thru the Dispatcher??? 
                //to avoid this error
                //https://stackoverflow.com/questions/743964/cross-thread-operation-not-valid-control-accessed-from-a-thread-other-than-the
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The update is queued at Background priority on the dispatcher. obj is the
                    // ToolboxSettings whose Name and FileName identify the category to reload.
                    var toolbox = (ToolboxSettings)obj;

                    App.MainModel.UpdateBlocks(toolbox.Name, toolbox.FileName);
                }), DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        private void PaletteService_NeedUpdateToolbox(object sender, EventArgs e)
        {
            GetAllToolBoxes();
        }

        internal void GetAllToolBoxes(string filter)
        {
            // The filter is lower-cased here to match the ToLower calls on every compared text
            // below, which makes the search case-insensitive. A null filter throws at this line.
            LastFilter = filter.ToLower();
            GetAllToolBoxes();
        }

        internal void GetAllToolBoxes()
        {
            // This call runs outside the try, so an exception from the service reaches the caller,
            // and in that case the list has not been cleared yet.
            var toolBoxes = paletteService.GetAllToolBoxes();

            try
            {
                // The list is refilled in the service's order. The visibility flags set below are
                // set on the objects that the service returned.
                ExternalToolboxList.Clear();

                for (int i = 0; i < toolBoxes.Count; i++)
                {
                    var tb = toolBoxes[i];
                    ExternalToolboxList.Add(tb);

                    // Without a filter, every visibility flag is cleared and every toolbox is
                    // collapsed.
                    if (LastFilter.Length == 0)
                    {
                        for (var n = 0; n < tb.ItemsSettings.Count; n++)
                        {
                            tb.ItemsSettings[n].Invisible = false;
                        }
                        tb.Invisible = false; 
                        tb.IsExpanded = false;
                    }
                    else if (LastFilter.StartsWith("in:"))
                    {
                        // "in:type" keeps the items that have a non-Output property whose
                        // ValueType equals type. For example, the filter "in:string" keeps an item
                        // with an input property whose ValueType is "String".
                        var InBlocks = LastFilter.Substring("in:".Length);

                        bool isAllHidden = true;
                        
                        for (var n = 0; n < tb.ItemsSettings.Count; n++)
                        {
                            tb.ItemsSettings[n].Invisible = true;
                            foreach (var prop in tb.ItemsSettings[n].Properties)
                            {
                                if (String.IsNullOrEmpty(prop.ValueType))
                                    continue;

                                if (prop.CatalogName != "Output")
                                {
                                    if (prop.ValueType.ToLower() == InBlocks)
                                    {
                                        tb.ItemsSettings[n].Invisible = false;
                                        break;
                                    }
                                }
                            }

                            if (!tb.ItemsSettings[n].Invisible)
                                isAllHidden = false;
                        }
                        // A toolbox with no matching item is hidden. Every toolbox is expanded, so
                        // its matches are visible.
                        tb.Invisible = isAllHidden;
                        tb.IsExpanded = true;
                    }
                    else if (LastFilter.StartsWith("out:"))
                    {
                        // Mirror of the "in:" case: only properties whose CatalogName is "Output"
                        // count.
                        var OutBlocks = LastFilter.Substring("out:".Length);

                        bool isAllHidden = true;

                        for (var n = 0; n < tb.ItemsSettings.Count; n++)
                        {
                            tb.ItemsSettings[n].Invisible = true;
                            foreach (var prop in tb.ItemsSettings[n].Properties)
                            {
                                if (String.IsNullOrEmpty(prop.ValueType))
                                    continue;

                                if (prop.CatalogName == "Output")
                                {
                                    if (prop.ValueType.ToLower() == OutBlocks)
                                    {
                                        tb.ItemsSettings[n].Invisible = false;
                                        break;
                                    }
                                }
                            }

                            if (!tb.ItemsSettings[n].Invisible)
                                isAllHidden = false;
                        }
                        tb.Invisible = isAllHidden;
                        tb.IsExpanded = true;
                    }
                    else
                    {
                        // Starts true and turns false once any item passes. It is then stored as
                        // Invisible, so true means the toolbox is hidden.
                        var show = true;

                        for (var n = 0; n < tb.ItemsSettings.Count; n++)
                        {
                            // Plain text is matched as a substring of the toolbox caption, the
                            // item's DisplayName or the item's FriendlyName. A caption match keeps
                            // every item of that toolbox; for example, the filter "file" against
                            // the caption "Files" keeps all of its items.
                            var pass = tb.Caption.ToLower().Contains(LastFilter) || tb.ItemsSettings[n].DisplayName.ToLower().Contains(LastFilter) || tb.ItemsSettings[n].FriendlyName.ToLower().Contains(LastFilter);

                            tb.ItemsSettings[n].Invisible = pass ? false : true;
                            if (!tb.ItemsSettings[n].Invisible) show = false;
                        }
                        tb.Invisible = show;
                        tb.IsExpanded = true;
                    }
                }

                //Expand "Main Blocks"
                var toolboxSettings = ExternalToolboxList.FirstOrDefault(tb => tb.Name == "Main Blocks");
                if (toolboxSettings != null) toolboxSettings.IsExpanded = true;

                // Runs after the filter, so the hides below override filter matches.
                HideBlocks();
            }
            catch
            {
            }
            finally
            {
                // Raised in finally, so bound views refresh even when the rebuild stopped partway.
                OnPropertyChanged(nameof(ExternalToolboxList));
            }
        }

        private void HideBlocks()
        {
            try
            {
                for (int i = 0; i < ExternalToolboxList.Count; i++)
                {
                    var tb = ExternalToolboxList[i];
                    var hidetb = true;
                    for (int n = 0; n < tb.ItemsSettings.Count; n++)
                    {
                        var item = tb.ItemsSettings[n];
                        // PointConnector items are hidden in every mode. AssistantGenerator items
                        // are hidden outside the auto-designer test, and items without
                        // LinuxAvailable are hidden in both Linux modes.
                        if (item.InternalName == "PointConnector")
                        {
                            item.Invisible = true;
                        }

                        if (!MainHelpers.Paths.IsAutoDesignerTest)
                        {
                            if (item.InternalName == "AssistantGenerator")
                            {
                                item.Invisible = true;
                            }
                        }

                        if (Settings.Instance.WorkModeBlocks == (int)ERunningMode.LinuxHeadless || Settings.Instance.WorkModeBlocks == (int)ERunningMode.LinuxUI)
                        {
                            if (!item.LinuxAvailable)
                            {
                                item.Invisible = true;
                            }
                        }

                        if (!item.Invisible)
                        {
                            hidetb = false;
                        }
                    }

                    // This only hides a toolbox whose items are now all invisible. It never shows
                    // again a toolbox that the filter already hid.
                    if (hidetb)
                    {
                        tb.Invisible = hidetb;
                    }
                }
            }
            catch
            {
            }
        }

        private void CEditMyBlocks_MyBlocksChanged(object sender, string e)
        {
            // Parallel.Invoke waits for its single action, so the editor's event handler returns
            // only after the palette has been rebuilt.
            Parallel.Invoke(() =>
            {
                UpdateMyBlocks(e);
            });
        }

        public void UpdateMyBlocks(string fileMyBlocks)
        {
            try
            {
                lock (UpdateMyBlocksLock)
                {
                    // Reloads the file in the service, rebuilds the palette with the current
                    // filter, expands that file's toolbox and then lets the main model refresh.
                    paletteService.UpdateMyBlocks(fileMyBlocks);
                    GetAllToolBoxes();

                    ToolboxSettings toolboxSettings = ExternalToolboxList
                        .FirstOrDefault(tb => tb.FileName == fileMyBlocks);
                    if (toolboxSettings != null)
                    {
                        toolboxSettings.IsExpanded = true;
                    }

                    App.MainModel.UpdateMyBlocks();
                }
            }
            catch
            {
            }
        }

        // Kept for a toolbox view that loads only after the search was asked for.
        public string RequestedSearchText { get; private set; }

        public void OnSetSearchText(string text)
        {
            // Stored before the event is raised, so a view created later can still read the text.
            RequestedSearchText = text;
            SetSearchText?.Invoke(this, text);
        }

        private void OnMyBlockEdit(object obj)
        {
            // Turns obj into a string. A null obj gives an empty string, which ends the method
            // before any editor is opened.
            var fileMyBlocks = string.Format("{0}", obj);

            if (fileMyBlocks.IsEmpty()) return;

            ShowEditMyBlocks(fileMyBlocks);
        }
        internal void ShowEditMyBlocks(string fileMyBlocks)
        {
            try
            {
                if (!ListEdits.ContainsKey(fileMyBlocks))
                {
                    var CEditMyBlocks = new ClassMain();
                    CEditMyBlocks.MyBlocksChanged += CEditMyBlocks_MyBlocksChanged;
                    CEditMyBlocks.Initialize(MainHelpers.Paths.PathMyBlocks, Settings.Instance.Language, fileMyBlocks);
                    ListEdits[fileMyBlocks] = CEditMyBlocks;
                }

                // Refreshes the backup path on every editor before one is shown, so a changed
                // setting also reaches editors that were created earlier.
                UpdateBackupData();

                ListEdits[fileMyBlocks].ShowForm();
            }
            catch
            {
            }
        }
        public void UpdateBackupData()
        {
            foreach (var item in ListEdits)
            {
                item.Value.BackupPath = Settings.Instance.MyBlocksBackupPath;
            }

        }
        internal void UpdateToolboxList()
        {
            paletteService.UpdateToolboxList();
        }
    }

}
