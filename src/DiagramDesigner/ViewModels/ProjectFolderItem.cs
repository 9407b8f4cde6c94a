/*
 * Models one project directory as a tree node holding child folders, files and links, and keeps
 * the disk in step as nodes are created, renamed, moved or deleted. A node with no parent is the
 * project root: it cannot be dragged, keeps its default display name and is the node GetInstance
 * climbs to. Lookups such as GetFolder, GetFile and GetOrCreateFile compare exact full paths
 * across every descendant of the node they are called on. ToProjectObject writes the tree with
 * folder-relative paths under a single root folder object, and FromProjectObject reads it back
 * either from that object or from a flat file list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Newtonsoft.Json;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using Newtonsoft.Json.Linq;
using PSHelpers;

namespace DiagramDesigner.ViewModels
{
    internal class ProjectFolderItem : TreeViewItem, IDragDrop
    {
        /// <summary>
        /// Parent folder node; null only on the project root, and several members use that null as
        /// their test for the root.
        /// </summary>
        public ProjectFolderItem Folder { get => _Folder; }
        public DirectoryInfo ThisPath { get => _thisPath; }

        public override string ToString()
        {
            // Empty string when the node was built without a path.
            return ThisPath?.FullName ?? "";
        }


        #region VARIABLES


        private ProjectFolderItem _Folder = null;
        /// <summary>
        /// Directory this node mirrors; stays null when the node was built without a path, and
        /// SetData leaves it unchanged when given an empty name.
        /// </summary>
        private DirectoryInfo _thisPath = null;
        /// <summary>
        /// Stays at the resource default on the root, because SetData copies the directory name
        /// only when the node has a parent.
        /// </summary>
        private string _displayName = Languages.Properties.Resources.NoName;

        #endregion

        #region PROPERTY

        public ProjectFolderItemCollection Folders { get; set; } = new ProjectFolderItemCollection();
        public ProjectFileItemCollection Files { get; set; } = new ProjectFileItemCollection();
        public ProjectLinkItemCollection Links { get; set; } = new ProjectLinkItemCollection();

        public ProjectFolderItem(ProjectFolderItem parent)
        {
            SetData(parent, null);
        }
        public ProjectFolderItem(ProjectFolderItem parent, string fullName)
        {
            SetData(parent, fullName);
        }

        /// <summary>
        /// Re-parents the node and, for a non-empty path, points it at that directory and creates
        /// it on disk; Create does nothing if the directory already exists. MoveFolderItem and
        /// MoveFileItem call it after a move to update parent and path together.
        /// </summary>
        internal void SetData(ProjectFolderItem toFolder, string fileName)
        {
            _Folder = toFolder;
            if (fileName.IsNotEmpty())
            {
                _thisPath = new DirectoryInfo(fileName);
                _thisPath.Create();
            }
            if (Folder != null && _thisPath != null)
            {
                _displayName = _thisPath.Name;
                OnChandeDisplayName();
            }
        }

        private void OnChandeDisplayName()
        {
            OnPropertyChanged(nameof(DisplayName));
        }


        /// <summary>
        /// Builds a new CompositeCollection on each read, listing sub-folders first, then files,
        /// then links; the wrapped collections are the live ones, so later additions show through.
        /// </summary>
        public IList Children
        {
            get
            {
                CompositeCollection composite = new CompositeCollection();
                composite.Add(new CollectionContainer() { Collection = Folders });
                composite.Add(new CollectionContainer() { Collection = Files });
                composite.Add(new CollectionContainer() { Collection = Links });
                return composite;
            }
        }
        /// <summary>
        /// On a non-root node a changed name goes through Rename, which returns either the new name
        /// or the old one when the rename is refused or fails; whichever comes back is stored and
        /// raised as changed. The root just stores the value.
        /// </summary>
        public string DisplayName { get => _displayName; set { var newVal = value; if (Folder != null && _displayName != newVal) { newVal = Rename(newVal, _displayName); } SetProperty(ref _displayName, newVal, nameof(DisplayName)); } }






        /// <summary>
        /// Returns the Diagram of the first item flagged Main in GetAllDiagram order, or null when
        /// none is flagged.
        /// </summary>
        internal DiagramViewModel GetMainDiagram()
        {
            var list = GetAllDiagram();
            foreach (var diag in list)
            {
                if (diag.Main)
                    return diag.Diagram;
            }
            return null;
        }

        /// <summary>
        /// Checks in order: an empty name keeps the old one; an identical full path is accepted
        /// without touching disk; a sibling with exactly that display name refuses the change. A
        /// change only in letter case, such as "Docs" to "docs", skips the disk move but still
        /// rewrites the stored paths. Any exception keeps the old name.
        /// </summary>
        private string Rename(string newName, string lastName)
        {
            try
            {
                if (newName.IsEmpty())
                {
                    return lastName;
                }
                var lastFullName = ThisPath.FullName;
                var newFullName = Path.Combine(ThisPath.Parent.FullName, newName);
                if (lastFullName == newFullName)
                {
                    return newName;
                }
                // Only the parent's direct children are compared, by display name and
                // case-sensitively.
                if (Folder.ExistsFolder(newName))
                {
                    return lastName;
                }
                if (lastFullName.ToLower() != newFullName.ToLower())
                {
                    PathNetCore.MoveDirectory(lastFullName, newFullName);
                }
                // Runs after the disk move so every descendant path is recomputed from the old and
                // new full names.
                Rename(this, lastFullName, newFullName);
                return newName;
            }
            catch { }
            return lastName;
        }
        private bool ExistsFolder(string name)
        {
            foreach (var item in Folders)
            {
                if (item.DisplayName == name) return true;
            }
            return false;
        }
        /// <summary>
        /// Recurses through every sub-folder, recomputing each node's path with
        /// PathNetCore.RenamePath and passing the old and new names to each file through
        /// RenameFolder.
        /// </summary>
        private void Rename(ProjectFolderItem mainfolder, string lastFullName, string newFullName)
        {
            mainfolder._thisPath = new DirectoryInfo(PathNetCore.RenamePath(mainfolder._thisPath.FullName, lastFullName, newFullName));
            foreach (var item in mainfolder.Files)
            {
                item.RenameFolder(lastFullName, newFullName);
            }
            foreach (var item in mainfolder.Folders)
            {
                Rename(item, lastFullName, newFullName);
            }
        }

        /// <summary>
        /// Depth-first: a folder's own diagram files come first, then the file items behind its
        /// diagram links, then each sub-folder in turn.
        /// </summary>
        internal ProjectFileItem[] GetAllDiagram()
        {
            var result = new List<ProjectFileItem>();
            GetAllDiagram(this, ref result);
            return result.ToArray();
        }
        private void GetAllDiagram(ProjectFolderItem mainfolder, ref List<ProjectFileItem> result)
        {
            foreach (var item in mainfolder.Files)
            {
                if (item.IsDiagram)
                    result.Add(item);
            }
            foreach (var item in mainfolder.Links)
            {
                if (item.IsDiagram)
                    result.Add(item.FileItem);
            }
            foreach (var item in mainfolder.Folders)
            {
                GetAllDiagram(item, ref result);
            }
        }

        /// <summary>
        /// Collects plain file items of this node and all descendants; link items are not included,
        /// so ClearMainFlag and GetFile do not see them.
        /// </summary>
        internal ProjectFileItem[] GetAllFiles()
        {
            var result = new List<ProjectFileItem>();
            GetAllFiles(this, ref result);
            return result.ToArray();
        }
        private void GetAllFiles(ProjectFolderItem mainfolder, ref List<ProjectFileItem> result)
        {
            foreach (var item in mainfolder.Files)
            {
                result.Add(item);
            }
            foreach (var item in mainfolder.Folders)
            {
                GetAllFiles(item, ref result);
            }
        }
        internal ProjectLinkItem[] GetAllLinks()
        {
            var result = new List<ProjectLinkItem>();
            GetAllLinks(this, ref result);
            return result.ToArray();
        }
        private void GetAllLinks(ProjectFolderItem mainfolder, ref List<ProjectLinkItem> result)
        {
            foreach (var item in mainfolder.Links)
            {
                result.Add(item);
            }
            foreach (var item in mainfolder.Folders)
            {
                GetAllLinks(item, ref result);
            }
        }

        /// <summary>
        /// Pre-order list of descendant folders; the node it is called on is not included, so
        /// GetFolder never returns it.
        /// </summary>
        internal ProjectFolderItem[] GetAllFolders()
        {
            var result = new List<ProjectFolderItem>();
            GetAllFolders(this, ref result);
            return result.ToArray();
        }
        private void GetAllFolders(ProjectFolderItem mainfolder, ref List<ProjectFolderItem> result)
        {
            foreach (var item in mainfolder.Folders)
            {
                result.Add(item);
                GetAllFolders(item, ref result);
            }
        }

        internal void RemoveDiagram(DiagramViewModel content)
        {
            RemoveDiagram(this, content);
        }
        /// <summary>
        /// Stops at the first file whose Diagram is the same object as content and removes it from
        /// its own folder; returning right after Remove keeps the loop from going on over the
        /// changed collection. Links are not searched.
        /// </summary>
        private bool RemoveDiagram(ProjectFolderItem mainfolder, DiagramViewModel content)
        {
            foreach (var item in mainfolder.Files)
            {
                if (item.Diagram == content)
                {
                    mainfolder.Files.Remove(item);
                    return true;
                }
            }
            foreach (var item in mainfolder.Folders)
            {
                if (RemoveDiagram(item, content)) return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the first diagram in GetAllDiagram order as Main without clearing any other flag;
        /// returns null when the project has no diagrams.
        /// </summary>
        internal DiagramViewModel SetMainFirst()
        {
            var items = GetAllDiagram();
            if (items.Length == 0)
                return null;
            items[0].Main = true;
            return items[0].Diagram;
        }
        /// <summary>
        /// Clears Main on every plain file except those whose display name equals the excluded
        /// diagram's file item; because names are compared, same-named files in different folders
        /// are all kept. If reading the excluded name throws, the flag is cleared anyway.
        /// </summary>
        internal void ClearMainFlag(DiagramViewModel exclude = null)
        {
            var items = GetAllFiles();
            foreach (ProjectFileItem item in items)
            {
                try
                {
                    if (exclude != null)
                    {
                        if (exclude.FileItem.DisplayName == item.DisplayName)
                        {
                            continue;
                        }
                    }
                }
                catch { }
                item.Main = false;
            }
        }

        /// <summary>
        /// Empties all three child collections; the path is replaced only when a non-empty name is
        /// given, otherwise the old one stays.
        /// </summary>
        internal void Clear(string fullName = null)
        {
            Folders.Clear();
            Files.Clear();
            Links.Clear();
            if (fullName.IsNotEmpty()) { _thisPath = new DirectoryInfo(fullName); }
        }

        #endregion



        #region SAVE

        /// <summary>
        /// The whole tree goes into one folder object at Folders[0], which is where
        /// FromProjectObject looks when isLastProject is false.
        /// </summary>
        internal ProjectObject ToProjectObject()
        {
            var obj = new ProjectObject();

            var mainFolderObj = new ProjectFolderObject();
            obj.Folders.Add(mainFolderObj);

            AddFolder(ref mainFolderObj, this);

            return obj;
        }
        /// <summary>
        /// Files marked IsNotInProject are left out, and every other file is corrected first. File
        /// and sub-folder paths are made relative to the folder that holds them, while links keep
        /// their absolute path together with their update flags.
        /// </summary>
        private void AddFolder(ref ProjectFolderObject thisFolderObj, ProjectFolderItem thisFolder)
        {
            foreach (var item in thisFolder.Files)
            {
                if (item.IsNotInProject)
                {
                    continue;
                }
                item.Correct();

                var fileObj = new ProjectFileObject();
                fileObj.RelativePath = PathNetCore.GetRelativePath(thisFolder.ThisPath.FullName, item.ThisPath.FullName);
                fileObj.Main = item.Main;
                fileObj.Showing = item.Showing;
                fileObj.Pinned = item.Pinned;
                fileObj.TabIndexOrder = item.TabIndexOrder;
                thisFolderObj.Files.Add(fileObj);
            }
            foreach (var item in thisFolder.Links)
            {
                var linkObj = new ProjectLinkObject();
                linkObj.AbsolutePath = item.ThisPath.FullName;
                linkObj.UrlLink = item.UrlLink;
                linkObj.UrlLinkUpdateOpenProject = item.UrlLinkUpdateOpenProject;
                linkObj.UrlLinkUpdatePublish = item.UrlLinkUpdatePublish;
                linkObj.Showing = item.Showing;
                linkObj.Pinned = item.Pinned;
                linkObj.TabIndexOrder = item.TabIndexOrder;
                thisFolderObj.Links.Add(linkObj);
            }
            foreach (var item in thisFolder.Folders)
            {
                var folderObj = new ProjectFolderObject();
                folderObj.RelativePath = PathNetCore.GetRelativePath(thisFolder.ThisPath.FullName, item.ThisPath.FullName);
                thisFolderObj.Folders.Add(folderObj);
                AddFolder(ref folderObj, item);
            }
        }


        #endregion


        #region LOAD

        /// <summary>
        /// With isLastProject the flat obj.Files list is read, each path relative to this node,
        /// with intermediate folders created through GetFolderFromRelativePath and this node as
        /// fallback. Otherwise the tree is rebuilt from Folders[0], and nothing is loaded when that
        /// list is empty. Null lists are replaced first so the loops can run.
        /// </summary>
        internal void FromProjectObject(ProjectObject obj, bool isLastProject)
        {
            obj.Files ??= new List<ProjectFileObject>();
            obj.Folders ??= new List<ProjectFolderObject>();
            obj.Links ??= new List<ProjectLinkObject>();
            if (isLastProject)
            {
                foreach (var item in obj.Files)
                {
                    var itemPath = Path.GetFullPath(Path.Combine(ThisPath.FullName, item.RelativePath));
                    var fileFolder = GetFolderFromRelativePath(ThisPath.FullName, itemPath);
                    if (fileFolder == null)
                        fileFolder = this;
                    // ImportFile is called without a unique-name check, so the stored name is kept
                    // and an existing item with that path is reused.
                    var file = fileFolder.ImportFile(itemPath, false);
                    App.MainModel.cShowProgress?.StepProgressDiagram(itemPath);
                    file.Main = item.Main;
                    file.Showing = item.Showing;
                    file.Pinned = item.Pinned;
                    file.TabIndexOrder = item.TabIndexOrder;
                }
            }
            else
            {
                if (obj.Folders.Count == 0) return;
                var folderRoot = this;
                FromFolderObject(ref folderRoot, obj.Folders[0]);
            }
        }
        /// <summary>
        /// Items are resolved against toFolder, while the duplicate checks call GetFile, GetLink
        /// and GetFolder on this node, so they search the whole subtree being loaded into.
        /// </summary>
        private void FromFolderObject(ref ProjectFolderItem toFolder, ProjectFolderObject mainFolder)
        {
            mainFolder.Files ??= new List<ProjectFileObject>();
            mainFolder.Folders ??= new List<ProjectFolderObject>();
            mainFolder.Links ??= new List<ProjectLinkObject>();
            foreach (var item in mainFolder.Files)
            {
                var itemPath = Path.GetFullPath(Path.Combine(toFolder.ThisPath.FullName, item.RelativePath));
                // A relative path such as "..\x" that resolves outside the folder is skipped.
                if (!IsInsideFolder(toFolder.ThisPath.FullName, itemPath))
                {
                    continue;
                }
                var file = GetFile(itemPath);
                if (file != null)
                {
                    continue;
                }
                // The file must still exist after CheckExistsDiagram; otherwise it is left out of
                // the loaded tree.
                App.MainModel.CheckExistsDiagram(itemPath);
                if (!File.Exists(itemPath))
                {
                    continue;
                }
                file = new ProjectFileItem(toFolder, itemPath, item.Showing);
                file.Main = item.Main;
                file.Showing = item.Showing;
                file.Pinned = item.Pinned;
                file.TabIndexOrder = item.TabIndexOrder;
                toFolder.Files.Add(file);
                App.MainModel.cShowProgress?.StepProgressDiagram(itemPath);
                App.DoEvents();
            }
            foreach (var item in mainFolder.Links)
            {
                var itemPath = item.AbsolutePath;
                var url = item.UrlLink;
                // When the stored absolute path is gone, the same file name inside the target
                // folder is tried; if found, it is loaded as a plain file with Main cleared rather
                // than as a link. If not, itemPath keeps this fallback location for the link
                // created below.
                if (!File.Exists(itemPath))
                {
                    itemPath = Path.Combine(toFolder.ThisPath.FullName, Path.GetFileName(itemPath));
                    if (File.Exists(itemPath))
                    {
                        var link_ = GetFile(itemPath);
                        if (link_ != null)
                        {
                            continue;
                        }
                        App.MainModel.CheckExistsDiagram(itemPath);
                        if (!File.Exists(itemPath))
                        {
                            continue;
                        }
                        var link_2 = new ProjectFileItem(toFolder, itemPath, item.Showing);
                        link_2.Main = false;
                        link_2.Showing = item.Showing;
                        link_2.Pinned = item.Pinned;
                        link_2.TabIndexOrder = item.TabIndexOrder;
                        toFolder.Files.Add(link_2);
                        App.MainModel.cShowProgress?.StepProgressDiagram(itemPath);
                        App.DoEvents();
                        continue;
                    }
                }

                var link = GetLink(itemPath);
                if (link != null)
                {
                    continue;
                }
                App.MainModel.CheckExistsDiagram(itemPath);
                // The file is refreshed from its URL only when a URL is set,
                // UrlLinkUpdateOpenProject is on and the path lies under the project root found by
                // GetInstance. A failed download is logged and the link is still created.
                if (url.IsNotEmpty() && item.UrlLinkUpdateOpenProject && IsInsideFolder(GetInstance(toFolder).ThisPath.FullName, itemPath))
                {
                    using (var client = ClassWebClient.Create())
                    {
                        client.MyDownloadFile(url, itemPath);
                        if (client!.IsError) App.cLog.Error($"{client.StatusCode} : {client.ErrorString}");
                    }
                }

                link = new ProjectLinkItem(toFolder, itemPath, url, item.Showing);
                link.Pinned = item.Pinned;
                link.TabIndexOrder = item.TabIndexOrder;
                // Pinned state and tab order are copied to both the link and its file item.
                link.FileItem.Pinned = item.Pinned;
                link.FileItem.TabIndexOrder = item.TabIndexOrder;
                link.Showing = item.Showing;
                link.UrlLinkUpdatePublish = item.UrlLinkUpdatePublish;
                link.UrlLinkUpdateOpenProject = item.UrlLinkUpdateOpenProject;


                toFolder.Links.Add(link);
                App.MainModel.cShowProgress?.StepProgressDiagram(itemPath);
                App.DoEvents();
            }
            foreach (var item in mainFolder.Folders)
            {
                var itemPath = Path.GetFullPath(Path.Combine(toFolder.ThisPath.FullName, item.RelativePath));
                if (!IsInsideFolder(toFolder.ThisPath.FullName, itemPath))
                {
                    continue;
                }
                // An existing folder with this path is reused; otherwise a new one is added, which
                // also creates the directory on disk, and its contents are then loaded
                // recursively.
                var folder = GetFolder(itemPath);
                if (folder == null)
                {
                    folder = new ProjectFolderItem(toFolder, itemPath);
                    toFolder.Folders.Add(folder);
                }
                FromFolderObject(ref folder, item);
                App.DoEvents();
            }
        }

        /// <summary>
        /// Appends one separator to the base so that a sibling with a longer name does not match:
        /// with base C:\P\A, "C:\P\AB\x" fails while "C:\P\A\x" passes, and the base itself also
        /// fails. Comparison ignores case, and a path that GetFullPath rejects gives false.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string fullPath)
        {
            try
            {
                var baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var target = Path.GetFullPath(fullPath);
                return target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the folder that should hold fullPath, creating missing ones. The prefix test is
        /// case-sensitive, and any path containing "\.backup\" gives null. Example: startPath C:\P
        /// and fullPath C:\P\A\B\x.dgm leave "\A\B\x.dgm", split into A, B and x.dgm. The last
        /// segment is taken as the file name, so folders A and A\B are found or created. Any
        /// exception returns this node.
        /// </summary>
        public ProjectFolderItem GetFolderFromRelativePath(string startPath, string fullPath)
        {
            try
            {
                if (!fullPath.StartsWith(startPath))
                {
                    return null;
                }
                if (fullPath.Contains("\\.backup\\"))
                {
                    return null;
                }
                var relative = fullPath.Substring(startPath.Length);
                var relativeArray = relative.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                var parentFolder = this;
                for (int t = 0; t < relativeArray.Length - 1; t++)
                {
                    parentFolder = parentFolder.GetOrCreateFolder(Path.Combine(parentFolder.ThisPath.FullName, relativeArray[t]));
                }
                return parentFolder;
            }
            catch
            {
                return this;
            }
        }
        /// <summary>
        /// Null when the node has no path.
        /// </summary>
        public ProjectFolderItem GetFolderFromRelativePath(string fullPath)
        {
            if (ThisPath == null) return null;
            return GetFolderFromRelativePath(ThisPath.FullName, fullPath);
        }
        /// <summary>
        /// Importing the node's own directory fills the node itself; any other directory goes into
        /// a child folder named after it, found or created. Hidden files and solution, project and
        /// compiled-project files are skipped; the rest are copied in with ImportFile or added as
        /// links.
        /// </summary>
        internal ProjectFolderItem ImportDirectory(string fullName, bool asLink = false)
        {
            var toFolder = this;
            var importDir = new DirectoryInfo(fullName);
            if (ThisPath.FullName != importDir.FullName)
            {
                toFolder = GetOrCreateFolder(Path.Combine(ThisPath.FullName, importDir.Name));
            }
            foreach (var item in importDir.GetFiles())
            {
                if (item.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    continue;
                }

                if (item.Extension.ToLower() == "." + Variables.SolutionExtension)
                {
                    continue;
                }
                if (item.Extension.ToLower() == "." + Variables.ProjectExtension)
                {
                    continue;
                }
                if (item.Extension.ToLower() == "." + Variables.CompiledProjectExtension)
                {
                    continue;
                }

                if (asLink)
                {
                    toFolder.ImportLink(item.FullName);
                }
                else
                {
                    toFolder.ImportFile(item.FullName, false);
                }
            }
            foreach (var item in importDir.GetDirectories())
            {
                // The test is on the node the call runs on, so sub-directories named images or
                // library, in any case, are skipped whenever the root is the one importing.
                if (Folder == null)
                {
                    if (item.Name.ToLower() == "images")
                    {
                        continue;
                    }
                    if (item.Name.ToLower() == "library")
                    {
                        continue;
                    }
                }
                if (item.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    continue;
                }
                toFolder.ImportDirectory(item.FullName, asLink);
            }
            return toFolder;
        }
        /// <summary>
        /// The target path is in this folder, under the original name or, when
        /// checkUniqueDiagramName is set, the project's unique name; GetOrCreateFile copies the
        /// source there only if nothing exists at that path yet.
        /// </summary>
        public ProjectFileItem ImportFile(string fullName, bool checkUniqueDiagramName)
        {
            App.DoEvents();
            var fileInfo = new FileInfo(fullName);
            string newName = fileInfo.Name;
            if (checkUniqueDiagramName)
            {
                newName = App.MainModel.Project.CheckUniqueDiagramName(newName);
            }
            var newFile = GetOrCreateFile(Path.Combine(ThisPath.FullName, newName), fileInfo.FullName);
            return newFile;
        }

        /// <summary>
        /// Adds a link without a URL and without checking for an existing link to the same path.
        /// </summary>
        public ProjectLinkItem ImportLink(string fullName)
        {
            var newFolder = new ProjectLinkItem(this, fullName, null, false);
            Links.Add(newFolder);
            return newFolder;
        }
        /// <summary>
        /// Downloads url into this folder under name and adds a link only on success; download
        /// errors and exceptions are logged and give null.
        /// </summary>
        public ProjectLinkItem ImportLink(string name, string url)
        {
            try
            {
                var fullName = Path.Combine(ThisPath.FullName, name);
                using (var client = ClassWebClient.Create())
                {
                    client.MyDownloadFile(url, fullName);
                    if (client.IsError)
                    {
                        App.cLog.Error($"{client.StatusCode} : {client.ErrorString}");
                        return null;
                    }
                    var link = new ProjectLinkItem(this, fullName, url, false);
                    Links.Add(link);
                    return link;
                }
            }
            catch (Exception ex)
            {
                App.cLog.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Copies the original in only when the target is missing and the source exists, so an
        /// existing target is never overwritten. Returns the first item anywhere under this node
        /// with exactly that full path, else adds a new file to this folder.
        /// </summary>
        private ProjectFileItem GetOrCreateFile(string fullName, string origFullName)
        {
            if (!File.Exists(fullName) && File.Exists(origFullName))
            {
                File.Copy(origFullName, fullName, true);
            }
            var files = GetAllFiles();
            foreach (var file in files)
            {
                if (file.ThisPath.FullName == fullName) return file;
            }
            var newFile = new ProjectFileItem(this, fullName, false);
            Files.Add(newFile);
            return newFile;
        }
        /// <summary>
        /// Exact, case-sensitive full-path match over descendants of this node; null when nothing
        /// matches.
        /// </summary>
        private ProjectFolderItem GetFolder(string fullName)
        {
            var folders = GetAllFolders();
            foreach (var folder in folders)
            {
                if (folder.ThisPath.FullName == fullName) return folder;
            }
            return null;
        }
        /// <summary>
        /// Same exact-path search over plain file items only.
        /// </summary>
        private ProjectFileItem GetFile(string fullName)
        {
            var folders = GetAllFiles();
            foreach (var folder in folders)
            {
                if (folder.ThisPath.FullName == fullName) return folder;
            }
            return null;
        }
        /// <summary>
        /// Same exact-path search over link items only.
        /// </summary>
        private ProjectLinkItem GetLink(string fullName)
        {
            var folders = GetAllLinks();
            foreach (var folder in folders)
            {
                if (folder.ThisPath.FullName == fullName) return folder;
            }
            return null;
        }
        /// <summary>
        /// A folder not found among the descendants is added as a direct child of this node, and
        /// its constructor creates the directory, so callers pass a path directly inside this
        /// folder.
        /// </summary>
        private ProjectFolderItem GetOrCreateFolder(string fullName)
        {
            var folders = GetAllFolders();
            foreach (var folder in folders)
            {
                if (folder.ThisPath.FullName == fullName) return folder;
            }
            var newFolder = new ProjectFolderItem(this, fullName);
            Folders.Add(newFolder);
            return newFolder;
        }

        /// <summary>
        /// Adds the child without checking for an existing folder of that name; the directory is
        /// created on disk.
        /// </summary>
        internal ProjectFolderItem AddFolder(string newName)
        {
            var newFullName = Path.Combine(ThisPath.FullName, newName);
            var newFolder = new ProjectFolderItem(this, newFullName);
            Folders.Add(newFolder);
            return newFolder;
        }

        /// <summary>
        /// With permamently set, the directory is deleted recursively and errors are ignored; the
        /// item is then detached from its parent, while a root item stays in the tree.
        /// </summary>
        internal void RemoveFolderItem(ProjectFolderItem item, bool permamently)
        {
            if (permamently)
            {
                try
                {
                    Directory.Delete(item.ThisPath.FullName, true);
                }
                catch { }
            }
            if (item.Folder == null) return;
            item.Folder.Folders.Remove(item);
        }

        /// <summary>
        /// Same pattern for a file: optional deletion with errors ignored, then removal from its
        /// parent's Files.
        /// </summary>
        internal void RemoveFileItem(ProjectFileItem item, bool permamently)
        {
            if (permamently)
            {
                try
                {
                    File.Delete(item.ThisPath.FullName);
                }
                catch { }
            }
            if (item.Folder == null) return;
            item.Folder.Files.Remove(item);
        }
        /// <summary>
        /// Only detaches the link from its parent; the file on disk is left in place whatever
        /// permamently says.
        /// </summary>
        internal void RemoveLinkItem(ProjectLinkItem item, bool permamently)
        {
            if (item.Folder == null) return;
            item.Folder.Links.Remove(item);
        }

        /// <summary>
        /// The root cannot be dragged.
        /// </summary>
        public bool CanDrag => Folder != null;

        /// <summary>
        /// Refuses only dropping a folder onto itself.
        /// </summary>
        public bool CanDrop(IDragDrop draggedObject)
        {
            if (draggedObject is ProjectFolderItem p)
            {
                if (p == this) return false;
            }
            return true;
        }

        /// <summary>
        /// Folders and files are handed to the project's cut-and-paste handlers with their paths;
        /// any other dragged object is ignored, but the drop still reports true.
        /// </summary>
        public bool Drop(IDragDrop draggedObject)
        {
            if (draggedObject is ProjectFolderItem p)
            {
                if (p == this) return false;
                App.MainModel.Project.OnFolderPaste_FolderCut(this, p.ThisPath.FullName);
            }
            if (draggedObject is ProjectFileItem f)
            {
                App.MainModel.Project.OnFolderPaste_FileCut(this, f.ThisPath.FullName);
            }
            return true;
        }

        public bool CanDropFiles(System.Collections.Specialized.StringCollection draggedList)
        {
            return true;
        }
        /// <summary>
        /// Each dropped path goes to the project's import handler for this folder.
        /// </summary>
        public bool DropFiles(System.Collections.Specialized.StringCollection draggedList)
        {
            foreach (var item in draggedList)
            {
                App.MainModel.Project.OnFolderPaste_ImportItem(this, item);
            }
            return true;
        }
        /// <summary>
        /// Moves the directory unless the paths differ only in case, then detaches the folder from
        /// its parent, or from the root's list when it has none. It re-parents the folder with
        /// SetData and then recomputes every descendant path with Rename. Exceptions are swallowed.
        /// </summary>
        internal void MoveFolderItem(ProjectFolderItem thisItem, ProjectFolderItem toFolder)
        {
            try
            {
                var lastFullName = thisItem.ThisPath.FullName;
                var newFullName = Path.Combine(toFolder.ThisPath.FullName, thisItem.ThisPath.Name);
                if (lastFullName.ToLower() != newFullName.ToLower())
                {
                    PathNetCore.MoveDirectory(lastFullName, newFullName);
                }
                if (thisItem.Folder != null)
                {
                    thisItem.Folder.Folders.Remove(thisItem);
                }
                else
                {
                    GetInstance(toFolder).Folders.Remove(thisItem);
                }
                thisItem.SetData(toFolder, newFullName);
                toFolder.Folders.Add(thisItem);
                Rename(thisItem, lastFullName, newFullName);
            }
            catch { }
        }
        /// <summary>
        /// If both source and target files exist, the move is abandoned with nothing changed. Files
        /// marked IsNotInProject are copied and others moved; when the source is missing, only the
        /// tree is updated.
        /// </summary>
        internal void MoveFileItem(ProjectFileItem thisItem, ProjectFolderItem toFolder)
        {
            try
            {
                var lastFullName = thisItem.ThisPath.FullName;
                var newFullName = Path.Combine(toFolder.ThisPath.FullName, thisItem.ThisPath.Name);
                if (lastFullName.ToLower() != newFullName.ToLower())
                {
                    if (File.Exists(newFullName) && File.Exists(lastFullName))
                    {
                        return;
                    }
                    if (!File.Exists(newFullName) && File.Exists(lastFullName))
                    {
                        if (thisItem.IsNotInProject)
                        {
                            File.Copy(lastFullName, newFullName);
                        }
                        else
                        {
                            File.Move(lastFullName, newFullName);
                        }
                    }
                }
                if (thisItem.Folder != null)
                {
                    thisItem.Folder.Files.Remove(thisItem);
                }
                else
                {
                    GetInstance(toFolder).Files.Remove(thisItem);
                }
                thisItem.SetData(toFolder, newFullName);
                toFolder.Files.Add(thisItem);
            }
            catch { }
        }
        /// <summary>
        /// Turns a link into a plain file of the target folder. The linked file is copied in unless
        /// a file is already there, the link is removed, and a new file item carrying the link's
        /// Diagram is added and returned. Null on any exception.
        /// </summary>
        internal ProjectFileItem MoveLinkItem(ProjectLinkItem thisItem, ProjectFolderItem toFolder)
        {
            try
            {
                var lastFullName = thisItem.ThisPath.FullName;
                var newFullName = Path.Combine(toFolder.ThisPath.FullName, thisItem.ThisPath.Name);
                if (lastFullName.ToLower() != newFullName.ToLower())
                {
                    if (!File.Exists(newFullName) && File.Exists(lastFullName))
                    {
                        File.Copy(lastFullName, newFullName);
                    }
                }
                if (thisItem.Folder != null)
                {
                    thisItem.Folder.Links.Remove(thisItem);
                }
                else
                {
                    GetInstance(toFolder).Links.Remove(thisItem);
                }
                var newDiagramItem = new ProjectFileItem(toFolder, newFullName, thisItem.Diagram);
                toFolder.Files.Add(newDiagramItem);
                return newDiagramItem;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Climbs parent links to the root; a null argument yields this node.
        /// </summary>
        private ProjectFolderItem GetInstance(ProjectFolderItem folder)
        {
            if (folder == null) return this;
            if (folder.Folder == null) return folder;
            return GetInstance(folder.Folder);
        }
        /// <summary>
        /// Only this folder's own links are checked: each one whose file name exists in newPath is
        /// re-pointed there through SetData, and any errors are ignored.
        /// </summary>
        internal void CorrectPathLinks(string newPath)
        {
            try
            {
                foreach (var item in Links)
                {
                    var lastFullName = item.ThisPath.FullName;
                    var newFullName = Path.Combine(newPath, item.ThisPath.Name);
                    if (File.Exists(newFullName))
                    {
                        item.SetData(this, newFullName, null);
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
