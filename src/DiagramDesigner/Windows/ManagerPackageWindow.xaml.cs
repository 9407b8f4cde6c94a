/*
 * Manages two sets of block packages in one window: local block files (XAML) gathered from the
 * configured directories and the user's MyBlocks folder, and remote packages with their versions
 * held in App.MainModel.cRemotePackages. On first load it stops the remote list's background
 * update, fills the remote grid, and starts a 100 ms one-shot timer. That timer's tick writes the
 * directories text back to settings, rescans the local files and refills the local grid; most
 * local actions restart it to trigger a rescan. Edits to a local package or block go through
 * SaveToolbox, which rewrites the matching file in LocalPackages and raises IsChangedLocalPackages
 * for the caller. Remote actions send an HTTP request on a worker thread and then reload the list
 * through UpdatePackages, while install and uninstall write or delete files under the packages
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DiagramDesigner.Controls;
using System.ComponentModel;
using DiagramDesigner;
using DiagramDesigner.Windows;
using DiagramDesigner.Models;
using DiagramDesigner.Infrastructure;
using static DiagramDesigner.Models.Globals;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Windows.Threading;
using ToolboxDesigner.Windows;
using System.Xml;
using MahApps.Metro.Controls;
using static ClassOrkestrData;
using ICSharpCode.AvalonEdit;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Threading.Tasks;

namespace DiagramDesigner.Windows
{
    /// <summary>
    /// Логика взаимодействия для ManagerPackageWindow.xaml
    /// </summary> 
    public partial class ManagerPackageWindow : System.Windows.Window
    {
        /// <summary>
        /// Set to true by every action here that writes, copies, deletes or renames a local or
        /// installed package file, and never reset to false in this class, so a caller reading it
        /// after the window closes learns whether anything on disk changed.
        /// </summary>
        public bool IsChangedLocalPackages = false;
        /// <summary>
        /// One ClassData per block file found by GetFilesMyBlocks, rebuilt from scratch on each
        /// timer tick; SaveToolbox and RenameToolbox find entries by exact FileName match, and the
        /// list is also handed to the publish dialog.
        /// </summary>
        List<EditMyBlocks.ClassData> LocalPackages = new List<EditMyBlocks.ClassData>();

        /// <summary>
        /// GUID of the remote package to reselect after the remote grid is rebuilt;
        /// UpdateDataPackages fills it at its start and sets it back to null once the grid is
        /// filled.
        /// </summary>
        string LastSelected_Guid = null;
        /// <summary>
        /// Used as a one-shot deferred rescan: the tick handler stops the timer before doing its
        /// work, so each Start yields one reload of the local packages about 100 ms later.
        /// </summary>
        DispatcherTimer timer_initialize = null;

        public ManagerPackageWindow()
        {            
            InitializeComponent();

            // Background priority lets the dispatcher finish layout and rendering first, so the
            // window is drawn before the local directories are scanned.
            timer_initialize = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Background);
            timer_initialize.Tick += Timer_initialize_Tick;
            timer_initialize.Interval = TimeSpan.FromMilliseconds(100);

            // A selection change in the package grid is what fills the blocks grid below it.
            data_localpackages.SelectionChanged += Data_localpackages_SelectionChanged;
        }

        /// <summary>
        /// Shows the blocks of the selected local package, or clears the blocks grid when no row is
        /// selected; rows that are not a ClassCategory leave the blocks grid as it was, and any
        /// exception is swallowed.
        /// </summary>
        private void Data_localpackages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A negative index means no selection, which also happens while the grid is being
                // cleared by FillDataLocalPackages.
                int index = data_localpackages.GetSelectedIndexRow();

                if (index < 0)
                {
                    FillDataBlocksLocalPackages(null);
                }
                else
                {
                    var category = data_localpackages.Items[index] as EditMyBlocks.ClassCategory;
                    if (category != null)
                    {
                        FillDataBlocksLocalPackages(category);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets the owner tell whether this instance can still be shown; it becomes true only after
        /// the base close handling has run.
        /// </summary>
        public bool IsClosed { get; private set; } = false;
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            IsClosed = true;
        }

        /// <summary>
        /// Guards Window_Loaded, because WPF can raise Loaded more than once for the same window
        /// and the setup below must run only once.
        /// </summary>
        bool IsLoadedWnd = false;
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsLoadedWnd) return;
            IsLoadedWnd = true;
            DataContext = this;

            // Keeps the remote list from being refreshed in the background while this window shows
            // it; Window_Closing restarts the update.
            App.MainModel.cRemotePackages.StopUpdate();

            // An already filled remote list is shown at once without a network request; an empty
            // one is fetched first by UpdatePackages, which fills the grid when it finishes.
            if (App.MainModel.cRemotePackages.RemoteItems.Count > 0)
            {
                UpdateDataPackages();
            }
            else
            {
                UpdatePackages();
            }
            // The directories text must be in the textbox before the timer fires, because the tick
            // copies the textbox back into the settings before scanning.
            LoadDirectoriesLocalPackages();
            timer_initialize.Start();

            // Shows the backup path and puts a red warning in the status bar when it is not set.
            CheckBackup();
        }

        /// <summary>
        /// Sizes and places the window before it is shown. With no stored rectangle it takes two
        /// thirds of the main window's width and a height of 600, centred on the main window; for
        /// example, a main window at 100,50 sized 1200x900 gives 800x600 at X = 100 + (600 - 400) =
        /// 300 and Y = 50 + (450 - 300) = 200. Otherwise the rectangle saved at the last close is
        /// reused.
        /// </summary>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                System.Drawing.Point p = System.Drawing.Point.Empty;
                double Width = MinWidth;
                double Height = MinHeight;

                //Если есть параметры из прошлого запуска
                try
                {
                    // An empty stored rectangle means no earlier size is known, so the size is
                    // derived from the main window instead.
                    if (Variables.ManagerPackageWindowRect.IsEmpty)
                    {
                        Width = MainWidth / 3 * 2;
                        Height = 600;
                        //Выравнивание по центру окна программы
                        p.X = (int)(MainLeft + (MainWidth / 2 - Width / 2));
                        p.Y = (int)(MainTop + (MainHeight / 2 - Height / 2));
                    }
                    else
                    {
                        Width = Variables.ManagerPackageWindowRect.Width;
                        Height = Variables.ManagerPackageWindowRect.Height;
                        p.X = (int)Variables.ManagerPackageWindowRect.X;
                        p.Y = (int)Variables.ManagerPackageWindowRect.Y;
                    }
                }
                catch { }

                // Both a derived and a restored size are raised to the XAML minimums; a main
                // window 300 wide would give 200, which becomes MinWidth.
                if (Width < MinWidth) Width = MinWidth;
                if (Height < MinHeight) Height = MinHeight;

                //Проверяем что бы окно оказалось на экране
                p = ClassSystem.AdjustScreenPosition(p, (int)Width, (int)Height, 0, 0);

                // Width and Height here are the locals computed above, assigned onto the window's
                // own properties.
                this.Width = Width;
                this.Height = Height;
                Left = p.X;
                Top = p.Y;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Вызывается при закрытии окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {            
            // Saves the selected remote package GUID, restarts the background update stopped in
            // Window_Loaded, and stores the current bounds so the next SetPosition restores them;
            // any failure is ignored so closing is never blocked.
            try
            {
                SaveSetting();

                App.MainModel.cRemotePackages.StartUpdate();

                // ActualWidth and ActualHeight record the size the user left the window at, not
                // the requested size.
                Variables.ManagerPackageWindowRect = new Rect(Left, Top, ActualWidth, ActualHeight);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also called after other status updates, so when no backup path is set its red warning
        /// replaces whatever message was just shown.
        /// </summary>
        private void CheckBackup()
        {
            try
            {
                text_MyBlocksBackupPath.Text = Settings.Instance.MyBlocksBackupPath;

                // IsEmpty is this project's string extension; an unset path is what triggers the
                // warning.
                if (Settings.Instance.MyBlocksBackupPath.IsEmpty())
                {
                    SetStatus(Languages.Properties.Resources.RecommendMyBlocksBackupEnable, System.Windows.Media.Colors.Red);
                }
            }
            catch { }
        }

        /// <summary>
        /// Black stands for the default colour and is turned into the theme's foreground colour by
        /// the overload below.
        /// </summary>
        private void SetStatus(string value)
        {
            SetStatus(value, System.Windows.Media.Colors.Black);
        }

        /// <summary>
        /// Any text starting with "ERROR" is shown red whatever colour was asked for, and black is
        /// swapped for the current theme's foreground so default text follows the theme; an empty
        /// string clears the label. The value must not be null, since StartsWith is called on it.
        /// </summary>
        private void SetStatus(string value, System.Windows.Media.Color color)
        {
            if (value.StartsWith("ERROR"))
                color = System.Windows.Media.Colors.Red;

            if (color == System.Windows.Media.Colors.Black)
                color = App.cThemeManager.ForegroundBrush.Color;

            mainstatus_label.Text = value;
            mainstatus_label.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// Stops the timer first so the tick runs once per Start. The directories are saved before
        /// LoadLocalPackages because GetFilesMyBlocks reads them from Settings, so the scan uses
        /// whatever the user has typed into the textbox.
        /// </summary>
        private void Timer_initialize_Tick(object sender, EventArgs e)
        {
            timer_initialize.Stop();

            SaveDirectoriesLocalPackages();
            LoadLocalPackages();
            FillDataLocalPackages();
        }

        #region LocalPackages

        /// <summary>
        /// Copies the stored list of extra package directories, one per line, into the textbox.
        /// </summary>
        private void LoadDirectoriesLocalPackages()
        {
            try
            {
                text_DirectoriesLocalPackages.Text = Settings.Instance.DirectoriesLocalPackages;
            }
            catch { }
        }

        /// <summary>
        /// Copies the textbox into the settings and writes the settings to disk only when the text
        /// actually changed, so a rescan with unchanged text does not save.
        /// </summary>
        private void SaveDirectoriesLocalPackages()
        {
            try
            {
                // The old value is kept to compare against after the assignment.
                string text_eq = Settings.Instance.DirectoriesLocalPackages;
                Settings.Instance.DirectoriesLocalPackages = text_DirectoriesLocalPackages.Text;

                if (text_eq != Settings.Instance.DirectoriesLocalPackages)
                {
                    Settings.Instance.Save();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Считываение пакетов из указанных каталогов
        /// </summary>
        private void LoadLocalPackages()
        {
            // The grid is emptied before files are read so it never holds categories from
            // discarded ClassData objects.
            try
            {
                LocalPackages.Clear();
                FillDataLocalPackages();

                // Every file returned here gets its own try block below, so one unreadable file
                // does not stop the rest.
                string[] Files = GetFilesMyBlocks();

                foreach (string file in Files)
                {
                    try
                    {
                        EditMyBlocks.ClassData data = new EditMyBlocks.ClassData();
                        // The returned Error is not checked: a file is added even when LoadFile
                        // reports an error, and only a file whose loading throws is skipped.
                        EditMyBlocks.Error error = data.LoadFile(file);
                        // FileName is set after LoadFile, and it is the key SaveToolbox and
                        // RenameToolbox later match on.
                        data.FileName = file;

                        LocalPackages.Add(data);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects block files from every configured directory and from the user's MyBlocks
        /// folder, searching each recursively for *.xaml. Directories that fail (missing, no
        /// access) are skipped one by one. Duplicates are then removed by file name alone, ignoring
        /// case, keeping the first occurrence, so configured directories win over the MyBlocks
        /// folder and earlier lines win over later ones.
        /// </summary>
        private string[] GetFilesMyBlocks()
        {
            List<string> Files = new List<string>();

            try
            {
                // Splitting on the CR and LF characters with RemoveEmptyEntries accepts both CRLF
                // and bare LF line breaks and drops blank lines.
                string[] Directories = Settings.Instance.DirectoriesLocalPackages.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                foreach(string dir in Directories)
                {
                    try
                    {
                        string[] files = System.IO.Directory.GetFiles(dir, "*.xaml", SearchOption.AllDirectories);
                        Files.AddRange(files);
                    }
                    catch { }
                }
            }
            catch { }

            //Добавляем Мои Блоки из профиля пользователя
            try
            {
                string[] files = System.IO.Directory.GetFiles(MainHelpers.Paths.PathMyBlocks, "*.xaml", SearchOption.AllDirectories);
                Files.AddRange(files);
            }
            catch { }

            //Убираем дубликаты одинаковых файлов блоков
            try
            {
                // Example: [A\x.xaml, B\X.XAML, C\y.xaml] gives, at i = 0, a match at j = 1, which
                // is removed; j is then decremented so the element shifted into that slot is also
                // checked, leaving [A\x.xaml, C\y.xaml].
                for (int i=0; i< Files.Count; i++)
                {
                    string file1 = Files[i];

                    for (int j=i+1; j< Files.Count; j++)
                    {
                        string file2 = Files[j];

                        // Only the name part is compared, so files with the same name in different
                        // folders count as duplicates.
                        if (Path.GetFileName(file1).ToLower() == Path.GetFileName(file2).ToLower())
                        {
                            Files.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }
            catch { }

            // Order is preserved: configured directories first, then the MyBlocks folder.
            return Files.ToArray();
        }

        /// <summary>
        /// Заполняет таблицу пакетов блоков
        /// </summary>
        private void FillDataLocalPackages()
        {
            // Rebuilds the local package grid from LocalPackages and tries to keep the previously
            // selected row number, or row 0 when nothing was selected. Clearing the blocks grid
            // first and then the items makes the selection handler start from an empty state.
            try
            {
                FillDataBlocksLocalPackages(null);

                // The row number is read before clearing, because Items.Clear drops the selection.
                var index = data_localpackages.GetSelectedIndexRow();

                data_localpackages.Items.Clear();

                // An empty LocalPackages leaves both grids empty.
                if (LocalPackages.Count == 0)
                    return;

                foreach (EditMyBlocks.ClassData item in LocalPackages)
                {
                    EditMyBlocks.ClassCategory Category = item.GetCategory();

                    // A file without a category gets no row, so row numbers can shift compared
                    // with LocalPackages.
                    if (Category == null)
                        continue;

                    //заполняет колонку Имя
                    Category.Caption = GetToolboxCaption(Category);
                    Category.Version = GetToolboxVersion(Category);

                    data_localpackages.Items.Add(Category);

                    // The selection is applied inside the loop, so it is set as soon as the wanted
                    // row exists; for example, a saved index 2 takes effect once the third row is
                    // added. If the old index is beyond the new row count, no row gets selected.
                    if (index < 0) index = 0;

                    if (index >= 0 && index < data_localpackages.Items.Count)
                    {
                        data_localpackages.SelectedIndex = index;
                        data_localpackages.UpdateLayout();
                        data_localpackages.ScrollIntoView(data_localpackages.SelectedItem);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces an empty package caption with the localised default and stores it back into the
        /// settings object, so a later save writes that default into the file.
        /// </summary>
        private string GetToolboxCaption(EditMyBlocks.ClassCategory category)
        {
            if (Extensions.IsEmpty(category.ToolboxSettings.Caption))
            {
                category.ToolboxSettings.Caption = Languages.Properties.Resources.MyBlocksCaption;
            }

            return category.ToolboxSettings.Caption;
        }

        /// <summary>
        /// An empty package version becomes "1" and is stored back the same way as the caption.
        /// </summary>
        private string GetToolboxVersion(EditMyBlocks.ClassCategory category)
        {
            if (Extensions.IsEmpty(category.ToolboxSettings.Version))
            {
                category.ToolboxSettings.Version = "1";
            }

            return category.ToolboxSettings.Version;
        }

        /// <summary>
        /// Заполняет таблицу блоков по выбранному пакету блоков
        /// </summary>
        private void FillDataBlocksLocalPackages(EditMyBlocks.ClassCategory category)
        {
            try
            {
                if (data_blockslocalpackages.Tag == category)
                    return;

                data_blockslocalpackages.Tag = category;
                // The grid is cleared before the null check, so a null category leaves an empty
                // blocks grid.
                data_blockslocalpackages.Items.Clear();

                if (category == null)
                    return;

                var Items = category.GetToolbox();

                foreach (EditMyBlocks.ClassToolbox item in Items)
                {
                    // The display, friendly name and version are copied from each block's settings
                    // into properties the grid binds to.
                    item.DisplayName = item.ToolboxItemSettings.DisplayName;
                    item.FriendlyName = item.ToolboxItemSettings.FriendlyName;
                    item.Version = item.ToolboxItemSettings.Version;

                    data_blockslocalpackages.Items.Add(item);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes each LocalPackages entry whose FileName equals fileName exactly (case-sensitive),
        /// without a backup copy. The changed flag is raised only when a matching entry is found,
        /// so a path that differs only in case saves nothing.
        /// </summary>
        private void SaveToolbox(string fileName)
        {
            try
            {
                //Сохраняеи файл пакета
                foreach (EditMyBlocks.ClassData item in LocalPackages)
                {                    
                    if (item.FileName == fileName)
                    {
                        item.SaveFileWithoutBackup();
                        IsChangedLocalPackages = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Изменить имя файла пакета
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="newName"></param>
        private bool RenameToolbox(string fileName, string newName)
        {
            try
            {
                foreach (EditMyBlocks.ClassData item in LocalPackages)
                {
                    if (item.FileName == fileName)
                    {
                        string newFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), newName + System.IO.Path.GetExtension(fileName));

                        // The existence check is made before any move, so an existing target
                        // leaves both files untouched.
                        if (File.Exists(newFileName))
                        {
                            ClassSystem.MessageError(this, Languages.Properties.Resources.FileExists);

                            return false;
                        }
                        
                        File.Move(fileName, newFileName);

                        // The .ini sidecar is optional; a missing or locked one does not undo the
                        // rename of the package file.
                        try
                        {
                            string fileName2 = System.IO.Path.ChangeExtension(fileName, ".ini");
                            string newFileName2 = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName2), newName + System.IO.Path.GetExtension(fileName2));
                            File.Move(fileName2, newFileName2);
                        }
                        catch { }

                        // Updating the stored path keeps later SaveToolbox calls with the new name
                        // matching this entry.
                        item.FileName = newFileName;

                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Opens the settings dialog and reloads the remote package list only when the dialog is
        /// accepted.
        /// </summary>
        private void mainmenu_edit_setting_Click(object sender, RoutedEventArgs e)
        {
            OrkestrSettingWindow wnd = new OrkestrSettingWindow();
            wnd.Owner = this;

            if (wnd.ShowDialog() != true) return;

            UpdatePackages();
        }

        #region Local Packages Event


        /// <summary>
        /// Creates a new empty block package in the MyBlocks folder from the embedded
        /// MyBlocksTemplate.xaml resource. The file name is "MyBlocks" followed by the hex form of
        /// the current tick count, and the rescan timer then shows the new package.
        /// </summary>
        private void tool_localpackages_add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string fileName = Path.Combine(MainHelpers.Paths.PathMyBlocks, "MyBlocks" + ClassSystem.ToHex(DateTime.Now.Ticks) + ".xaml");
                Assembly assembly = Assembly.GetExecutingAssembly();
                string path = "DiagramDesigner.Resources.MyBlocksTemplate.xaml";

                using (Stream file = assembly.GetManifestResourceStream(path))
                using (StreamReader reader = new System.IO.StreamReader(file))
                {
                    string template = reader.ReadToEnd();

                    // [[NAME]] gets a Russian default caption when the UI language is "ru-RU" and
                    // an English one for any other language.
                    if (Settings.Instance.Language == "ru-RU")
                        template = template.Replace("[[NAME]]", "Мои блоки");
                    else
                        template = template.Replace("[[NAME]]", "My Blocks");

                    // [[GUID]] gets a new GUID written as 32 lowercase hex digits with the dashes
                    // removed.
                    template = template.Replace("[[GUID]]", Guid.NewGuid().ToString().Replace("-", "").ToLower());

                    File.WriteAllText(fileName, template);

                    timer_initialize.Start();
                    IsChangedLocalPackages = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the selected local package file and its .ini sidecar after confirmation;
        /// File.Delete does not throw when the sidecar does not exist. The rescan then drops the
        /// package from the grid.
        /// </summary>
        private void tool_localpackages_remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();

                if (package == null)
                    return;

                var result = ClassSystem.MessageQuestion(this, string.Format(Languages.Properties.Resources.MessageRemovePackage, package.ToolboxSettings.Caption));
                if (result != MessageBoxResult.Yes)
                    return;

                File.Delete(package.FileName);
                string iniFileName = System.IO.Path.ChangeExtension(package.FileName, ".ini");
                File.Delete(iniFileName);

                timer_initialize.Start();
                IsChangedLocalPackages = true;
            }
            catch { }
        }

        /// <summary>
        /// Copies a chosen file into the MyBlocks folder under its own name. If a loaded package
        /// already has exactly that path, a fresh "MyBlocks" plus hex ticks name is used instead.
        /// </summary>
        private void tool_localpackages_importfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
                {
                    openFileDialog.Filter = Languages.Properties.Resources.ToolboxFileFilter;
                    if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    string SourceFileName = openFileDialog.FileName;
                    string fileName = Path.Combine(MainHelpers.Paths.PathMyBlocks, Path.GetFileName(openFileDialog.FileName));

                    foreach (var item in LocalPackages)
                    {
                        if (item.FileName == fileName)
                        {
                            fileName = Path.Combine(MainHelpers.Paths.PathMyBlocks, "MyBlocks" + ClassSystem.ToHex(DateTime.Now.Ticks) + ".xaml");
                            break;
                        }
                    }

                    // File.Copy is called without overwrite, so it throws if the target is already
                    // on disk but was not matched above; the exception is swallowed and nothing is
                    // imported.
                    File.Copy(SourceFileName, fileName);

                    timer_initialize.Start();
                    IsChangedLocalPackages = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the whole ClassData that owns the selected category to a file of the user's
        /// choice; the loaded entry and its original file stay as they are.
        /// </summary>
        private void tool_localpackages_exportfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();

                if (package == null)
                    return;

                using (System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog())
                {
                    saveFile.Filter = Languages.Properties.Resources.ToolboxFileFilter;
                    if (saveFile.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    var d = package.Parent;
                    d.SaveFile(saveFile.FileName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only restarts the rescan timer, so the reload happens on its next tick.
        /// </summary>
        private void tool_localpackages_refresh_Click(object sender, RoutedEventArgs e)
        {
            timer_initialize.Start();
        }

        /// <summary>
        /// Updates existing local packages from a chosen folder: each *.xaml file found there
        /// (recursively) replaces the first file with the same name, ignoring case, anywhere under
        /// the MyBlocks folder. Files with no local counterpart are not copied. The chosen folder
        /// is remembered as PreviousDirectory.
        /// </summary>
        private void tool_localpackages_refreshfolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cofd = new CommonOpenFileDialog();
                cofd.IsFolderPicker = true;

                try
                {
                    cofd.InitialDirectory = Settings.Instance.PreviousDirectory;
                }
                catch { }

                CommonFileDialogResult result = cofd.ShowDialog(App.MainWindowHandle);
                if (result != CommonFileDialogResult.Ok) return;

                Settings.Instance.PreviousDirectory = cofd.FileName;

                string fileName1 = MainHelpers.Paths.PathMyBlocks;
                string fileName2 = cofd.FileName;

                // The MyBlocks folder is enumerated again for each source file, so the cost grows
                // with the product of both file counts.
                foreach (string file in Directory.GetFiles(fileName2, "*.xaml", SearchOption.AllDirectories))
                {
                    string fileMask = Path.GetFileName(file).ToLower();
                    string localFile = "";

                    foreach(string file2 in Directory.GetFiles(fileName1, "*.xaml", SearchOption.AllDirectories))
                    {
                        string fileMask2 = Path.GetFileName(file2).ToLower();
                        if (fileMask == fileMask2)
                        {
                            localFile = file2;
                            break;
                        }
                    }

                    if (localFile.IsNotEmpty())
                    {
                        // The local file is deleted before the copy because File.Copy without
                        // overwrite refuses an existing target.
                        File.Delete(localFile);
                        File.Copy(file, localFile);
                    }
                }

                timer_initialize.Start();
                IsChangedLocalPackages = true;
            }
            catch { }
        }

        /// <summary>
        /// Removes the selected block from the selected package after confirmation, writes the
        /// package file and rebuilds the blocks grid.
        /// </summary>
        private void tool_blockslocalpackages_remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();
                var toolbox = data_blockslocalpackages.GetSelectedObject<EditMyBlocks.ClassToolbox>();

                if (package == null || toolbox == null)
                    return;

                var result = ClassSystem.MessageQuestion(this, string.Format(Languages.Properties.Resources.MessageRemoveBlock, toolbox.ToolboxItemSettings.DisplayName));
                if (result != MessageBoxResult.Yes)
                    return;

                package.DeleteToolbox(toolbox);
                SaveToolbox(package.FileName);

                // Null first resets the blocks grid's Tag, so the second call with the same
                // package rebuilds the grid instead of returning early.
                FillDataBlocksLocalPackages(null);
                FillDataBlocksLocalPackages(package);
                IsChangedLocalPackages = true;
            }
            catch { }
        }

        /// <summary>
        /// Adds every block of a chosen block file to the selected package, lets the owning data
        /// fix duplicate blocks, then saves and redraws. A file with no category or no block list
        /// adds nothing.
        /// </summary>
        private void tool_blockslocalpackages_importfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();

                if (package == null)
                    return;

                using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
                {
                    openFileDialog.Filter = Languages.Properties.Resources.ToolboxFileFilter;
                    if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    EditMyBlocks.ClassData data = new EditMyBlocks.ClassData();
                    data.LoadFile(openFileDialog.FileName);

                    var toolbox = data.GetCategory()?.GetToolbox();
                    if (toolbox == null)
                        return;

                    package.AddToolbox(toolbox.ToArray());

                    package.Parent.CorrectDuplicateBlocks();

                    SaveToolbox(package.FileName);

                    FillDataBlocksLocalPackages(null);
                    FillDataBlocksLocalPackages(package);
                    IsChangedLocalPackages = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Exports the selected blocks into a new file: a fresh ClassData is created from default
        /// data, the blocks are added to its category, and the result is saved to the chosen path.
        /// Nothing is written if the dialog is cancelled.
        /// </summary>
        private void tool_blockslocalpackages_exportfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This helper returns the selected block objects of the grid rather than a single
                // one.
                var toolbox = data_blockslocalpackages.GetListSelectedObject<EditMyBlocks.ClassToolbox>();

                if (toolbox == null)
                    return;

                EditMyBlocks.ClassData data = new EditMyBlocks.ClassData();
                data.LoadDefaultData("");
                var package = data.GetCategory();
                package.AddToolbox(toolbox);

                using (System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog())
                {
                    saveFile.Filter = Languages.Properties.Resources.ToolboxFileFilter;
                    if (saveFile.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    var d = package.Parent;
                    d.SaveFile(saveFile.FileName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies into the selected package every block, from every diagram of the open project,
        /// whose content is ToolboxItemSettings with an InternalName starting with "MyBlock". Each
        /// diagram has its own try block, so a failing diagram does not stop the others. The file
        /// is saved and the grid redrawn only when at least one block was added.
        /// </summary>
        private void tool_blockslocalpackages_importproject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();

                if (package == null)
                    return;

                var result = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.MessageImportBlockProject);
                if (result != MessageBoxResult.Yes)
                    return;
                
                var AllDiagram = App.MainModel.Project.Instance.GetAllDiagram();

                // A project with no diagrams ends here without changing anything.
                if (AllDiagram == null || AllDiagram.Length == 0)
                    return;

                bool IsChanged = false;

                foreach (var pdiagram in AllDiagram)
                {
                    try
                    {
                        foreach (var item in pdiagram.Diagram.Blocks)
                        {
                            var Toolbox = item.Content as ToolboxDesigner.Core.ToolboxItemSettings;

                            if (Toolbox == null)
                                continue;

                            if (!Toolbox.InternalName.StartsWith("MyBlock"))
                            {
                                continue;
                            }

                            // The new block is tied to the target package, and its settings are
                            // the converted copy of the diagram block's settings.
                            EditMyBlocks.ClassToolbox ClassToolbox = new EditMyBlocks.ClassToolbox(package);
                            ClassToolbox.ToolboxItemSettings = ToToolbox(Toolbox);

                            package.AddToolbox(ClassToolbox, true);

                            // Remembers that at least one block was added, so the package is saved
                            // once after the loop instead of per block.
                            IsChanged = true;
                        }
                    }
                    catch
                    {
                    }
                }

                if (IsChanged)
                {
                    package.Parent.CorrectDuplicateBlocks();

                    SaveToolbox(package.FileName);

                    FillDataBlocksLocalPackages(null);
                    FillDataBlocksLocalPackages(package);

                    IsChangedLocalPackages = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts designer block settings to the package file's settings type by serialising to
        /// XAML text and deserialising that text as the other type; the block's Code is then set
        /// separately as a CDATA section created by a throwaway XmlDocument.
        /// </summary>
        private EditMyBlocks.XAML.ToolboxItemSettings ToToolbox(ToolboxDesigner.Core.ToolboxItemSettings toolbox)
        {
            string xaml = DiagramDesigner.Serializer.XamlSerializer.SerializeContent(toolbox);
            EditMyBlocks.XAML.ToolboxItemSettings NewToolbox = EditMyBlocks.Serializer.Deserialize<EditMyBlocks.XAML.ToolboxItemSettings>(xaml);

            NewToolbox.ToolboxItemSettingsCode = new XmlDocument().CreateCDataSection(toolbox.Code);
            return NewToolbox;
        }

        /// <summary>
        /// Remembers the selected remote package GUID so UpdateDataPackages can reselect it the
        /// next time the window is opened.
        /// </summary>
        private void SaveSetting()
        {
            try
            {
                var package = data_packages.GetSelectedObject<PackageItem>();
                if (package != null)
                {
                    Variables.FormManagerPackage_LastSelectedGuid = package.GUID;
                }
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Lets the user pick the backup folder, starting from the current one, saves it to
        /// settings at once and refreshes the path text and warning.
        /// </summary>
        private void but_MyBlocksBackupPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cofd = new CommonOpenFileDialog();
                cofd.IsFolderPicker = true;

                try
                {
                    cofd.InitialDirectory = text_MyBlocksBackupPath.Text;
                }
                catch { }

                CommonFileDialogResult result = cofd.ShowDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                if (result != CommonFileDialogResult.Ok) return;

                    text_MyBlocksBackupPath.Text = cofd.FileName;
                Settings.Instance.MyBlocksBackupPath = text_MyBlocksBackupPath.Text;
                Settings.Instance.Save();

                CheckBackup();
            }
            catch { }
        }

        #region Packages

        /// <summary>
        /// Reloads the remote package list on demand.
        /// </summary>
        private void tool_packages_refresh_Click(object sender, RoutedEventArgs e)
        {
            UpdatePackages();
        }

        /// <summary>
        /// Reloads the remote package list and rebuilds its grids. The await resumes on the UI
        /// thread, so the grid work in finally runs there. The finally block runs after both
        /// success and an exception, restoring the cursor, showing LastError or the exception text
        /// (empty clears the status), checking the backup path and rebuilding the grid.
        /// </summary>
        private async void UpdatePackages()
        {
            string ErrorMessage = "";
            try
            {                
                this.UseWaitCursor(true);
                
                // The shared process list is cleared before the remote items are fetched again.
                ClassOrkestrData.Processes.Clear();

                this.SetStatus(Languages.Properties.Resources.Orkest_InfoGetPackages);

                await App.MainModel.cRemotePackages.LoadItems();

                // The loader reports failures through LastError, not through an exception, so it
                // is read explicitly.
                ErrorMessage = App.MainModel.cRemotePackages.LastError;

                App.MainModel.cRemotePackages.CompareItems(false);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                this.UseWaitCursor(false);

                SetStatus(ErrorMessage);
                CheckBackup();
                UpdateDataPackages();
            }
        }

        /// <summary>
        /// Rebuilds the remote package grid while keeping the selection. The GUID comes from the
        /// current row or, when none is selected, from the value saved at the last close. The GUID
        /// is set back to null at the end so the next call reads it afresh.
        /// </summary>
        private void UpdateDataPackages()
        {
            try
            {
                if (LastSelected_Guid == null)
                {
                    var package = data_packages.GetSelectedObject<PackageItem>();
                    if (package != null)
                        LastSelected_Guid = package.GUID;
                }

                if (LastSelected_Guid == null)
                    LastSelected_Guid = Variables.FormManagerPackage_LastSelectedGuid;

                // Clearing the rows drops the selection, and UpdateDataVersions then empties the
                // versions grid until the selection is restored.
                data_packages.Items.Clear();
                UpdateDataVersions();

                // An empty remote list leaves both grids empty; finally still runs
                // UpdateDataVersions.
                if (App.MainModel.cRemotePackages.RemoteItems.Count == 0)
                    return;

                foreach (PackageItem item in App.MainModel.cRemotePackages.RemoteItems)
                {
                    // The status text and tooltip are recomputed for every row on each rebuild,
                    // because Status can change after a reload.
                    item.TextStatus = GetTextStatusFromStatus(item);
                    item.ToolTip = GetToolTipFromStatus(item);

                    int index = data_packages.Items.Add(item);

                    if (LastSelected_Guid != null)
                    {
                        if (LastSelected_Guid == item.GUID)
                        {
                            data_packages.SelectedIndex = index;
                            data_packages.UpdateLayout();
                            data_packages.ScrollIntoView(data_packages.SelectedItem);
                        }
                    }
                }

                // With no remembered GUID the first row is selected; a remembered GUID that
                // matches no row leaves nothing selected.
                if (LastSelected_Guid.IsEmpty() && data_packages.Items.Count > 0)
                {
                    data_packages.SelectedIndex = 0;
                }

                LastSelected_Guid = null;
            }
            catch { }
            finally
            {
                // Runs after the selection is restored so the versions grid shows the newly
                // selected package.
                UpdateDataVersions();
            }
        }

        /// <summary>
        /// Tooltip for a remote package row. OutVersion shows local and remote version names, or
        /// nothing when either name is empty; None and Installed get fixed localised texts; any
        /// other status gets no tooltip.
        /// </summary>
        private string GetToolTipFromStatus(PackageItem package)
        {
            if (package.Status == PackageItemStatusEnum.OutVersion)
            {
                string local = package.GetLocalVersionName();
                string remote = package.GetRemoteVersionName();

                if (local.IsEmpty() || remote.IsEmpty())
                    return "";
                else
                    return string.Format(Languages.Properties.Resources.OutVersionDescription, local, remote);
            }
            else if (package.Status == PackageItemStatusEnum.None)
            {
                return Languages.Properties.Resources.NotInstalled;
            }
            else if (package.Status == PackageItemStatusEnum.Installed)
            {
                return Languages.Properties.Resources.InstalledLastVersion;
            }

            return "";
        }

        /// <summary>
        /// Short marker for the status column: "V" for Installed, "!!!" for OutVersion, empty
        /// otherwise.
        /// </summary>
        string GetTextStatusFromStatus(PackageItem package)
        {
            if (package.Status == PackageItemStatusEnum.Installed)
                return "V";
            else if (package.Status == PackageItemStatusEnum.OutVersion)
                return "!!!";

            return "";
        }

        /// <summary>
        /// Lists the versions of the selected remote package and flags the one whose id equals
        /// CurrentVersion_Id. With no selected package the grid stays empty.
        /// </summary>
        private void UpdateDataVersions()
        {
            try
            {                
                data_versions.Items.Clear();

                var package = data_packages.GetSelectedObject<PackageItem>();
                if (package == null)
                    return;

                foreach (PackageVersionItem item in package.Versions)
                {
                    item.IsCurrentVersion = package.CurrentVersion_Id == item.id;

                    int index = data_versions.Items.Add(item);                    
                }

                // Refresh makes the rows re-read IsCurrentVersion, which is set on items that may
                // already be displayed.
                data_versions.Items.Refresh();
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Asks for a name and description of a new remote package; an empty name or a cancelled
        /// dialog sends nothing.
        /// </summary>
        private void tool_packages_addpackage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InputBoxTwoFieldsWindow Wnd = new InputBoxTwoFieldsWindow();
                Wnd.FormCaption = Languages.Properties.Resources.Orkest_AddPackageCaption;
                Wnd.LabelCaption1 = Languages.Properties.Resources.Orkest_AddPackageLabelName;
                Wnd.DefaultValue1 = "";
                Wnd.LabelCaption2 = Languages.Properties.Resources.Orkest_AddPackageLabelDescription;
                Wnd.DefaultValue2 = "";
                Wnd.Owner = this;
                if (Wnd.ShowDialog() != true) return;

                if (Wnd.InputValue1.IsEmpty()) return;

                AddPackage(Wnd.InputValue1, Wnd.InputValue2);
            }
            catch { }
        }

        /// <summary>
        /// Sends the create request on a worker thread so the UI stays responsive. ErrorMessage is
        /// written inside the lambda and read after the await, so a connection error from the
        /// request object reaches the status bar. The response text is not parsed; the list is
        /// reloaded in finally whatever the outcome.
        /// </summary>
        private async void AddPackage(string processName, string processDesc)
        {
            string ErrorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                // Awaiting the task brings any exception thrown inside it back here, where the
                // catch turns it into status text.
                await Task.Run(() =>
                {
                    using (var request = new OrkestHttpRequest())
                    {
                        if (request.IsError)
                        {
                            ErrorMessage = request.ErrorMessage;
                            return;
                        }

                        request.AddParam("name", processName);
                        request.AddParam("Description", processDesc);
                        request.AddParam("process_type", "1");
                        string returnString = request.Post(request.Server + "/api/process/create").ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                this.UseWaitCursor(false);

                SetStatus(ErrorMessage);
                UpdatePackages();
            }
        }

        /// <summary>
        /// Installs the current version of the selected remote package after confirmation.
        /// </summary>
        private void tool_packages_install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_packages.GetSelectedObject<PackageItem>();
                if (package == null) return;

                var result = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.Orkest_QInstallPackage);
                if (result != MessageBoxResult.Yes) return;

                InstallPackage(package);
            }
            catch { }
        }

        /// <summary>
        /// Skips packages whose status is None, then removes the installed files after
        /// confirmation.
        /// </summary>
        private void tool_packages_uninstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_packages.GetSelectedObject<PackageItem>();
                if (package == null) return;

                if (package.Status == PackageItemStatusEnum.None)
                    return;

                var result = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.Orkest_QUninstallPackage);
                if (result != MessageBoxResult.Yes) return;

                UninstallPackage(package);
            }
            catch { }
        }

        /// <summary>
        /// Installs the package's current version into the packages folder. If the file content is
        /// not held in memory as Base64, it is fetched synchronously with LoadProcessFile, which
        /// returns error text. The decoded bytes are written under the version's file name, and the
        /// version's metadata is written beside it as JSON.
        /// </summary>
        private void InstallPackage(PackageItem package)
        {
            try
            {
                if (package.CurrentVersion == null)
                    return;

                var version = package.CurrentVersion;

                // This name must match the one UninstallPackage builds for the same version, or
                // the files are not found on removal.
                string fileName = Path.Combine(MainHelpers.Paths.PathPackages, version.GetNameForFile());

                //Если файла процесса нет, то загружаем с сервера
                if (string.IsNullOrEmpty(version.ProcessFile))
                {
                    string ErrorMessage = "";
                    try
                    {
                        this.UseWaitCursor(true);
                        this.SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                        ErrorMessage = version.LoadProcessFile();

                        this.SetStatus(ErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                    }
                    finally
                    {
                        this.UseWaitCursor(false);

                        this.SetStatus(ErrorMessage);
                    }
                }

                // If the download failed and ProcessFile is still empty, the decoding throws and
                // the outer catch ends the install with nothing written.
                File.WriteAllBytes(fileName, Convert.FromBase64String(version.ProcessFile));

                string jsonFile = Path.ChangeExtension(fileName, ".json");

                // The content is cleared before serialising so the JSON holds only metadata; it
                // also means the next install of this version downloads the file again.
                version.ProcessFile = null;                
                File.WriteAllText(jsonFile, Newtonsoft.Json.JsonConvert.SerializeObject(version), Encoding.UTF8);                

                // Setting the flag and reloading lets the grid recompute the installed status from
                // the new files.
                IsChangedLocalPackages = true;

                UpdatePackages();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes an installed package's file and its .json metadata, then reloads the list so the
        /// status is recomputed. Nothing is removed when the package has no current version.
        /// </summary>
        private void UninstallPackage(PackageItem package)
        {
            try
            {
                if (package.CurrentVersion == null)
                    return;

                // The installed version is removed, which may be older than the current one.
                var version = package.LocalVersion ?? package.CurrentVersion;

                // The file name comes from the chosen version, as in InstallPackage.
                string fileName = Path.Combine(MainHelpers.Paths.PathPackages, version.GetNameForFile());
                
                string jsonFile = Path.ChangeExtension(fileName, ".json");

                // The .json sidecar is removed together with the package file.
                File.Delete(jsonFile);
                File.Delete(fileName);

                // Raised once File.Delete has run for both files without throwing.
                IsChangedLocalPackages = true;

                UpdatePackages();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets the user pick one of the loaded local packages and a description, then publishes it
        /// as a new version of the selected remote package.
        /// </summary>
        private void tool_packages_publish_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = data_packages.GetSelectedObject<PackageItem>();
                if (package == null) return;

                PublishPackageVersionWindow wnd = new PublishPackageVersionWindow();
                wnd.Owner = this;
                wnd.SetLocalPackages(LocalPackages);
                if (wnd.ShowDialog() != true) return;

                PublishPackageVersion(package, wnd.Description, wnd.SelectedItem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uploads the chosen local package file as a new version of the remote package on a worker
        /// thread, sending the file as Base64. Unlike the other remote actions, the list is
        /// reloaded only when no error text was produced.
        /// </summary>
        private async void PublishPackageVersion(PackageItem package, string description, EditMyBlocks.ClassData selectedItem)
        {
            string ErrorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await Task.Run(() =>
                {
                    using (var request = new OrkestHttpRequest())
                    {
                        if (request.IsError)
                        {
                            ErrorMessage = request.ErrorMessage;
                            return;
                        }

                        string filename = selectedItem.FileName;
                        
                        request.AddField("ProcessGUID", package.GUID);
                        // The version name is the file name without extension plus the next
                        // ordinal; for example, "MyBlocks1A2B.xaml" for a package with 3 versions
                        // gives "MyBlocks1A2B 4".
                        request.AddField("Name", Path.GetFileNameWithoutExtension(filename) + string.Format(" {0}", package.Versions.Count + 1));
                        request.AddField("Description", description);
                        request.AddField("ProcessFileName", Path.GetFileName(filename));
                        request.AddField("ProcessFile", ClassSystem.ToBase64File(filename));

                        string returnString = request.Post(request.Server + "/api/processVersion/create").ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                this.UseWaitCursor(false);

                SetStatus(ErrorMessage);

                if (ErrorMessage.Length == 0)
                {
                    UpdatePackages();
                }
            }
        }

        /// <summary>
        /// Deletes the selected remote version after confirmation.
        /// </summary>
        private void tool_versions_delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var packageversion = data_versions.GetSelectedObject<PackageVersionItem>();
                if (packageversion == null) return;

                var result = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.Orkest_QDeleteVersion);
                if (result != MessageBoxResult.Yes) return;

                DeletePackageVersion(packageversion);
            }
            catch { }
        }

        /// <summary>
        /// Sends a DELETE for the version, with its GUID appended to the path, on a worker thread
        /// and reloads the list whatever the result.
        /// </summary>
        private async void DeletePackageVersion(PackageVersionItem packageVersion)
        {
            string ErrorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await Task.Run(() =>
                {
                    using (var request = new OrkestHttpRequest())
                    {
                        if (request.IsError)
                        {
                            ErrorMessage = request.ErrorMessage;
                            return;
                        }

                        string returnString = request.Delete(request.Server + "/api/processVersion/delete/" + packageVersion.GUID).ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                this.UseWaitCursor(false);

                SetStatus(ErrorMessage);
                UpdatePackages();
            }
        }

        /// <summary>
        /// Saves a remote version's file to a location the user picks, downloading the content
        /// first when it is not held in memory. The suggested name is the version's file name with
        /// invalid characters removed.
        /// </summary>
        private void tool_versions_exportfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PackageVersionItem packageVersion = data_versions.GetSelectedObject<PackageVersionItem>();
                if (packageVersion == null) return;

                //Если файла процесса нет, то загружаем с сервера
                if (string.IsNullOrEmpty(packageVersion.ProcessFile))
                {
                    string ErrorMessage = "";
                    try
                    {
                        this.UseWaitCursor(true);
                        this.SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                        ErrorMessage = packageVersion.LoadProcessFile();

                        this.SetStatus(ErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                    }
                    finally
                    {
                        this.UseWaitCursor(false);

                        this.SetStatus(ErrorMessage);
                    }
                }

                string filename = packageVersion.GetNameForFile();
                filename = ClassSystem.RemoveInvalidFilenameCharacters(filename);

                using (System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog())
                {
                    try
                    {
                        // If the dialog rejects the suggested name, the error is ignored and the
                        // dialog opens without one.
                        saveFile.FileName = filename;
                    }
                    catch { }

                    if (saveFile.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    // A failed download leaves ProcessFile empty, the decoding throws, and the
                    // swallowed exception means no file is written.
                    File.WriteAllBytes(saveFile.FileName, Convert.FromBase64String(packageVersion.ProcessFile));
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes the selected version the production version of its package after confirmation.
        /// </summary>
        private void tool_versions_setcurrent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PackageVersionItem packageVersion = data_versions.GetSelectedObject<PackageVersionItem>();
                if (packageVersion == null) return;

                var result = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.Orkest_QSetCurrent);
                if (result != MessageBoxResult.Yes) return;

                SetCurrentPackageVersion(packageVersion);
            }
            catch { }                
        }

        /// <summary>
        /// Sends a PUT with the process and version GUIDs, then reloads the list so the
        /// current-version marks are recalculated from the server.
        /// </summary>
        private async void SetCurrentPackageVersion(PackageVersionItem packageVersion)
        {
            string ErrorMessage = "";
            try
            {
                this.UseWaitCursor(true);
                SetStatus(Languages.Properties.Resources.Orkest_InfoRunRequest);

                await Task.Run(() =>
                {
                    using (var request = new OrkestHttpRequest())
                    {
                        if (request.IsError)
                        {
                            ErrorMessage = request.ErrorMessage;
                            return;
                        }

                        request.AddParam("ProcessGUID", packageVersion.Process.GUID);
                        request.AddParam("ProcessVersionGUID", packageVersion.GUID);

                        string returnString = request.Put(request.Server + "/api/process/setProductionVersion").ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                this.UseWaitCursor(false);
                SetStatus(ErrorMessage);
                UpdatePackages();
            }
        }

        /// <summary>
        /// The versions grid follows mouse clicks on the packages grid; no selection-changed
        /// handler for that grid is attached in this class.
        /// </summary>
        private void data_packages_MouseUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDataVersions();
        }

        /// <summary>
        /// Edits the file name, caption and version of the selected local package. Each field is
        /// applied only if it changed: a new file name renames the file and its .ini sidecar, while
        /// caption and version are written into the package settings, saved, and then copied to the
        /// grid's display properties.
        /// </summary>
        private void data_localpackages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();

                if (package == null)
                    return;

                InputBoxThreeFieldsWindow Wnd = new InputBoxThreeFieldsWindow();
                Wnd.FormCaption = Languages.Properties.Resources.Orkest_AddProcessCaption;
                Wnd.LabelCaption1 = "File Name";
                Wnd.DefaultValue1 = package.Name;
                Wnd.LabelCaption2 = "Caption";
                Wnd.DefaultValue2 = package.Caption;
                Wnd.LabelCaption3 = "Version";
                Wnd.DefaultValue3 = package.Version;
                Wnd.Owner = this;
                if (Wnd.ShowDialog() != true)
                    return;

                if (Wnd.InputValue1 != package.Name)
                {
                    // A null input counts as an empty name here.
                    string NewFileName = Wnd.InputValue1 ?? "";

                    if (RenameToolbox(package.FileName, NewFileName))
                    {
                        SaveToolbox(package.FileName);
                    }
                }

                // The settings are updated before SaveToolbox so the saved file contains the new
                // caption; the display copy is set afterwards.
                if (Wnd.InputValue2 != package.Caption)
                {
                    package.ToolboxSettings.Caption = Wnd.InputValue2 ?? "";
                    SaveToolbox(package.FileName);
                    package.Caption = Wnd.InputValue2 ?? "";
                }

                if (Wnd.InputValue3 != package.Version)
                {
                    package.ToolboxSettings.Version = Wnd.InputValue3 ?? "";
                    SaveToolbox(package.FileName);
                    package.Version = Wnd.InputValue3 ?? "";
                }

                // Refresh redraws the rows so the changed caption and version are shown.
                data_localpackages.Items.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// Edits the display name, tooltip text (FriendlyName) and version of the selected block.
        /// Each changed value is written into the block's settings, the owning package file is
        /// saved through the block's FileName, and the grid's display copy is updated afterwards.
        /// </summary>
        private void data_blockslocalpackages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var package = data_localpackages.GetSelectedObject<EditMyBlocks.ClassCategory>();
                var toolbox = data_blockslocalpackages.GetSelectedObject<EditMyBlocks.ClassToolbox>();

                if (package == null || toolbox == null)
                    return;

                InputBoxThreeFieldsWindow Wnd = new InputBoxThreeFieldsWindow();
                Wnd.FormCaption = Languages.Properties.Resources.Orkest_AddProcessCaption;
                Wnd.LabelCaption1 = "Name";
                Wnd.DefaultValue1 = toolbox.DisplayName;
                Wnd.LabelCaption2 = "ToolTip";
                Wnd.DefaultValue2 = toolbox.FriendlyName;
                Wnd.LabelCaption3 = "Version";
                Wnd.DefaultValue3 = toolbox.Version;
                Wnd.Owner = this;
                if (Wnd.ShowDialog() != true)
                    return;

                if (Wnd.InputValue1 != toolbox.DisplayName)
                {
                    toolbox.ToolboxItemSettings.DisplayName = Wnd.InputValue1 ?? "";
                    SaveToolbox(toolbox.FileName);
                    toolbox.DisplayName = Wnd.InputValue1 ?? "";
                }

                if (Wnd.InputValue2 != toolbox.FriendlyName)
                {
                    toolbox.ToolboxItemSettings.FriendlyName = Wnd.InputValue2 ?? "";
                    SaveToolbox(toolbox.FileName);
                    toolbox.FriendlyName = Wnd.InputValue2 ?? "";
                }

                if (Wnd.InputValue3 != toolbox.Version)
                {
                    toolbox.ToolboxItemSettings.Version = Wnd.InputValue3 ?? "";
                    SaveToolbox(toolbox.FileName);
                    toolbox.Version = Wnd.InputValue3 ?? "";
                }

                // Refresh redraws the block rows, since the display properties were changed in
                // place.
                data_blockslocalpackages.Items.Refresh();
            }
            catch { }
        }
    }
}
