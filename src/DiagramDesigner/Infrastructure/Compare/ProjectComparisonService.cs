/*
 * Compares two saved project files and produces one flat list of difference entries. Compare
 * checks both paths and loads each project into a snapshot: the JSON project file is read, its
 * folder tree is walked recursively, each diagram file is parsed as XML into variables, blocks and
 * connections, and every other file or link becomes an external item. It then pairs diagrams
 * across the two sides and runs option-gated comparisons over project properties, diagram
 * structure, variables, blocks, connections and external items. Every step appends to the same
 * result.Items list, so entry order follows the call order in Compare. CompareValue builds the
 * Equal, Changed and Warning entries, while the keyed comparers add Added and Removed entries
 * themselves.
 */
using DiagramDesigner.Infrastructure.Compare;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using Languages.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace DiagramDesigner.Infrastructure.Compare
{
    /// <summary>
    /// Holds no fields, and every helper is static, so one instance can run any number of
    /// comparisons without shared state.
    /// </summary>
    internal sealed class ProjectComparisonService
    {
        /// <summary>
        /// Throws before reading anything when either path is blank or names no existing file.
        /// Diagram and block read failures are not thrown; they are kept on the snapshots and
        /// reported as Warning entries.
        /// </summary>
        public ProjectComparisonResult Compare(string leftProjectPath, string rightProjectPath, ProjectCompareOptions options)
        {
            // Blank checks run before existence checks, so a blank path is reported as not
            // selected rather than not found.
            if (string.IsNullOrWhiteSpace(leftProjectPath))
                throw new ArgumentException(Resources.CompareVersionsFirstProjectNotSelected);
            if (string.IsNullOrWhiteSpace(rightProjectPath))
                throw new ArgumentException(Resources.CompareVersionsSecondProjectNotSelected);
            if (!File.Exists(leftProjectPath))
                throw new FileNotFoundException(Resources.CompareVersionsFirstProjectNotFound, leftProjectPath);
            if (!File.Exists(rightProjectPath))
                throw new FileNotFoundException(Resources.CompareVersionsSecondProjectNotFound, rightProjectPath);

            // Both projects are fully loaded before any entry is produced. A project file that
            // cannot be read or parsed as JSON throws from here, unlike diagram files, whose
            // errors are captured.
            ProjectSnapshot leftSnapshot = LoadProjectSnapshot(leftProjectPath);
            ProjectSnapshot rightSnapshot = LoadProjectSnapshot(rightProjectPath);

            ProjectComparisonResult result = new ProjectComparisonResult
            {
                LeftProjectPath = leftProjectPath,
                RightProjectPath = rightProjectPath
            };

            if (options.CompareProjectProperties)
            {
                // Project-level entries use an empty diagram name because they belong to no
                // diagram.
                CompareValue(result.Items, Resources.CompareVersionsCategoryProject, "", Resources.CompareVersionsProjectVersion, leftSnapshot.ProjectVersion, rightSnapshot.ProjectVersion, options);
                CompareValue(result.Items, Resources.CompareVersionsCategoryProject, "", Resources.CompareVersionsProductVersion, leftSnapshot.ProductVersion, rightSnapshot.ProductVersion, options);
                CompareNamedValues(result.Items, Resources.CompareVersionsCategoryProjectProperties, "", leftSnapshot.ProjectProperties, rightSnapshot.ProjectProperties, options);
            }

            // Pairing always runs because the per-diagram loop below needs the pairs. The option
            // only decides whether one-sided diagrams get Added or Removed entries, and those
            // entries land before the diagram count entry.
            List<DiagramPair> diagramPairs = BuildDiagramPairs(leftSnapshot.Diagrams, rightSnapshot.Diagrams, result.Items, options);

            if (options.CompareDiagramStructure)
            {
                // Counts are formatted with the invariant culture so CompareValue can compare them
                // as plain ordinal strings.
                CompareValue(result.Items, Resources.CompareVersionsCategoryDiagrams, "", Resources.CompareVersionsCountDiagrams, leftSnapshot.Diagrams.Count.ToString(CultureInfo.InvariantCulture), rightSnapshot.Diagrams.Count.ToString(CultureInfo.InvariantCulture), options);
            }

            for (int i = 0; i < diagramPairs.Count; i++)
            {
                DiagramPair pair = diagramPairs[i];
                // A pair with one side only was already reported by BuildDiagramPairs, so there is
                // nothing to compare field by field.
                if (pair.Left == null || pair.Right == null)
                    continue;

                CompareDiagram(pair.Left, pair.Right, result.Items, options);
            }

            if (options.CompareExternalFilesAndLinks)
            {
                CompareExternalItems(result.Items, leftSnapshot.ExternalItems, rightSnapshot.ExternalItems, options);
            }

            return result;
        }

        /// <summary>
        /// Builds the snapshot for one project. Diagram and external item lists are filled by the
        /// flatten helpers and sorted at the end, so results do not depend on the order of files in
        /// the JSON.
        /// </summary>
        private static ProjectSnapshot LoadProjectSnapshot(string projectFilePath)
        {
            ProjectSnapshot snapshot = new ProjectSnapshot
            {
                ProjectFilePath = projectFilePath,
                ProjectDirectory = Path.GetDirectoryName(projectFilePath) ?? "",
                ProjectName = Path.GetFileNameWithoutExtension(projectFilePath) ?? ""
            };

            string contents = File.ReadAllText(projectFilePath, Encoding.UTF8);
            // A null result from the deserializer is replaced with an empty object, so the steps
            // below run on defaults instead of failing.
            ProjectObject projectObject = JsonConvert.DeserializeObject<ProjectObject>(contents) ?? new ProjectObject();

            snapshot.ProjectVersion = projectObject.Version ?? "";
            snapshot.ProductVersion = projectObject.ProductVersion ?? "";
            snapshot.ProjectProperties = FlattenProjectProperties(projectObject.Properties);

            // Null lists are replaced with empty ones so the flatten calls and the folder loop can
            // iterate without null checks. This only changes the locally deserialized object.
            if (projectObject.Files == null)
                projectObject.Files = new List<ProjectFileObject>();
            if (projectObject.Folders == null)
                projectObject.Folders = new List<ProjectFolderObject>();
            if (projectObject.Links == null)
                projectObject.Links = new List<ProjectLinkObject>();

            // Top-level files and links resolve against the project directory. Nested folders
            // resolve against their own directory in FlattenFolder.
            FlattenProjectFiles(snapshot, snapshot.ProjectDirectory, projectObject.Files, projectObject.Links);

            for (int i = 0; i < projectObject.Folders.Count; i++)
            {
                FlattenFolder(snapshot, snapshot.ProjectDirectory, projectObject.Folders[i]);
            }

            // Case-insensitive sorting by relative path makes the order deterministic.
            // BuildDiagramPairs walks the left list in this order, so it also decides which left
            // diagram claims a file-name match first.
            snapshot.Diagrams = snapshot.Diagrams.OrderBy(d => d.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
            // External items are sorted by identity key. Display order later comes from the sorted
            // key set in CompareExternalItems.
            snapshot.ExternalItems = snapshot.ExternalItems.OrderBy(d => d.IdentityKey, StringComparer.OrdinalIgnoreCase).ToList();

            return snapshot;
        }

        /// <summary>
        /// Recursively flattens one folder and its subfolders into the snapshot. A null folder is
        /// skipped, and null child lists are replaced with empty ones before use.
        /// </summary>
        private static void FlattenFolder(ProjectSnapshot snapshot, string currentDirectory, ProjectFolderObject folder)
        {
            if (folder == null)
                return;

            if (folder.Files == null)
                folder.Files = new List<ProjectFileObject>();
            if (folder.Folders == null)
                folder.Folders = new List<ProjectFolderObject>();
            if (folder.Links == null)
                folder.Links = new List<ProjectLinkObject>();

            // A blank RelativePath keeps the parent directory, so such a folder only groups
            // entries. Otherwise the path is resolved against the parent and normalized. For
            // example, parent C:\P with "Sub" gives C:\P\Sub, and a nested "..\Other" then gives
            // C:\P\Other.
            string nextDirectory = currentDirectory;
            if (!string.IsNullOrWhiteSpace(folder.RelativePath))
                nextDirectory = Path.GetFullPath(Path.Combine(currentDirectory, folder.RelativePath));

            // Files and links of this folder resolve against its own directory, while their
            // relative paths are still taken from the project directory.
            FlattenProjectFiles(snapshot, nextDirectory, folder.Files, folder.Links);

            for (int i = 0; i < folder.Folders.Count; i++)
            {
                FlattenFolder(snapshot, nextDirectory, folder.Folders[i]);
            }
        }

        /// <summary>
        /// Turns one level of file and link entries into diagram snapshots or external items. Each
        /// file's path is resolved against currentDirectory, but its stored relative path is
        /// measured from the project directory, so both projects produce comparable keys.
        /// </summary>
        private static void FlattenProjectFiles(ProjectSnapshot snapshot, string currentDirectory, List<ProjectFileObject> files, List<ProjectLinkObject> links)
        {
            if (files != null)
            {
                for (int i = 0; i < files.Count; i++)
                {
                    ProjectFileObject file = files[i];
                    // A null RelativePath resolves to currentDirectory itself. GetFullPath
                    // collapses "." and ".." segments.
                    string fullPath = Path.GetFullPath(Path.Combine(currentDirectory, file.RelativePath ?? ""));
                    // Relative paths are measured from the project root, not from the current
                    // folder. The pairing and identity keys built from them are therefore
                    // independent of where each project sits on disk.
                    string relativePath = MakeRelativePath(snapshot.ProjectDirectory, fullPath);
                    string extension = Path.GetExtension(fullPath) ?? "";

                    // Only the extension decides whether a file is a diagram, compared without
                    // regard to case and with a leading dot added to the configured extension.
                    if (extension.Equals("." + Variables.DiagramExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        // Each diagram is parsed immediately. Read failures are kept inside the
                        // returned snapshot rather than thrown.
                        snapshot.Diagrams.Add(LoadDiagramSnapshot(relativePath, fullPath));
                    }
                    else
                    {
                        // Any other project file becomes an external item keyed by its normalized
                        // relative path. Its Exists flag is taken at load time.
                        snapshot.ExternalItems.Add(new ExternalItemSnapshot
                        {
                            Category = Resources.CompareVersionsProjectFile,
                            IdentityKey = NormalizeKey(relativePath),
                            DisplayName = relativePath,
                            PathValue = relativePath,
                            Exists = File.Exists(fullPath)
                        });
                    }
                }
            }

            if (links != null)
            {
                for (int i = 0; i < links.Count; i++)
                {
                    ProjectLinkObject link = links[i];
                    string absolutePath = link.AbsolutePath ?? "";
                    // A link path that is not rooted is resolved against the folder it is listed
                    // in. Rooted paths are kept as written.
                    if (absolutePath.IsNotEmpty() && !Path.IsPathRooted(absolutePath))
                        absolutePath = Path.GetFullPath(Path.Combine(currentDirectory, absolutePath));

                    // A URL, when present, takes precedence over the path as the link's identity,
                    // so the same URL matches across projects even when the paths differ.
                    string identityValue = link.UrlLink.IsNotEmpty() ? link.UrlLink : absolutePath;

                    // Exists is true when there is no path at all, as for a URL-only link. Such
                    // links are therefore never reported as absent files. The display name falls
                    // back to the identity value when the path has no file name.
                    snapshot.ExternalItems.Add(new ExternalItemSnapshot
                    {
                        Category = link.UrlLink.IsNotEmpty() ? Resources.CompareVersionsUrlLink : Resources.CompareVersionsExternalFile,
                        IdentityKey = NormalizeKey(identityValue),
                        DisplayName = Path.GetFileName(absolutePath).IsNotEmpty() ? Path.GetFileName(absolutePath) : identityValue,
                        PathValue = absolutePath,
                        Url = link.UrlLink ?? "",
                        Exists = absolutePath.IsEmpty() || File.Exists(absolutePath)
                    });
                }
            }
        }

        /// <summary>
        /// Loads one diagram file into a snapshot. An absent file or any exception during parsing
        /// is recorded in LoadError instead of being thrown, and CompareDiagram then reports a
        /// Warning and skips the detailed comparison.
        /// </summary>
        private static DiagramSnapshot LoadDiagramSnapshot(string relativePath, string fullPath)
        {
            DiagramSnapshot snapshot = new DiagramSnapshot
            {
                RelativePath = relativePath ?? "",
                FullPath = fullPath ?? "",
                FileName = Path.GetFileName(fullPath) ?? "",
                DisplayName = Path.GetFileNameWithoutExtension(fullPath) ?? ""
            };

            if (!File.Exists(fullPath))
            {
                snapshot.LoadError = Resources.FileNotFound;
                return snapshot;
            }

            try
            {
                // Blocks are read before ResolveConnectionNames runs, because it looks up each
                // connection's endpoints in snapshot.Blocks.
                XElement xml = XElement.Parse(File.ReadAllText(fullPath, Encoding.UTF8));
                snapshot.Variables = ReadDiagramVariables(xml);
                snapshot.Blocks = ReadDiagramBlocks(xml);
                snapshot.Connections = ReadDiagramConnections(xml);
                ResolveConnectionNames(snapshot);
            }
            catch (Exception ex)
            {
                // Collections assigned before the exception stay on the snapshot. Because
                // LoadError is set, CompareDiagram does not compare them.
                snapshot.LoadError = ex.Message;
            }

            return snapshot;
        }

        /// <summary>
        /// Reads DiagramProperty elements under Properties into a dictionary keyed by Name without
        /// regard to case. Absent attributes become empty strings, so every field compares as a
        /// string.
        /// </summary>
        private static Dictionary<string, VariableSnapshot> ReadDiagramVariables(XElement xml)
        {
            Dictionary<string, VariableSnapshot> variables = new Dictionary<string, VariableSnapshot>(StringComparer.OrdinalIgnoreCase);
            XElement properties = xml.Element("Properties");
            if (properties == null)
                return variables;

            foreach (XElement property in properties.Elements("DiagramProperty"))
            {
                VariableSnapshot variable = new VariableSnapshot
                {
                    Name = (string)property.Attribute("Name") ?? "",
                    Type = (string)property.Attribute("Type") ?? "",
                    Value = (string)property.Attribute("Value") ?? "",
                    DefaultValue = (string)property.Attribute("DefaultValue") ?? "",
                    Description = (string)property.Attribute("Description") ?? "",
                    IsGlobal = (string)property.Attribute("IsGlobal") ?? ""
                };

                // Unnamed entries cannot be keyed and are dropped.
                if (variable.Name.IsEmpty())
                    continue;

                // Indexer assignment lets a later entry replace an earlier one whose name differs
                // only in case, instead of throwing.
                variables[variable.Name] = variable;
            }

            return variables;
        }

        /// <summary>
        /// Reads DesignerItem elements keyed by their ID text without regard to case. Items without
        /// an ID are skipped. Every other item is stored even when it cannot be restored, so
        /// CompareBlocks still sees it and reports its LoadError.
        /// </summary>
        private static Dictionary<string, BlockSnapshot> ReadDiagramBlocks(XElement xml)
        {
            Dictionary<string, BlockSnapshot> blocks = new Dictionary<string, BlockSnapshot>(StringComparer.OrdinalIgnoreCase);
            XElement designerItemsElement = xml.Element("DesignerItems");
            if (designerItemsElement == null)
                return blocks;

            foreach (XElement designerItemElement in designerItemsElement.Elements("DesignerItem"))
            {
                string id = (string)designerItemElement.Element("ID") ?? "";
                if (id.IsEmpty())
                    continue;

                BlockSnapshot block = new BlockSnapshot
                {
                    Id = id
                };

                try
                {
                    // new Guid(id) throws when the ID text is not a valid GUID. That exception is
                    // caught below and recorded as the block's LoadError.
                    DiagramDesigner.Functionality.DesignerItem designerItem = ClassSystem.DeserializeDesignerItem(designerItemElement, new Guid(id), 0d, 0d, true);
                    // A null result is stored with a resource error text, so the block is reported
                    // through the same warning path as an exception.
                    if (designerItem == null)
                    {
                        block.LoadError = Resources.CompareVersionsBlockRestoreFailed;
                        blocks[block.Id] = block;
                        continue;
                    }

                    block.InternalName = designerItem.InternalName ?? "";
                    block.DisplayName = designerItem.DisplayName ?? "";
                    block.FriendlyName = designerItem.FriendlyName ?? "";

                    // Version, connector captions and properties come only from
                    // ToolboxItemSettings content. For other content the block keeps just its
                    // three names.
                    ToolboxDesigner.Core.ToolboxItemSettings settings = designerItem.Content as ToolboxDesigner.Core.ToolboxItemSettings;
                    if (settings != null)
                    {
                        block.Version = settings.Version.ToString();

                        if (settings.ConnectorsSettings != null)
                        {
                            foreach (ToolboxDesigner.Core.ConnectorSettings connectorSettings in settings.ConnectorsSettings)
                            {
                                if (connectorSettings == null || connectorSettings.Name.IsEmpty())
                                    continue;

                                // Maps the connector's Name to its Caption, or to the Name itself
                                // when the caption is empty. ResolveConnectionNames uses this map
                                // to label connection ends. A repeated name keeps the last
                                // caption.
                                block.ConnectorNames[connectorSettings.Name] = connectorSettings.Caption.IsNotEmpty() ? connectorSettings.Caption : connectorSettings.Name;
                            }
                        }

                        if (settings.Properties != null)
                        {
                            foreach (ToolboxDesigner.Core.Property property in settings.Properties)
                            {
                                if (property == null || property.Name.IsEmpty())
                                    continue;

                                // Properties are keyed by Name, with a later duplicate replacing
                                // an earlier one. Null values become empty strings so later
                                // comparisons never see null.
                                block.Properties[property.Name] = new BlockPropertySnapshot
                                {
                                    Name = property.Name ?? "",
                                    Caption = property.Caption ?? "",
                                    Type = property.Type ?? "",
                                    Value = property.Value ?? "",
                                    DefaultValue = property.DefaultValue ?? ""
                                };
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    block.LoadError = ex.Message;
                }

                // Also reached after a caught exception, so a block with a load error keeps its
                // place under its ID.
                blocks[block.Id] = block;
            }

            return blocks;
        }

        /// <summary>
        /// Fills readable block titles and connector captions on each connection from the blocks of
        /// the same diagram. An endpoint whose block or connector is not found keeps its current
        /// values, and DescribeConnection then falls back to the raw IDs. The dictionary keys are
        /// not changed here.
        /// </summary>
        private static void ResolveConnectionNames(DiagramSnapshot snapshot)
        {
            foreach (KeyValuePair<string, ConnectionSnapshot> item in snapshot.Connections)
            {
                ConnectionSnapshot connection = item.Value;
                BlockSnapshot sourceBlock;
                if (snapshot.Blocks.TryGetValue(connection.SourceId, out sourceBlock))
                {
                    connection.SourceBlockName = GetBlockTitle(sourceBlock);
                    string sourceConnectorTitle;
                    if (sourceBlock.ConnectorNames.TryGetValue(connection.SourceConnectorName, out sourceConnectorTitle))
                        connection.SourceConnectorTitle = sourceConnectorTitle;
                }

                BlockSnapshot sinkBlock;
                if (snapshot.Blocks.TryGetValue(connection.SinkId, out sinkBlock))
                {
                    connection.SinkBlockName = GetBlockTitle(sinkBlock);
                    string sinkConnectorTitle;
                    if (sinkBlock.ConnectorNames.TryGetValue(connection.SinkConnectorName, out sinkConnectorTitle))
                        connection.SinkConnectorTitle = sinkConnectorTitle;
                }
            }
        }

        /// <summary>
        /// Reads Connection elements keyed by BuildConnectionKey. Two connections with the same
        /// endpoints and connectors share a key, and the last one read is kept.
        /// </summary>
        private static Dictionary<string, ConnectionSnapshot> ReadDiagramConnections(XElement xml)
        {
            Dictionary<string, ConnectionSnapshot> connections = new Dictionary<string, ConnectionSnapshot>(StringComparer.OrdinalIgnoreCase);
            XElement connectionsElement = xml.Element("Connections");
            if (connectionsElement == null)
                return connections;

            foreach (XElement connectionElement in connectionsElement.Elements("Connection"))
            {
                ConnectionSnapshot snapshot = new ConnectionSnapshot
                {
                    SourceId = (string)connectionElement.Element("SourceID") ?? "",
                    SinkId = (string)connectionElement.Element("SinkID") ?? "",
                    SourceConnectorName = (string)connectionElement.Element("SourceConnectorName") ?? "",
                    SinkConnectorName = (string)connectionElement.Element("SinkConnectorName") ?? "",
                    SourceArrowSymbol = (string)connectionElement.Element("SourceArrowSymbol") ?? "",
                    SinkArrowSymbol = (string)connectionElement.Element("SinkArrowSymbol") ?? ""
                };

                // The key is built from IDs and connector names only, so the arrow symbols stay
                // free to differ and are compared as values in CompareConnectionsInternal.
                snapshot.Key = BuildConnectionKey(snapshot);
                connections[snapshot.Key] = snapshot;
            }

            return connections;
        }

        /// <summary>
        /// Reads every public readable property of PropertiesObject through reflection into a
        /// name-to-string dictionary. A null object gives an empty dictionary, so each property on
        /// the other side is compared against an empty string.
        /// </summary>
        private static Dictionary<string, string> FlattenProjectProperties(PropertiesObject properties)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (properties == null)
                return values;

            // Properties are taken from the declared type, not the runtime type, so both projects
            // are read with the same set of names.
            PropertyInfo[] propertyInfos = typeof(PropertiesObject)
                .GetProperties()
                .Where(p => p.CanRead)
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            for (int i = 0; i < propertyInfos.Length; i++)
            {
                PropertyInfo propertyInfo = propertyInfos[i];
                object rawValue = propertyInfo.GetValue(properties, null);
                // SerializeValue turns each value into one comparable string, such as a primitive
                // in invariant format or other objects as JSON.
                values[propertyInfo.Name] = SerializeValue(rawValue);
            }

            return values;
        }

        /// <summary>
        /// Pairs left and right diagrams in two passes. First an exact match on the normalized
        /// relative path, then a match on file name only when exactly one unpaired right diagram
        /// has that name. For example, left Sub\Main with only Other\Main unpaired on the right is
        /// paired; with both Other\Main and Old\Main unpaired, left Sub\Main stays one-sided and
        /// both right diagrams are reported as Added. Every diagram appears in exactly one pair.
        /// </summary>
        private static List<DiagramPair> BuildDiagramPairs(List<DiagramSnapshot> leftDiagrams, List<DiagramSnapshot> rightDiagrams, List<DiffItem> items, ProjectCompareOptions options)
        {
            List<DiagramPair> pairs = new List<DiagramPair>();
            // Works on a copy, so removing matched diagrams does not change the snapshot's list.
            List<DiagramSnapshot> unmatchedRight = new List<DiagramSnapshot>(rightDiagrams);

            for (int i = 0; i < leftDiagrams.Count; i++)
            {
                DiagramSnapshot leftDiagram = leftDiagrams[i];
                // NormalizeKey already trims, lowercases and unifies slashes, so Sub/Main and
                // sub\MAIN match.
                DiagramSnapshot rightDiagram = unmatchedRight.FirstOrDefault(r => string.Equals(NormalizeKey(r.RelativePath), NormalizeKey(leftDiagram.RelativePath), StringComparison.OrdinalIgnoreCase));
                if (rightDiagram != null)
                {
                    pairs.Add(new DiagramPair { Left = leftDiagram, Right = rightDiagram });
                    // Removing the match keeps any right diagram from being paired twice.
                    unmatchedRight.Remove(rightDiagram);
                    continue;
                }

                List<DiagramSnapshot> sameFileNameMatches = unmatchedRight.Where(r => string.Equals(NormalizeKey(r.FileName), NormalizeKey(leftDiagram.FileName), StringComparison.OrdinalIgnoreCase)).ToList();
                // Zero or several candidates are treated alike: guessing among several would risk
                // pairing unrelated diagrams.
                if (sameFileNameMatches.Count == 1)
                {
                    pairs.Add(new DiagramPair { Left = leftDiagram, Right = sameFileNameMatches[0] });
                    unmatchedRight.Remove(sameFileNameMatches[0]);
                    continue;
                }

                // The one-sided pair is kept even when entries are suppressed. Compare skips it
                // when comparing pairs.
                pairs.Add(new DiagramPair { Left = leftDiagram });
                if (options.CompareDiagramStructure)
                {
                    items.Add(new DiffItem
                    {
                        Kind = DiffKind.Removed,
                        Category = Resources.CompareVersionsCategoryDiagrams,
                        Diagram = leftDiagram.RelativePath,
                        Item = leftDiagram.DisplayName,
                        LeftValue = leftDiagram.RelativePath,
                        RightValue = "",
                        Message = Resources.CompareVersionsDiagramOnlyInFirst
                    });
                }
            }

            // Whatever is left unpaired exists only in the second project.
            for (int i = 0; i < unmatchedRight.Count; i++)
            {
                DiagramSnapshot rightDiagram = unmatchedRight[i];
                pairs.Add(new DiagramPair { Right = rightDiagram });
                if (options.CompareDiagramStructure)
                {
                    items.Add(new DiffItem
                    {
                        Kind = DiffKind.Added,
                        Category = Resources.CompareVersionsCategoryDiagrams,
                        Diagram = rightDiagram.RelativePath,
                        Item = rightDiagram.DisplayName,
                        LeftValue = "",
                        RightValue = rightDiagram.RelativePath,
                        Message = Resources.CompareVersionsDiagramOnlyInSecond
                    });
                }
            }

            return pairs;
        }

        /// <summary>
        /// Compares one paired diagram section by section, gated by options. Each section adds a
        /// count entry before its keyed detail entries.
        /// </summary>
        private static void CompareDiagram(DiagramSnapshot left, DiagramSnapshot right, List<DiffItem> items, ProjectCompareOptions options)
        {
            // The left path labels every entry. When the pair was found by file name the two paths
            // differ, and the match entry below shows both.
            string diagramName = left.RelativePath.IsNotEmpty() ? left.RelativePath : right.RelativePath;

            if (options.CompareDiagramStructure)
            {
                // Equal for a path match, Changed for a file-name match, so the way the pair was
                // made is visible.
                CompareValue(items, Resources.CompareVersionsCategoryDiagrams, diagramName, Resources.CompareVersionsDiagramMatch, left.RelativePath, right.RelativePath, options);
            }

            // When either side failed to load, one Warning carries both error texts and the
            // remaining sections are skipped, since their data is incomplete.
            if (left.LoadError.IsNotEmpty() || right.LoadError.IsNotEmpty())
            {
                CompareValue(items, Resources.CompareVersionsCategoryDiagrams, diagramName, Resources.CompareVersionsDiagramLoad, left.LoadError, right.LoadError, options, true);
                return;
            }

            if (options.CompareDiagramVariables)
            {
                CompareValue(
                    items,
                    Resources.CompareVersionsCategoryDiagramVariables,
                    diagramName,
                    Resources.CompareVersionsCountVariables,
                    left.Variables.Count.ToString(CultureInfo.InvariantCulture),
                    right.Variables.Count.ToString(CultureInfo.InvariantCulture),
                    options);
                CompareVariables(items, diagramName, left.Variables, right.Variables, options);
            }

            // The block count is emitted when any of the three block options is set. CompareBlocks
            // then checks each option for its own detail entries.
            if (options.CompareBlockStructure || options.CompareBlockVersions || options.CompareBlockPropertyValues)
            {
                CompareValue(
                    items,
                    Resources.CompareVersionsCategoryBlocks,
                    diagramName,
                    Resources.CompareVersionsCountBlocks,
                    left.Blocks.Count.ToString(CultureInfo.InvariantCulture),
                    right.Blocks.Count.ToString(CultureInfo.InvariantCulture),
                    options);
                CompareBlocks(items, diagramName, left.Blocks, right.Blocks, options);
            }

            if (options.CompareConnections)
            {
                CompareValue(
                    items,
                    Resources.CompareVersionsCategoryConnections,
                    diagramName,
                    Resources.CompareVersionsCountConnections,
                    left.Connections.Count.ToString(CultureInfo.InvariantCulture),
                    right.Connections.Count.ToString(CultureInfo.InvariantCulture),
                    options);
                CompareConnectionsInternal(items, diagramName, left.Connections, right.Connections, options);
            }
        }

        /// <summary>
        /// Walks the union of variable names from both sides, sorted without regard to case. A name
        /// on one side only gives an Added or Removed entry with a summary of the variable. A name
        /// on both sides gives five CompareValue entries, emitted even when the values are equal.
        /// </summary>
        private static void CompareVariables(List<DiffItem> items, string diagramName, Dictionary<string, VariableSnapshot> leftVariables, Dictionary<string, VariableSnapshot> rightVariables, ProjectCompareOptions options)
        {
            // The sorted set uses the same case-insensitive comparer as the variable dictionaries,
            // so "Speed" and "speed" count as one name.
            SortedSet<string> names = new SortedSet<string>(leftVariables.Keys, StringComparer.OrdinalIgnoreCase);
            names.UnionWith(rightVariables.Keys);

            foreach (string name in names)
            {
                bool leftExists = leftVariables.ContainsKey(name);
                bool rightExists = rightVariables.ContainsKey(name);

                if (!leftExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Added, Category = Resources.CompareVersionsCategoryDiagramVariables, Diagram = diagramName, Item = name, LeftValue = "", RightValue = DescribeVariable(rightVariables[name]), Message = Resources.CompareVersionsVariableOnlyInSecond });
                    continue;
                }

                if (!rightExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Removed, Category = Resources.CompareVersionsCategoryDiagramVariables, Diagram = diagramName, Item = name, LeftValue = DescribeVariable(leftVariables[name]), RightValue = "", Message = Resources.CompareVersionsVariableOnlyInFirst });
                    continue;
                }

                VariableSnapshot left = leftVariables[name];
                VariableSnapshot right = rightVariables[name];

                CompareValue(items, Resources.CompareVersionsCategoryDiagramVariables, diagramName, name + ".Type", left.Type, right.Type, options);
                CompareValue(items, Resources.CompareVersionsCategoryDiagramVariables, diagramName, name + ".DefaultValue", left.DefaultValue, right.DefaultValue, options);
                CompareValue(items, Resources.CompareVersionsCategoryDiagramVariables, diagramName, name + ".Value", left.Value, right.Value, options);
                CompareValue(items, Resources.CompareVersionsCategoryDiagramVariables, diagramName, name + ".Description", left.Description, right.Description, options);
                CompareValue(items, Resources.CompareVersionsCategoryDiagramVariables, diagramName, name + ".IsGlobal", left.IsGlobal, right.IsGlobal, options);
            }
        }

        /// <summary>
        /// Walks the union of block IDs from both sides. Blocks present on one side only become
        /// Added or Removed entries, and blocks on both sides get detail entries chosen by the
        /// three block options.
        /// </summary>
        private static void CompareBlocks(List<DiffItem> items, string diagramName, Dictionary<string, BlockSnapshot> leftBlocks, Dictionary<string, BlockSnapshot> rightBlocks, ProjectCompareOptions options)
        {
            SortedSet<string> ids = new SortedSet<string>(leftBlocks.Keys, StringComparer.OrdinalIgnoreCase);
            ids.UnionWith(rightBlocks.Keys);

            foreach (string id in ids)
            {
                bool leftExists = leftBlocks.ContainsKey(id);
                bool rightExists = rightBlocks.ContainsKey(id);

                if (!leftExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Added, Category = Resources.CompareVersionsCategoryBlocks, Diagram = diagramName, Item = id, LeftValue = "", RightValue = DescribeBlock(rightBlocks[id]), Message = Resources.CompareVersionsBlockOnlyInSecond });
                    continue;
                }

                if (!rightExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Removed, Category = Resources.CompareVersionsCategoryBlocks, Diagram = diagramName, Item = id, LeftValue = DescribeBlock(leftBlocks[id]), RightValue = "", Message = Resources.CompareVersionsBlockOnlyInFirst });
                    continue;
                }

                BlockSnapshot left = leftBlocks[id];
                BlockSnapshot right = rightBlocks[id];

                // A load error on either side gives one Warning for the block and skips its
                // details, since the names, version and properties may be unset.
                if (left.LoadError.IsNotEmpty() || right.LoadError.IsNotEmpty())
                {
                    CompareValue(items, Resources.CompareVersionsCategoryBlocks, diagramName, id + ".Load", left.LoadError, right.LoadError, options, true);
                    continue;
                }

                if (options.CompareBlockStructure)
                {
                    CompareValue(items, Resources.CompareVersionsCategoryBlocks, diagramName, id + ".InternalName", left.InternalName, right.InternalName, options);
                    CompareValue(items, Resources.CompareVersionsCategoryBlocks, diagramName, id + ".DisplayName", left.DisplayName, right.DisplayName, options);
                    CompareValue(items, Resources.CompareVersionsCategoryBlocks, diagramName, id + ".FriendlyName", left.FriendlyName, right.FriendlyName, options);
                    // The property count is filed under the block properties category but depends
                    // on the structure option, not the property-values option.
                    CompareValue(items, Resources.CompareVersionsCategoryBlockProperties, diagramName, id + ".PropertyCount", left.Properties.Count.ToString(CultureInfo.InvariantCulture), right.Properties.Count.ToString(CultureInfo.InvariantCulture), options);
                }

                if (options.CompareBlockVersions)
                {
                    // The block ID alone is the item name here, because the version category
                    // already says what is compared.
                    CompareValue(items, Resources.CompareVersionsCategoryBlockVersions, diagramName, id, left.Version, right.Version, options);
                }

                if (options.CompareBlockPropertyValues)
                {
                    CompareBlockProperties(items, diagramName, id, left.Properties, right.Properties, options);
                }
            }
        }

        /// <summary>
        /// Compares the properties of one block present in both diagrams by property name.
        /// One-sided properties become Added or Removed entries labelled with their caption. Shared
        /// properties get a Type entry and a Value entry.
        /// </summary>
        private static void CompareBlockProperties(List<DiffItem> items, string diagramName, string blockId, Dictionary<string, BlockPropertySnapshot> leftProperties, Dictionary<string, BlockPropertySnapshot> rightProperties, ProjectCompareOptions options)
        {
            SortedSet<string> names = new SortedSet<string>(leftProperties.Keys, StringComparer.OrdinalIgnoreCase);
            names.UnionWith(rightProperties.Keys);

            foreach (string name in names)
            {
                bool leftExists = leftProperties.ContainsKey(name);
                bool rightExists = rightProperties.ContainsKey(name);

                if (!leftExists)
                {
                    string caption = GetPropertyTitle(rightProperties[name]);
                    items.Add(new DiffItem
                    {
                        Kind = DiffKind.Added,
                        Category = Resources.CompareVersionsCategoryBlockProperties,
                        Diagram = diagramName,
                        Item = blockId,
                        Property = caption,
                        LeftValue = "",
                        RightValue = DescribeProperty(rightProperties[name]),
                        Message = Resources.CompareVersionsBlockPropertyOnlyInSecond
                    });
                    continue;
                }

                if (!rightExists)
                {
                    string caption = GetPropertyTitle(leftProperties[name]);
                    items.Add(new DiffItem
                    {
                        Kind = DiffKind.Removed,
                        Category = Resources.CompareVersionsCategoryBlockProperties,
                        Diagram = diagramName,
                        Item = blockId,
                        Property = caption,
                        LeftValue = DescribeProperty(leftProperties[name]),
                        RightValue = "",
                        Message = Resources.CompareVersionsBlockPropertyOnlyInFirst
                    });
                    continue;
                }

                BlockPropertySnapshot left = leftProperties[name];
                BlockPropertySnapshot right = rightProperties[name];
                // Prefers the left caption and falls back to the right one, so a caption removed
                // on one side still labels the entry.
                string propertyCaption = GetPropertyTitle(left, right);

                CompareValue(items, Resources.CompareVersionsCategoryBlockProperties, diagramName, blockId + "." + name + ".Type", left.Type, right.Type, options);
                // Only the value entry carries the caption in Property. The type entry keeps just
                // the dotted item name.
                CompareValue(items, Resources.CompareVersionsCategoryBlockProperties, diagramName, blockId + "." + name, left.Value, right.Value, options, false, propertyCaption);
            }
        }

        /// <summary>
        /// Compares connections by key. Because the key holds both endpoints and both connector
        /// names, moving a connection to another connector shows up as one Removed and one Added
        /// entry. Only the arrow symbols can show up as Changed.
        /// </summary>
        private static void CompareConnectionsInternal(List<DiffItem> items, string diagramName, Dictionary<string, ConnectionSnapshot> leftConnections, Dictionary<string, ConnectionSnapshot> rightConnections, ProjectCompareOptions options)
        {
            SortedSet<string> keys = new SortedSet<string>(leftConnections.Keys, StringComparer.OrdinalIgnoreCase);
            keys.UnionWith(rightConnections.Keys);

            foreach (string key in keys)
            {
                bool leftExists = leftConnections.ContainsKey(key);
                bool rightExists = rightConnections.ContainsKey(key);

                if (!leftExists)
                {
                    // The description is used for both Item and RightValue, so the entry is
                    // readable without the raw key.
                    items.Add(new DiffItem { Kind = DiffKind.Added, Category = Resources.CompareVersionsCategoryConnections, Diagram = diagramName, Item = DescribeConnection(rightConnections[key]), LeftValue = "", RightValue = DescribeConnection(rightConnections[key]), Message = Resources.CompareVersionsConnectionOnlyInSecond });
                    continue;
                }

                if (!rightExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Removed, Category = Resources.CompareVersionsCategoryConnections, Diagram = diagramName, Item = DescribeConnection(leftConnections[key]), LeftValue = DescribeConnection(leftConnections[key]), RightValue = "", Message = Resources.CompareVersionsConnectionOnlyInFirst });
                    continue;
                }

                ConnectionSnapshot left = leftConnections[key];
                ConnectionSnapshot right = rightConnections[key];

                CompareValue(items, Resources.CompareVersionsCategoryConnections, diagramName, key + ".SourceArrowSymbol", left.SourceArrowSymbol, right.SourceArrowSymbol, options);
                CompareValue(items, Resources.CompareVersionsCategoryConnections, diagramName, key + ".SinkArrowSymbol", left.SinkArrowSymbol, right.SinkArrowSymbol, options);
            }
        }

        /// <summary>
        /// Compares files and links outside the diagrams by identity key. It also adds a count
        /// entry, compares shared items field by field and adds one-sided items as Added or
        /// Removed.
        /// </summary>
        private static void CompareExternalItems(List<DiffItem> items, List<ExternalItemSnapshot> leftItems, List<ExternalItemSnapshot> rightItems, ProjectCompareOptions options)
        {
            // Counts are taken from the raw lists, so items with the same key each count. The
            // count entry may therefore differ even when the keyed entries below all match.
            CompareValue(items, Resources.CompareVersionsCategoryExternalItems, "", Resources.CompareVersionsCountExternalItems, leftItems.Count.ToString(CultureInfo.InvariantCulture), rightItems.Count.ToString(CultureInfo.InvariantCulture), options);

            // Grouping before ToDictionary avoids an exception on duplicate keys. The first item
            // of each group is kept.
            Dictionary<string, ExternalItemSnapshot> leftMap = leftItems.GroupBy(i => i.IdentityKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ExternalItemSnapshot> rightMap = rightItems.GroupBy(i => i.IdentityKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            SortedSet<string> keys = new SortedSet<string>(leftMap.Keys, StringComparer.OrdinalIgnoreCase);
            keys.UnionWith(rightMap.Keys);

            foreach (string key in keys)
            {
                bool leftExists = leftMap.ContainsKey(key);
                bool rightExists = rightMap.ContainsKey(key);

                if (!leftExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Added, Category = Resources.CompareVersionsCategoryExternalItems, Item = rightMap[key].DisplayName, LeftValue = "", RightValue = DescribeExternalItem(rightMap[key]), Message = Resources.CompareVersionsExternalItemOnlyInSecond });
                    continue;
                }

                if (!rightExists)
                {
                    items.Add(new DiffItem { Kind = DiffKind.Removed, Category = Resources.CompareVersionsCategoryExternalItems, Item = leftMap[key].DisplayName, LeftValue = DescribeExternalItem(leftMap[key]), RightValue = "", Message = Resources.CompareVersionsExternalItemOnlyInFirst });
                    continue;
                }

                ExternalItemSnapshot left = leftMap[key];
                ExternalItemSnapshot right = rightMap[key];

                // Shared items are labelled with the left display name and carry no diagram name.
                CompareValue(items, Resources.CompareVersionsCategoryExternalItems, "", left.DisplayName + ".Category", left.Category, right.Category, options);
                CompareValue(items, Resources.CompareVersionsCategoryExternalItems, "", left.DisplayName + ".Path", left.PathValue, right.PathValue, options);
                CompareValue(items, Resources.CompareVersionsCategoryExternalItems, "", left.DisplayName + ".Url", left.Url, right.Url, options);
                // Exists is compared as the "True" or "False" text of the bool, taken when each
                // project was loaded.
                CompareValue(items, Resources.CompareVersionsCategoryExternalItems, "", left.DisplayName + ".Exists", left.Exists.ToString(), right.Exists.ToString(), options);
            }
        }

        /// <summary>
        /// Compares two flat name-to-value maps over the union of their names. A name present on
        /// one side only is compared against an empty string and gives a Changed entry, or an Equal
        /// one when IgnoreEmptyDifferences is set and the other value is empty-like.
        /// </summary>
        private static void CompareNamedValues(List<DiffItem> items, string category, string diagramName, Dictionary<string, string> leftValues, Dictionary<string, string> rightValues, ProjectCompareOptions options)
        {
            SortedSet<string> names = new SortedSet<string>(leftValues.Keys, StringComparer.OrdinalIgnoreCase);
            names.UnionWith(rightValues.Keys);

            foreach (string name in names)
            {
                string left = leftValues.ContainsKey(name) ? leftValues[name] : "";
                string right = rightValues.ContainsKey(name) ? rightValues[name] : "";
                CompareValue(items, category, diagramName, name, left, right, options);
            }
        }

        /// <summary>
        /// Adds exactly one entry per call, including entries for equal values. A Warning flag
        /// overrides the kind, but the message still depends on equality, so a warning with
        /// identical values reads as equal. Nulls become empty strings first, so entries never hold
        /// null values.
        /// </summary>
        private static void CompareValue(List<DiffItem> items, string category, string diagramName, string itemName, string leftValue, string rightValue, ProjectCompareOptions options, bool isWarning = false, string propertyName = "")
        {
            leftValue = leftValue ?? "";
            rightValue = rightValue ?? "";

            bool equal = AreValuesEqual(leftValue, rightValue, options.IgnoreEmptyDifferences);
            // For example, with IgnoreEmptyDifferences set, "" against "''" is Equal, while "1"
            // against "2" is Changed.
            DiffKind kind = isWarning ? DiffKind.Warning : (equal ? DiffKind.Equal : DiffKind.Changed);
            items.Add(new DiffItem
            {
                Kind = kind,
                Category = category,
                Diagram = diagramName,
                Item = itemName,
                Property = propertyName,
                LeftValue = leftValue,
                RightValue = rightValue,
                Message = equal ? Resources.CompareVersionsValuesEqual : Resources.CompareVersionsDifferencesFound
            });
        }

        /// <summary>
        /// Values are equal when they match exactly with ordinal, case-sensitive comparison. With
        /// ignoreEmpty set, two empty-like values are also equal even when their text differs. "a"
        /// and "A" are never equal.
        /// </summary>
        private static bool AreValuesEqual(string leftValue, string rightValue, bool ignoreEmpty)
        {
            if (string.Equals(leftValue ?? "", rightValue ?? "", StringComparison.Ordinal))
                return true;

            if (!ignoreEmpty)
                return false;

            return IsEmptyLike(leftValue) && IsEmptyLike(rightValue);
        }

        /// <summary>
        /// Treats null, whitespace-only text and a bare pair of double or single quotes, after
        /// trimming, as empty. So "  ''  " is empty-like but "' '" is not.
        /// </summary>
        private static bool IsEmptyLike(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;

            string normalized = value.Trim();
            return normalized == "\"\"" || normalized == "''";
        }

        /// <summary>
        /// Formats with the invariant culture so the summary text is the same on every machine.
        /// </summary>
        private static string DescribeVariable(VariableSnapshot variable)
        {
            return string.Format(CultureInfo.InvariantCulture, "Type={0}; DefaultValue={1}; Value={2}", variable.Type, variable.DefaultValue, variable.Value);
        }

        /// <summary>
        /// Summary used for blocks present on one side only. Empty fields show as nothing after the
        /// equals sign.
        /// </summary>
        private static string DescribeBlock(BlockSnapshot block)
        {
            return string.Format(CultureInfo.InvariantCulture, "InternalName={0}; DisplayName={1}; Version={2}", block.InternalName, block.DisplayName, block.Version);
        }

        /// <summary>
        /// Summary used for block properties present on one side only.
        /// </summary>
        private static string DescribeProperty(BlockPropertySnapshot property)
        {
            return string.Format(CultureInfo.InvariantCulture, "Type={0}; Value={1}", property.Type, property.Value);
        }

        /// <summary>
        /// Returns the caption, then the name, then an empty string for a null property.
        /// </summary>
        private static string GetPropertyTitle(BlockPropertySnapshot property)
        {
            if (property == null)
                return "";
            if (property.Caption.IsNotEmpty())
                return property.Caption;
            return property.Name ?? "";
        }

        /// <summary>
        /// Used when the property exists on both sides, so either caption can label the value
        /// entry.
        /// </summary>
        private static string GetPropertyTitle(BlockPropertySnapshot left, BlockPropertySnapshot right)
        {
            string leftTitle = GetPropertyTitle(left);
            if (leftTitle.IsNotEmpty())
                return leftTitle;

            return GetPropertyTitle(right);
        }

        /// <summary>
        /// Uses the block titles set by ResolveConnectionNames, or the raw IDs when a title is
        /// empty. Connector names are not part of the text, so two connections between the same two
        /// blocks on different connectors read the same.
        /// </summary>
        private static string DescribeConnection(ConnectionSnapshot connection)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} -> {1}",
                connection.SourceBlockName.IsNotEmpty() ? connection.SourceBlockName : connection.SourceId,
                connection.SinkBlockName.IsNotEmpty() ? connection.SinkBlockName : connection.SinkId);
        }

        /// <summary>
        /// Picks the first non-empty of display, friendly and internal name, falling back to the
        /// ID, which is never empty for stored blocks.
        /// </summary>
        private static string GetBlockTitle(BlockSnapshot block)
        {
            if (block == null)
                return "";
            if (block.DisplayName.IsNotEmpty())
                return block.DisplayName;
            if (block.FriendlyName.IsNotEmpty())
                return block.FriendlyName;
            if (block.InternalName.IsNotEmpty())
                return block.InternalName;
            return block.Id;
        }

        /// <summary>
        /// Summary used for external items present on one side only.
        /// </summary>
        private static string DescribeExternalItem(ExternalItemSnapshot item)
        {
            return string.Format(CultureInfo.InvariantCulture, "Category={0}; Path={1}; Url={2}", item.Category, item.PathValue, item.Url);
        }

        /// <summary>
        /// Strings are returned as they are. Primitives and decimal use the invariant culture, so
        /// 1.5 always becomes "1.5". Any other object becomes JSON, which compares nested values as
        /// text. If serialization throws, ToString is used instead.
        /// </summary>
        private static string SerializeValue(object value)
        {
            if (value == null)
                return "";
            if (value is string)
                return value as string;

            Type valueType = value.GetType();
            if (valueType.IsPrimitive || value is decimal)
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

            try
            {
                return JsonConvert.SerializeObject(value);
            }
            catch
            {
                return value.ToString() ?? "";
            }
        }

        /// <summary>
        /// Joins source ID, source connector, sink ID and sink connector with "|". For example,
        /// endpoints A:out and B:in give "A|out|B|in". The same endpoints listed in reverse give a
        /// different key.
        /// </summary>
        private static string BuildConnectionKey(ConnectionSnapshot snapshot)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2}|{3}",
                snapshot.SourceId,
                snapshot.SourceConnectorName,
                snapshot.SinkId,
                snapshot.SinkConnectorName);
        }

        /// <summary>
        /// Returns fullPath relative to baseDirectory with backslashes. If the helper throws, the
        /// base is stripped as a case-insensitive prefix along with any leading separators. For
        /// example, C:\P and C:\P\Sub\a.x give Sub\a.x. A path outside the base is returned whole.
        /// </summary>
        private static string MakeRelativePath(string baseDirectory, string fullPath)
        {
            try
            {
                return PathNetCore.GetRelativePath(baseDirectory, fullPath).Replace("/", "\\");
            }
            catch
            {
                if ((fullPath ?? "").StartsWith(baseDirectory ?? "", StringComparison.OrdinalIgnoreCase))
                    return fullPath.Substring(baseDirectory.Length).TrimStart('\\', '/');

                return fullPath ?? "";
            }
        }

        /// <summary>
        /// Builds the matching key used for diagram pairing and external item identity by trimming,
        /// converting forward slashes to backslashes and lowercasing. For example, " Sub/Main.X "
        /// becomes "sub\main.x". Null becomes an empty string.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return (value ?? "").Trim().Replace("/", "\\").ToLowerInvariant();
        }
    }
}
