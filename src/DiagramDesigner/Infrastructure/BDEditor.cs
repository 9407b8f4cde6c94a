/*
 * Packages a diagram project into a compressed archive and supplies general extension helpers for
 * WPF layout, XML, selectors, strings and diagram properties. RobotFile takes its paths and folder
 * tree from a ProjectViewModel. Compiled first refreshes linked files through ProcessedLinks, then
 * AddFolder walks the folder tree into the zip and records the main diagram name; that name must
 * be non-empty before the process and reference entries are written and the archive is saved.
 * CompiledFull sets a flag that also packs non-diagram files, images, libraries and external
 * references. GetFullPath resolves paths against an ancestor directory that holds both a Designer
 * and a Robot subdirectory.
 */
using DiagramDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace DiagramDesigner.Infrastructure
{
    public static class SettingsExtensions
    {
        /// <summary>
        /// Walks up from the application base directory until one directory contains both a
        /// Designer and a Robot subdirectory, then combines that directory with relativePath. If no
        /// ancestor qualifies, GetDirectoryName returns null past the root and the loop stops.
        /// Path.Combine then throws on null, and the catch returns the empty string.
        /// </summary>
        public static string GetFullPath(this string relativePath)
        {
            string fullPath = "";
            try
            {
                DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                string directoryName = Path.GetDirectoryName(directory.FullName);
                while (Directory.Exists(directoryName))
                {
                    string subdirectoryDesigner = Path.Combine(directoryName, "Designer");
                    string subdirectoryRobot = Path.Combine(directoryName, "Robot");
                    if (Directory.Exists(subdirectoryDesigner) && Directory.Exists(subdirectoryRobot))
                    {
                        break;
                    }
                    directoryName = Path.GetDirectoryName(directoryName);

                }

                fullPath = Path.Combine(directoryName, relativePath);
            }
            catch
            {
            }
            return fullPath;
        }
    }

    /// <summary>
    /// Builds the compiled archive for one project. Fields set in the constructor stay fixed, while
    /// MainDiagramName and IsCompiledFull change during compilation.
    /// </summary>
    class RobotFile
    {
        public FileInfo FileProject { get; set; }
        public FileInfo FileRobot { get; set; }
        private DirectoryInfo MainDirectory = null;
        private DirectoryInfo ImagesDirectory = null;
        private DirectoryInfo LibraryDirectory = null;
        /// <summary>
        /// Format template for the __app.process entry: {0} takes the main diagram name and {1} the
        /// version. Compiled replaces this field with the formatted text.
        /// </summary>
        private string appXml = @"<app start=""{0}"" version=""{1}""/>";
        public ProjectFolderItem ProjectFolder = null;
        public ReferencesFolder References = null;
        public string Version = "";
        public string MainDiagramName = "";
        /// <summary>
        /// When non-empty, this replaces whatever main diagram AddFolder found.
        /// </summary>
        public string StartupDiagramNameOverride = "";
        /// <summary>
        /// Set by CompiledFull and never cleared, so once it is true every later Compiled call on
        /// this instance also packs everything.
        /// </summary>
        private bool IsCompiledFull = false;

        public RobotFile(ProjectViewModel project)
        {
            FileProject = project.ProjectFile;
            ProjectFolder = project.Instance;
            References = project.References;
            // The compiled file sits beside the project file with the same base name and the
            // compiled-project extension, in the same directory.
            FileRobot = new FileInfo(Path.Combine(FileProject.DirectoryName, Path.ChangeExtension(FileProject.Name, "." + Models.Globals.Variables.CompiledProjectExtension)));
            MainDirectory = new DirectoryInfo(FileProject.DirectoryName);
            ImagesDirectory = new DirectoryInfo(Path.Combine(FileProject.DirectoryName, "Images"));
            LibraryDirectory = new DirectoryInfo(Path.Combine(FileProject.DirectoryName, "Library"));
            Version = Settings.Instance.ProjectVersion;
        }

        public void CompiledFull()
        {
            IsCompiledFull = true;
            Compiled();
        }

        public void Compiled()
        {
            // Reset so that the name comes only from the current walk of the folder tree.
            MainDiagramName = "";
            var zip = new Ionic.Zip.ZipFile(Encoding.UTF8);
            zip.CompressionMethod = Ionic.Zip.CompressionMethod.Deflate;
            zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;

            // Ensures References can be used later, both for external files and for
            // GetCompiledList.
            if (References == null) References = new ReferencesFolder();

            // Runs before packing, so URL links marked for publishing are refreshed and linked
            // files are copied into their folders before AddFolder reads the tree.
            ProcessedLinks(ProjectFolder);

            // Also sets MainDiagramName from the item flagged Main; if several items are flagged,
            // the last one visited wins.
            AddFolder(ProjectFolder, "", ref zip);

            #region images
            if (IsCompiledFull)
            {
                if (ImagesDirectory.Exists)
                {
                    try
                    {
                        // Failures when adding the directory or a single image are ignored, so one
                        // unreadable file does not abort the build.
                        zip.AddDirectoryByName("Images");
                    }
                    catch { }
                    foreach (FileInfo filePng in ImagesDirectory.GetFiles("*.png"))
                    {
                        try
                        {
                            zip.AddFile(filePng.FullName, "Images");
                        }
                        catch { }
                    }
                }
            }
            #endregion

            #region library
            if (IsCompiledFull)
            {
                if (LibraryDirectory.Exists)
                {
                    try
                    {
                        // Same pattern as the images: each .lib file is added on its own, and
                        // errors are swallowed.
                        zip.AddDirectoryByName("Library");
                    }
                    catch { }
                    foreach (FileInfo fileLibs in LibraryDirectory.GetFiles("*.lib"))
                    {
                        try
                        {
                            zip.AddFile(fileLibs.FullName, "Library");
                        }
                        catch { }
                    }
                }
            }
            #endregion

            #region External references
            if (IsCompiledFull)
            {
                foreach (var item in References.Items)
                {
                    if (!item.IsExternal) continue;
                    // External references are stored at the archive root under their own file
                    // name. This call has no catch, so a failing file stops the compile before the
                    // archive is saved.
                    zip.AddFile(item.ItemValue, "");

                }
            }
            #endregion

            try
            {
                // The project file itself goes to the archive root; failures are ignored.
                zip.AddFile(FileProject.FullName, "");
            }
            catch {}


            if (DiagramDesigner.Extensions.IsNotEmpty(StartupDiagramNameOverride))
            {
                MainDiagramName = StartupDiagramNameOverride;
            }
            // This check runs before Save, so no compiled file is written when no main diagram is
            // known.
            if (DiagramDesigner.Extensions.IsEmpty(MainDiagramName))
            {
                throw new Exception(Languages.Properties.Resources.NotSetMainDiagram);
            }


            // Example: main diagram Start and version 1.2 give <app start="Start" version="1.2"/>.
            appXml = string.Format(appXml, MainDiagramName, Version);
            zip.AddEntry("__app.process", appXml, Encoding.UTF8);

            zip.AddEntry("__references.dat", References.GetCompiledList(), Encoding.UTF8);

            zip.Save(FileRobot.FullName);
            zip.Dispose();
        }

        /// <summary>
        /// Recursively visits every folder. For each non-diagram link it refreshes URL content when
        /// publishing asks for it, then copies the linked source into the link's folder under the
        /// same file name using ClassSystem.CheckAndCopyFile.
        /// </summary>
        private void ProcessedLinks(ProjectFolderItem thisFolder)
        {
            foreach (var file in thisFolder.Links)
            {
                if (file.IsDiagram) { continue; }

                if (file.IsUrlLink && file.UrlLinkUpdatePublish) file.UpdateUrlLink();

                var targetPath = Path.Combine(file.Folder.ThisPath.FullName, file.ThisPath.Name);
                ClassSystem.CheckAndCopyFile(file.ThisPath.FullName, targetPath);
            }

            foreach (var folder in thisFolder.Folders)
            {
                ProcessedLinks(folder);
            }
        }

        /// <summary>
        /// Adds the folder's files and link targets under the archive path parentFolder, then
        /// recurses into subfolders. Errors on single entries are caught and logged only when the
        /// MainHelpers.Paths flag is on, so the walk continues past them.
        /// </summary>
        private void AddFolder(ProjectFolderItem thisFolder, string parentFolder, ref Ionic.Zip.ZipFile zip)
        {
            foreach (var item in thisFolder.Files)
            {
                if (MainHelpers.Paths.IsLorrotixTest)
                {
                    App.cLog.Log($"Folder: {parentFolder}. FileItem: {item.DisplayName} : {item.IsNotInProject} : {item.IsDiagram} : {item.ThisPath.FullName}");
                }
                try
                {
                    // Files outside the project are skipped before the Main check, so they never
                    // become the main diagram.
                    if (item.IsNotInProject)
                    {
                        continue;
                    }

                    if (item.Main)
                    {
                        MainDiagramName = item.DisplayName;
                    }

                    if (!IsCompiledFull)
                    {
                        // add only diagram files
                        if (!item.IsDiagram) { continue; }
                    }

                    try
                    {
                        zip.AddFile(item.ThisPath.FullName, parentFolder);
                    }
                    catch (Exception e)
                    {
                        if (MainHelpers.Paths.IsLorrotixTest) App.cLog.Log(e);
                    }
                }
                catch(Exception ex)
                {
                    if (MainHelpers.Paths.IsLorrotixTest) App.cLog.Log(ex);
                }


            }

            foreach (var linkItem in thisFolder.Links)
            {
                try
                {
                    // Links are not checked against IsNotInProject, and the main flag is read from
                    // the linked FileItem.
                    if (linkItem.FileItem.Main)
                    {
                        MainDiagramName = linkItem.FileItem.DisplayName;
                    }

                    if (!IsCompiledFull)
                    {
                        // add only diagram files
                        if (!linkItem.IsDiagram) { continue; }
                    }

                    try
                    {
                        // The link's own path is packed, placed under the current archive folder.
                        zip.AddFile(linkItem.ThisPath.FullName, parentFolder);
                    }
                    catch (Exception e)
                    {
                        if (MainHelpers.Paths.IsLorrotixTest) App.cLog.Log(e);
                    }

                }
                catch (Exception ex)
                {
                    if (MainHelpers.Paths.IsLorrotixTest) App.cLog.Log(ex);
                }

            }

            foreach (var folder in thisFolder.Folders)
            {
                // Archive paths are built from relative directory names joined with backslashes.
                // Example: the root passes "", its child folder A gives \A, and A's child B gives
                // \A\B.
                var relative = PathNetCore.GetRelativePath(thisFolder.ThisPath.FullName, folder.ThisPath.FullName);
                var entrydir = zip.AddDirectoryByName(parentFolder + @"\" + relative);
                AddFolder(folder, parentFolder + @"\" + relative, ref zip);
            }

        }


    }

    static class Extensions
    {

        /// <summary>
        /// Returns the element's bounds measured from the main window's top-left, or in screen
        /// pixels when relativeToScreen is true. Example: an element at screen (300, 200) in a main
        /// window at (100, 50) gives a rect at (200, 150) with the element's actual size.
        /// PointToScreen throws for visuals that are not connected to a presentation source, so
        /// both elements must be shown.
        /// </summary>
        public static Rect GetAbsolutePlacement(this FrameworkElement element, bool relativeToScreen = false)
        {
            var absolutePos = element.PointToScreen(new Point(0, 0));
            if (relativeToScreen)
            {
                return new Rect(absolutePos.X, absolutePos.Y, element.ActualWidth, element.ActualHeight);
            }
            var posMainWnd = Application.Current.MainWindow.PointToScreen(new Point(0, 0));
            absolutePos = new Point(absolutePos.X - posMainWnd.X, absolutePos.Y - posMainWnd.Y);
            return new Rect(absolutePos.X, absolutePos.Y, element.ActualWidth, element.ActualHeight);
        }


        /// <summary>
        /// Serializes the element as UTF-8 without an XML declaration. Unless writepostfix is
        /// false, it appends three bytes of value 35 after the XML.
        /// </summary>
        public static byte[] ToByteArray(this XElement xml, bool writepostfix = true)
        {
            using (var ms = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                settings.OmitXmlDeclaration = true;
                // Disposing the writer flushes the XML into the stream before the postfix bytes
                // are appended.
                using (XmlWriter xw = XmlWriter.Create(ms, settings))
                {
                    xml.Save(xw);
                }
                if (writepostfix)
                {
                    ms.WriteByte((byte)35);
                    ms.WriteByte((byte)35);
                    ms.WriteByte((byte)35);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Converts a table into a selector with one XML element per row. The first column's value,
        /// with spaces removed, becomes the element name, and the other non-empty cells become
        /// attributes; rows with an empty first cell are skipped. Example: Name=Big Box, Color=red,
        /// Size empty gives &lt;BigBox Color="red"/&gt;. Any exception, such as a table without
        /// columns, a non-string column or a value that is not a valid XML name, ends the
        /// conversion and returns the elements built so far.
        /// </summary>
        public static ToolboxDesigner.Core.Selector ToSelector(this DataTable table)
        {
            var result = new ToolboxDesigner.Core.Selector();

            try
            {
                IEnumerable<String> columnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
                String firstColumnMame = columnNames.First();

                var blockSelTbl = new List<Dictionary<string, string>>();
                foreach (DataRow row in table.Rows)
                {
                    string first = row.Field<string>(firstColumnMame);
                    if (String.IsNullOrEmpty(first))
                    {
                        continue;
                    }

                    var dict = new Dictionary<string, string>();

                    foreach (var columnName in columnNames)
                    {
                        string value = row.Field<string>(columnName);
                        if (!string.IsNullOrEmpty(value))
                            dict.Add(columnName, value);
                    }

                    blockSelTbl.Add(dict);
                }

                foreach (var i in blockSelTbl)
                {
                    // Skip(1) drops the entry added first, which holds the first column's value
                    // used as the element name.
                    var attributes = i.Skip(1)
                        .Select(r => new XAttribute(r.Key, r.Value));
                    var xEl = new XElement(i.FirstOrDefault().Value.Replace(" ", ""), attributes);
                    result.Elements.Add(xEl);
                }
            }
            catch
            {
            }


            return result;
        }

        /// <summary>
        /// Sets Additional on the passed selector to null before serializing, so the caller's
        /// object is changed and the extra data never enters the compact XML string.
        /// </summary>
        public static ToolboxDesigner.Core.Selector ToSelector(this BlockSelector blocksel)
        {
            blocksel.Additional = null;
            var str = blocksel.ToXElement<BlockSelector>().ToString(SaveOptions.DisableFormatting);
            var sel = new ToolboxDesigner.Core.Selector(str);
            return sel;
        }

        /// <summary>
        /// Round-trips through the selector's XML text and returns null when parsing or
        /// deserialization fails.
        /// </summary>
        public static BlockSelector ToBlockSelector(this ToolboxDesigner.Core.Selector sel)
        {
            try
            {
                var blocksel = XElement.Parse(sel.ToString()).FromXElement<BlockSelector>();
                return blocksel;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the block has no selector. Otherwise it returns one or two entries,
        /// ordered blockSelector then blockSelector2, each tagged with the same thumbnail ID.
        /// </summary>
        public static Functionality.StorageSelector[] ToStorageSelectors(this Models.Block block)
        {
            if (block.blockSelector == null && block.blockSelector2 == null) return null;

            var list = new List<Functionality.StorageSelector>();

            if (block.blockSelector != null)
            {
                var ss = block.blockSelector.ToStorageSelector();
                ss.ThumbImageID = block.GetThumbImageID();
                list.Add(ss);
            }

            if (block.blockSelector2 != null)
            {
                var ss = block.blockSelector2.ToStorageSelector();
                ss.ThumbImageID = block.GetThumbImageID();
                list.Add(ss);
            }



            return list.ToArray();
        }
        public static Functionality.StorageSelector ToStorageSelector(this BlockSelector blocksel)
        {
            var ss = new Functionality.StorageSelector();
            // Snapshot is copied out first because Additional is cleared here and again inside
            // ToSelector.
            if (blocksel.Additional != null)
            {
                ss.Snapshot = blocksel.Additional.Snapshot;
            }
            blocksel.Additional = null;
            ss.Selector = blocksel.ToSelector();

            // The timestamp is local time as day.month.year with a 24-hour clock and seconds.
            ss.Created = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

            return ss;
        }

        /// <summary>
        /// Returns the value of the first parameter whose local name is ThumbImage, ignoring its
        /// namespace. It returns an empty string when none exists or the enumeration fails.
        /// </summary>
        static public string GetThumbImageID(this Models.Block block)
        {
            try
            {
                foreach (var item in block.Parameters)
                {
                    if (item.Name.LocalName == "ThumbImage")
                    {
                        return item.Value;
                    }
                }

            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Unlike GetThumbImageID, this continues past the first match and sets every ThumbImage
        /// parameter's value to null.
        /// </summary>
        static public void ClearThumbImageID(this Models.Block block)
        {
            try
            {
                foreach (var item in block.Parameters)
                {
                    if (item.Name.LocalName == "ThumbImage")
                    {
                        item.Value = null;
                    }
                }

            }
            catch
            {
            }
        }

        static internal string ToBase64(string value)
        {
            byte[] textBytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(textBytes);
        }

        public static T FindResource<T>(this String resourceName) where T : class
        {
            return App.Current.TryFindResource(resourceName) as T;
        }

        /// <summary>
        /// Unparseable or null input yields Guid.Empty, so callers cannot tell it apart from a
        /// literal empty GUID.
        /// </summary>
        public static Guid ToGuid(this string value)
        {
            Guid guid = new Guid();

            if (Guid.TryParse(value, out guid))
                return guid;
            else
                return Guid.Empty;

        }

        /// <summary>
        /// Int32.Parse throws on null or non-numeric text, and any integer is cast without checking
        /// that it names a defined member.
        /// </summary>
        public static Models.CurrentRunMode ToCurrentRunMode(this string value)
        {
            return (Models.CurrentRunMode)(Int32.Parse(value));
        }

        public static Int32 ToInt(this Models.CurrentRunMode value)
        {
            return (Int32)value;
        }

        /// <summary>
        /// Returns 0 for anything TryParse rejects, so "0", "abc" and an overflowing "3000000000"
        /// all give 0.
        /// </summary>
        public static Int32 ToInt(this string value)
        {
            int val;

            if (Int32.TryParse(value, out val))
                return val;
            else
                return 0;

        }

        /// <summary>
        /// Keeps only the characters that char.IsLetterOrDigit accepts; for example, "a-b 1!"
        /// becomes "ab1".
        /// </summary>
        public static string ToLetterOrDigit(this string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in value)
            {
                if (char.IsLetterOrDigit(item)) sb.Append(item);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maintains a most-recent-first list capped at 20 entries. Example: with 20 entries, a new
        /// path drops the last one and is inserted at index 0, leaving 20. A path already present
        /// is removed first, leaving 19, so nothing else is dropped.
        /// </summary>
        public static void AddRemove(this System.Collections.ObjectModel.ObservableCollection<string> lastFiles, string path)
        {
            if (lastFiles.Contains(path)) lastFiles.Remove(path);
            if (lastFiles.Count >= 20) lastFiles.RemoveAt(lastFiles.Count - 1);
            lastFiles.Insert(0, path);
        }

        /// <summary>
        /// Stops at the first overlapping rectangle; an empty sequence gives false.
        /// </summary>
        public static bool IntersectsWithRects(this Rect rect, IEnumerable<Rect> rects)
        {
            foreach (Rect r in rects)
                if (rect.IntersectsWith(r))
                    return true;

            return false;
        }

        public static void AddRange<T>(this System.Collections.ObjectModel.ObservableCollection<T> collection, IEnumerable<T> additionalCollection)
        {
            foreach (T x in additionalCollection) collection.Add(x);
        }

        /// <summary>
        /// Lists the files in this directory only, not subdirectories, whose extension matches the
        /// diagram extension, compared case-insensitively. The hidden check reads the file's
        /// directory, which is the same for every file, so a hidden directory yields an empty list.
        /// </summary>
        public static IEnumerable<FileViewModel> EnumerateDiagramFiles(this DirectoryInfo directory)
        {
            List<FileViewModel> lstFiles = new List<FileViewModel>();
            var files = directory.GetFiles();

            foreach (var file in files)
            {
                if (file.Directory.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    continue;
                }
                if (file.Extension.Equals("." + Models.Globals.Variables.DiagramExtension, StringComparison.OrdinalIgnoreCase))
                {
                    lstFiles.Add(new FileViewModel(file));
                }
            }

            return lstFiles;
        }

        /// <summary>
        /// Find a parent of a given item on the visual tree.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="child">A direct or indirect child of the
        /// queried item.</param>
        /// <returns>The first parent item that matches the submitted
        /// type parameter. If not matching item can be found,
        /// a null reference is being returned.</returns>
        public static T FindParent<T>(this DependencyObject child)
            where T : DependencyObject
        {
            if (child == null) return null;

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D objects. The recursion
            // ends with null when the tree root has no parent.
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            T parent = parentObject as T;

            return parent ?? FindParent<T>(parentObject);
        }

        /// <summary>
        /// In running modes the stored Value is deserialized; otherwise the DefaultValue is used.
        /// Any failure, including a cast to the wrong T, returns default(T).
        /// </summary>
        static public T DeserializeTo<T>(this Models.DiagramProperty property)
        {
            try
            {
                T result;
                if (DiagramDesigner.Models.Globals.Variables.IsCurrentModeInRunningModes)
                    result = (T)Serializer.Binary.Deserialize(property.Value);
                else
                    result = (T)Serializer.Binary.Deserialize(property.DefaultValue);

                return result;

            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Chooses Value or DefaultValue by the same running-mode rule as DeserializeTo, without
        /// deserializing.
        /// </summary>
        static public string GetValue(this Models.DiagramProperty property)
        {
            try
            {
                if (DiagramDesigner.Models.Globals.Variables.IsCurrentModeInRunningModes)
                    return property.Value;
                else
                    return property.DefaultValue;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Deserializes to object and enumerates it dynamically, turning each element into text
        /// through string interpolation. A null or non-enumerable result leaves the list empty.
        /// </summary>
        static public List<string> DeserializeToList(this Models.DiagramProperty property)
        {
            List<string> result = new List<string>();
            try
            {
                dynamic obj = property.DeserializeTo<object>();
                foreach (var item in obj)
                {
                    result.Add($"{item}");
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
