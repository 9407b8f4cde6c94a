/*
 * Loads the diagram palette from the XAML resource dictionaries in the external toolbox folder,
 * overlays per-language JSON translations, drops items tagged for a different UI language, and
 * merges in the user's MyBlocks toolboxes. UpdateToolboxList runs these steps in a fixed order:
 * load, count, translate, hide, merge, then raise NeedUpdateToolbox. The constructor runs the same
 * sequence. All steps read and change one shared ObservableCollection, which GetAllToolBoxes hands
 * out as is. Later lookups, cloning and CorrectToolbox search that collection by item InternalName
 * and return the first match in toolbox order.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using Languages.Properties;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using ToolboxDesigner.Core;
using static MainHelpers.Paths;

namespace DiagramDesigner.Services
{
    internal class PaletteService: IPaletteService
    {
        /// <summary>
        /// Shared by every method here. It is cleared and refilled in place rather than replaced,
        /// so views bound through GetAllToolBoxes receive the collection-change notifications.
        /// </summary>
        private ObservableCollection<ToolboxSettings> ExternalToolboxList { get; set; } = new ObservableCollection<ToolboxSettings>();

        private const string storagePath = "ExternalToolboxes";

        /// <summary>
        /// Returns the live collection, not a copy, so callers see later reloads and MyBlocks
        /// insertions.
        /// </summary>
        public ObservableCollection<ToolboxSettings> GetAllToolBoxes()
        {
            return ExternalToolboxList;
        }

        /// <summary>
        /// Raised at the end of UpdateToolboxList. The first raise happens inside the constructor,
        /// before any handler can have been attached.
        /// </summary>
        public event EventHandler NeedUpdateToolbox;

        /// <summary>
        /// Builds the palette at once, so the file system is scanned while the service is being
        /// created.
        /// </summary>
        public PaletteService()
        {
            UpdateToolboxList();
        }
        /// <summary>
        /// Holds whatever the last language pass in TranslateToolbox assigned. If the file for the
        /// last language in that pass is missing, it ends up null, and TranslateToolboxItemSettings
        /// and IsOriginalDisplayName then do nothing.
        /// </summary>
        private List<ToolboxSettings> TranslatedToolboxList { get; set; } = null;

        /// <summary>
        /// Collects the display names from every translation file loaded. It is never cleared, so a
        /// second UpdateToolboxList only adds to it.
        /// </summary>
        public List<string> DisplayNames { get; set;} = new List<string>();

        /// <summary>
        /// Read only by CorrectToolbox, where it decides whether a repaired item also gets
        /// translated texts.
        /// </summary>
        public bool EnableTranslate { get; set; } = false;

        /// <summary>
        /// Applies translations in sequence, putting the current UI language last. Its texts are
        /// applied last and win, and its list is the one left in TranslatedToolboxList. Each
        /// language is wrapped in its own try, so a bad or missing file skips only that language.
        /// </summary>
        private void TranslateToolbox()
        {            
            try
            {
                List<string> lNames = new List<string>();
                // Example: for culture "en", the inserts below give the order pt, ru, en. For any
                // other culture, only that culture's own code is tried.
                string currentLanguage = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                lNames.Add(currentLanguage);

                if (currentLanguage == "ru")
                {
                    lNames.Insert(0, "en");
                    lNames.Insert(0, "pt");
                }

                if (currentLanguage == "en")
                {
                    lNames.Insert(0, "ru");
                    lNames.Insert(0, "pt");
                }

                if (currentLanguage == "pt")
                {
                    lNames.Insert(0, "en");
                    lNames.Insert(0, "ru");
                }

                // Each pass overwrites texts from the previous pass. Items or properties missing
                // from a later file keep the earlier language's text.
                foreach (var languageName in lNames)
                {
                    try
                    {
                        // Assigned even when the result is null, so a missing file for the final
                        // language clears the translations loaded before it.
                        TranslatedToolboxList = GetTranslatedToolbox(languageName);

                        // DisplayNames is filled before Translate runs, so it holds the translated
                        // names themselves. IsOriginalDisplayName compares against these names.
                        if (TranslatedToolboxList != null)
                        {
                            foreach (var toolbox in TranslatedToolboxList)
                            {
                                foreach (var item in toolbox.ItemsSettings)
                                {
                                    if(!DisplayNames.Contains(item.DisplayName)) 
                                        DisplayNames.Add( item.DisplayName );
                                }
                            }

                            Translate();
                        }

                        // When either of these Paths flags is set, the list as it stands after
                        // this pass is written back as Toolboxes-<lang>.json. That file name
                        // matches the search pattern in GetTranslatedToolbox. The write happens
                        // even when no translation file was found.
                        if (MainHelpers.Paths.IsLorrotix || MainHelpers.Paths.IsGalsatec)
                        {
                            string text = JsonConvert.SerializeObject(ExternalToolboxList, Newtonsoft.Json.Formatting.Indented);
                            string translatedToolboxFilePath = GetTranslatedToolboxFullPath(languageName);
                            File.WriteAllText(translatedToolboxFilePath, text, System.Text.Encoding.UTF8);
                        }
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
        /// Builds the path inside PathExternalToolboxes, for example Toolboxes-en.json for "en".
        /// </summary>
        private string GetTranslatedToolboxFullPath(string languageName)
        {
            string translatedToolboxFileName = GetTranslatedToolboxFileName(languageName);
            string translatedToolboxFilePath = Path.Combine(PathExternalToolboxes, translatedToolboxFileName);
            return translatedToolboxFilePath;
        }

        private string GetTranslatedToolboxFileName(string languageName)
        {
            return $"Toolboxes-{languageName}.json";
        }

        /// <summary>
        /// Copies texts from TranslatedToolboxList onto matching toolboxes in ExternalToolboxList.
        /// Toolboxes are matched by Name, items by InternalName and connectors by Name; anything
        /// without a match is skipped. Layout, styles and the item set stay unchanged.
        /// </summary>
        private void Translate()
        {
            try
            {
                if (ExternalToolboxList == null || TranslatedToolboxList == null)
                    return;

                foreach(var toolbox in TranslatedToolboxList)
                {
                    // Only toolboxes already loaded from XAML are updated. A toolbox that exists
                    // only in the JSON is ignored.
                    var orignToolbox = ExternalToolboxList.FirstOrDefault(t => t.Name == toolbox.Name);

                    if (orignToolbox == null)
                        continue;

                    orignToolbox.Caption = toolbox.Caption;

                    foreach (var item in toolbox.ItemsSettings)
                    {
                        // Items are matched by InternalName rather than DisplayName, because
                        // DisplayName is one of the fields being overwritten.
                        ToolboxItemSettings orignItem = orignToolbox.ItemsSettings.FirstOrDefault(i=>i.InternalName == item.InternalName);

                        if (orignItem == null)
                            continue;

                        orignItem.DisplayName = item.DisplayName;
                        orignItem.FriendlyName = item.FriendlyName;
                        orignItem.UrlVideo = item.UrlVideo;

                        if(item.ConnectorsSettings!=null)
                        foreach (var connector in item.ConnectorsSettings)
                        {
                            var orignConnector = orignItem.ConnectorsSettings.FirstOrDefault(c=>c.Name == connector.Name);
                            if (orignConnector == null)
                                continue;

                            orignConnector.Caption = connector.Caption;
                        }

                        if (item.Properties!=null)
                        foreach (var property in item.Properties)
                        {
                            // Asterisks are removed on both sides before comparing, so a property
                            // "Speed*" in XAML matches "Speed" in the JSON and the reverse.
                            var orignProperty = orignItem.Properties.FirstOrDefault(p=>p.Name.Replace("*","") == property.Name.Replace("*",""));
                            if (orignProperty == null)
                                continue;

                            orignProperty.Caption = property.Caption;
                            orignProperty.Tooltip = property.Tooltip;
                        }
                    }
                }

            }
            catch
            { 
            }
        }

        /// <summary>
        /// Applies the same item-level copy as Translate to a single item. It looks the item up by
        /// InternalName across all translated toolboxes and uses the first hit. It changes the
        /// object the caller passed in and does nothing when no translation is loaded or no entry
        /// matches.
        /// </summary>
        public void TranslateToolboxItemSettings(ref ToolboxItemSettings orignItem)
        {
            try
            {
                if (ExternalToolboxList == null || TranslatedToolboxList == null)
                    return;

                string internalName = orignItem.InternalName;

                // The flattening keeps toolbox order, so if the same InternalName appears in two
                // toolboxes, the earlier toolbox's texts are used.
                var item = TranslatedToolboxList.SelectMany(toolboxes => toolboxes.ItemsSettings, (toolboxes, item) => item).FirstOrDefault(item => item.InternalName == internalName);

                if (item == null)
                    return;

                orignItem.DisplayName = item.DisplayName;
                orignItem.FriendlyName = item.FriendlyName;
                orignItem.UrlVideo = item.UrlVideo;

                if (item.ConnectorsSettings != null)
                    foreach (var connector in item.ConnectorsSettings)
                    {
                        var orignConnector = orignItem.ConnectorsSettings.FirstOrDefault(c => c.Name == connector.Name);
                        if (orignConnector == null)
                            continue;
                        orignConnector.Caption = connector.Caption;
                    }

                if (item.Properties != null)
                    foreach (var property in item.Properties)
                    {
                        var orignProperty = orignItem.Properties.FirstOrDefault(p=> p.Name.Replace("*", "") == property.Name.Replace("*", ""));
                        if (orignProperty == null)
                            continue;

                        orignProperty.Caption = property.Caption;
                        orignProperty.Tooltip = property.Tooltip;
                    }

            }
            catch { }
        }

        /// <summary>
        /// Returns true only when translations are loaded and the name appears in a language file.
        /// A user-typed name that matches no translation returns false.
        /// </summary>
        public bool IsOriginalDisplayName(string displayName)
        {
            try
            {
                if (ExternalToolboxList == null || TranslatedToolboxList == null)
                    return false;

                return DisplayNames.Contains(displayName);
            }
            catch { return false; }
        }

        /// <summary>
        /// Takes the first top-level file whose name ends in "-&lt;lang&gt;.json" and deserializes
        /// it as a list of ToolboxSettings. It returns null when there is none. If the directory is
        /// missing, GetFiles throws, and the per-language catch in the caller handles it.
        /// </summary>
        private List<ToolboxSettings> GetTranslatedToolbox(string languageName)
        {
            DirectoryInfo rootStorage = new DirectoryInfo(PathExternalToolboxes);
            FileInfo[] xamlFilesFileInfo = rootStorage.GetFiles("*-" + languageName + ".json", SearchOption.TopDirectoryOnly);

            var translatedFile = xamlFilesFileInfo.FirstOrDefault();

            if (translatedFile == null || !translatedFile.Exists)
                return null;

            string text = File.ReadAllText(translatedFile.FullName);

            var translatedToolbox = JsonConvert.DeserializeObject<List<ToolboxSettings>>(text);

            return translatedToolbox;
        }


        /// <summary>
        /// The order matters. Translation has to see the full list before HideLanguageBlocks
        /// removes items, and MyBlocks is merged last so its toolboxes are neither translated nor
        /// filtered. The event is raised only after all of this.
        /// </summary>
        public void UpdateToolboxList()
        {
            ExternalToolboxList.Clear();
            GetToolboxList().ForEach(tb => ExternalToolboxList.Add(tb));

            GetCountBlocks();
            TranslateToolbox();
            HideLanguageBlocks();
            UpdateMyBlocks("");

            NeedUpdateToolbox?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Logs the total item count straight after loading. This number still includes the items
        /// that HideLanguageBlocks removes afterwards.
        /// </summary>
        void GetCountBlocks()
        {
            int countBlocks = 0;
            for (int i = 0; i < ExternalToolboxList.Count; i++)
            {
                countBlocks += ExternalToolboxList[i].ItemsSettings.Count;
            }
            App.cLog.Log($"{"Count blocks"}: {countBlocks}");
        }

        /// <summary>
        /// Removes an item whose Language tag, lowercased and trimmed, differs from the code of the
        /// active UI language flag. Items with no tag are kept, and so is everything when none of
        /// the three flags is set. Example: with IsEnglish set, a tag of "RUS " becomes "rus",
        /// which is not "eng", so the item is removed.
        /// </summary>
        void HideLanguageBlocks()
        {            
            for (int i = 0; i < ExternalToolboxList.Count; i++)
            {
                var toolbox = ExternalToolboxList[i];

                for (int j = 0; j < toolbox.ItemsSettings.Count; j++)
                {
                    var item = toolbox.ItemsSettings[j];

                    if (item.Language.IsNotEmpty())
                    {
                        string language = item.Language.ToLower().Trim();

                        if (language.IsEmpty())
                            continue;

                        if (MainHelpers.Paths.IsRussian)
                        {
                            if (language != "rus")
                            {
                                // The index is stepped back after RemoveAt so that the element
                                // which moved into slot j is checked too.
                                toolbox.ItemsSettings.RemoveAt(j);
                                j--;
                                continue;
                            }
                        }

                        if (MainHelpers.Paths.IsEnglish)
                        {
                            if (language != "eng")
                            {
                                toolbox.ItemsSettings.RemoveAt(j);
                                j--;
                                continue;
                            }

                        }

                        if (MainHelpers.Paths.IsPortuguese)
                        {
                            if (language != "prt")
                            {
                                toolbox.ItemsSettings.RemoveAt(j);
                                j--;
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With an empty argument, every MyBlocks file found on disk is merged. Otherwise only the
        /// given file is merged, which refreshes that one toolbox. When nothing is found, a new
        /// MyBlocks file is created from an embedded template, so the palette always gets at least
        /// one.
        /// </summary>
        public void UpdateMyBlocks(string fileMyBlocks)
        {
            /*Поиск MyBlocks*/
            /*----------------------------------------------------------*/
            try
            {
                List<string> filesMyBlocks = new List<string>();
                if(fileMyBlocks.IsEmpty())
                {
                    string[] files = GetFilesMyBlocks();
                    filesMyBlocks.AddRange(files);
                }                
                else
                {
                    filesMyBlocks.Add( fileMyBlocks );
                }

                //Если их нет - сгенерировать
                if (filesMyBlocks.Count == 0)
                {
                    // The timestamp-based name keeps generated files from overwriting each other
                    // in PathMyBlocks.
                    string fileMyBlocksOrigin = Path.Combine(MainHelpers.Paths.PathMyBlocks, $"MyBlocks{ClassSystem.ToHex( DateTime.Now.Ticks) }.xaml");
                    Assembly exAssembly = Assembly.GetExecutingAssembly();
                    string resourceMyBlocksTemplate = @"DiagramDesigner.Resources.MyBlocksTemplate.xaml";
                    using (Stream stream = exAssembly.GetManifestResourceStream(resourceMyBlocksTemplate))
                    using (StreamReader textStreamReader = new StreamReader(stream))
                    {
                        string original = textStreamReader.ReadToEnd();
                        if(DiagramDesigner.Infrastructure.Settings.Instance.Language == "ru-RU")
                            original = original.Replace("[[NAME]]", "Мои блоки");
                        else
                            original = original.Replace("[[NAME]]", "My Blocks");

                        // The GUID is written as 32 lowercase hex digits without hyphens. A new
                        // one is created for each generated file.
                        original = original.Replace("[[GUID]]", Guid.NewGuid().ToString().Replace("-", "").ToLower());
                        File.WriteAllText(fileMyBlocksOrigin, original);
                        filesMyBlocks.Add(fileMyBlocksOrigin);
                    }
                }

                /*Объединение MyBlocks*/
                /*----------------------------------------------------------*/
                var asGenerated = ExternalToolboxList.FirstOrDefault(tb => tb.Name == "MyBlocks");
                // Decided once, before the loop. If no toolbox is named "MyBlocks", every loaded
                // MyBlocks toolbox is inserted at the front in file order. Otherwise existing
                // entries are replaced in place.
                bool IsAdd = (asGenerated == null);
                int indexMyBlocks = 0;
                foreach (var fileMyBlock in filesMyBlocks)
                {
                    try
                    {
                        var mbs = GetToolboxesSettings(new FileInfo(fileMyBlock), true);
                        foreach (var mb in mbs)
                        {
                            if (mb.Caption.IsEmpty())
                            {
                                mb.Caption = Resources.MyBlocksCaption;
                            }
                            if (IsAdd)
                            {
                                ExternalToolboxList.Insert(indexMyBlocks, mb);
                                indexMyBlocks++;
                                continue;
                            }

                            // Replacement matches on the FileName stamped by GetToolboxesSettings,
                            // so only toolboxes loaded earlier from this same path are swapped. A
                            // toolbox from a new file is not added in this branch.
                            for (int i = 0; i < ExternalToolboxList.Count; i++)
                            {
                                if (ExternalToolboxList[i].FileName == fileMyBlock)
                                {
                                    ExternalToolboxList[i] = mb;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.MainModel?.AddLogError(string.Format(Resources.ErrorLoadMyBlocks, Path.GetFileName(fileMyBlock), ex.Message));
                        // A file that failed to load gets the .bad extension. Since the scan only
                        // picks up *.xaml files, it is left out from the next scan on. A null
                        // result from GetToolboxesSettings also ends up here, because the foreach
                        // throws on it.
                        try
                        {
                            string xaml = Path.ChangeExtension(fileMyBlock, ".bad");
                            File.Move(fileMyBlock, xaml);
                        }
                        catch { }


                    }
                }
                /*----------------------------------------------------------*/
            }
            catch { }
        }

        /// <summary>
        /// Collects candidate MyBlocks files in a fixed order: the directories from the
        /// local-packages setting, then PathPackages, then PathMyBlocks. Each source has its own
        /// try, so one unreadable folder does not stop the others.
        /// </summary>
        private string[] GetFilesMyBlocks()
        {
            List<string> files = new List<string>();

            try
            {
                // The setting holds one directory per line. Blank lines are dropped because of
                // RemoveEmptyEntries.
                string[] dirs = DiagramDesigner.Infrastructure.Settings.Instance.DirectoriesLocalPackages.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var dir in dirs)
                {
                    try
                    {
                        string[] ff = Directory.GetFiles(dir, "*.xaml", SearchOption.AllDirectories);
                        files.AddRange(ff);
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                //Поиск MyBlocks в папке Пакеты
                string[] ffPackages = Directory.GetFiles(MainHelpers.Paths.PathPackages, "*.xaml", SearchOption.AllDirectories);
                files.AddRange(ffPackages);
            }
            catch { }

            try
            {
                //Поиск MyBlocks в папке MyBlocks
                string[] ffMyBlocks = Directory.GetFiles(MainHelpers.Paths.PathMyBlocks, "*.xaml", SearchOption.AllDirectories);
                files.AddRange(ffMyBlocks);
            }
            catch { }

            //Необходимо удалить дубликаты (одинаковые файлы в других скопленных папках)
            try
            {
                // Duplicates are found by file name alone, ignoring case and folder, and the first
                // occurrence is kept. Example: "pkg\A.xaml" followed by "MyBlocks\a.XAML" keeps
                // only the package copy.
                for (int i = 0; i < files.Count; i++)
                {
                    string oneFile = files[i];
                    for (int j = i + 1; j < files.Count; j++)
                    {
                        string twoFile = files[j];
                        if (Path.GetFileName(oneFile).ToLower() == Path.GetFileName(twoFile).ToLower() )
                        {
                            files.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }
            catch { }

            return files.ToArray();
        }

        /// <summary>
        /// Flattens the toolboxes of every top-level .xaml file in the storage folder. A null
        /// result, such as a file with no ToolboxSettings, counts as an empty list.
        /// </summary>
        private List<ToolboxSettings> GetToolboxList()
        {
            var toolboxes = GetExternalXamlFromStorage()
                .SelectMany(file => (GetToolboxesSettings(file, false) ?? new List<ToolboxSettings>()))
                .ToList();
            return toolboxes;
        }

        private FileInfo[] GetExternalXamlFromStorage()
        {
            DirectoryInfo rootStorage = new DirectoryInfo(PathExternalToolboxes);
            FileInfo[] xamlFilesFileInfo = rootStorage.GetFiles("*.xaml", SearchOption.TopDirectoryOnly);

            return xamlFilesFileInfo;
        }
        /// <summary>
        /// Parses the file twice: once as a WPF ResourceDictionary to get the ToolboxSettings
        /// objects, and once as plain XML to get their order in the document. The objects are then
        /// returned in that document order.
        /// </summary>
        private List<ToolboxSettings> GetToolboxesSettings(FileInfo xamlFileInfo, bool isMyBlocks)
        {
            List<ToolboxSettings> items = new List<ToolboxSettings>();
            ResourceDictionary newResources = AddResources(xamlFileInfo);
            // The two callers get different results for an unparsable file: null for MyBlocks,
            // which makes UpdateMyBlocks treat it as bad, and an empty list for palette files,
            // which are simply skipped.
            if (newResources == null && isMyBlocks)
                return null;
            if (newResources == null)
                return new List<ToolboxSettings>();

            var toolboxesResources = GetToolboxesSettings(newResources);
            // Null is also returned when the file parses but has no ToolboxSettings entry.
            if (!toolboxesResources.Any())
                return null;
            var doc = XElement.Load(xamlFileInfo.FullName);
            // Only top-level elements whose local name contains "ToolboxSettings" are read. Their
            // Name attributes give the order in which the parsed objects are returned.
            var toolboxesSettingsXaml = doc.Elements().Where(e => e.Name.LocalName.Contains("ToolboxSettings")).Select(e => e.Attribute("Name").Value).ToList();
            var values = toolboxesResources.Select(d => d.Value).Cast<ToolboxSettings>().ToList();
            toolboxesSettingsXaml.ForEach(n =>
            {
                var el = values.FirstOrDefault(v => v.Name == n);
                if (el != null) items.Add(el);
            });
            foreach (var toolboxSettings in items)
            {
                toolboxSettings.FileName = xamlFileInfo.FullName;
            }

            // Any toolbox named "DerivedBlocks" is removed from the result, whichever file it
            // comes from.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Name == "DerivedBlocks")
                {
                    items.RemoveAt(i);
                    i--;
                }
            }

            return items;
        }

        /// <summary>
        /// Renames old style and brush keys inside a XAML file. The file is rewritten only when it
        /// contains the "RobotBlocksRectangle" marker, and any I/O error is ignored.
        /// </summary>
        private void RepairPathStyle(FileInfo xamlFileInfo)
        {
            try
            {
                string text = File.ReadAllText(xamlFileInfo.FullName, Encoding.UTF8);
                if (text.Contains("RobotBlocksRectangle"))
                {
                    text = text.Replace("RobotBlockItemBrush", "DarkGrayItemBrush");
                    text = text.Replace("RobotBlocksItemStrokeWhiteBackgroundItemStyle", "MyBlockItemStrokeWhiteBackgroundItemStyle");
                    text = text.Replace("RobotBlocksRectangle", "MyBlockRectangle");
                    text = text.Replace("RobotBlocksRectangle_DragThumb", "MyBlockRectangle_DragThumb");

                    File.WriteAllText(xamlFileInfo.FullName, text, Encoding.UTF8);
                }
            }
            catch { }
        }
        /// <summary>
        /// Keeps only the dictionary entries whose value is a ToolboxSettings. Brushes, styles and
        /// other resources in the same dictionary are left out.
        /// </summary>
        private List<DictionaryEntry> GetToolboxesSettings(ResourceDictionary newResources)
        {
            List<DictionaryEntry > toolboxesResources = new List<DictionaryEntry >();
            foreach (var key in newResources)
            {
                DictionaryEntry d = new DictionaryEntry();
                if (key is DictionaryEntry)
                {
                    d = (DictionaryEntry)key;
                    if (d.Value is ToolboxSettings)
                    {
                        toolboxesResources.Add(d);
                    }
                }
            }
            return toolboxesResources;
        }

        /// <summary>
        /// Adding a ResourceDictionary
        /// </summary>
        /// <param name="xamlFileInfo">Адрес палитры</param>
        /// <returns></returns>
        private ResourceDictionary AddResources(FileInfo xamlFileInfo)
        {
            ResourceDictionary newResources = null;
            try
            {
                using (Stream xamlStream = File.OpenRead(xamlFileInfo.FullName))
                {
                    var context = new ParserContext
                    {
                        XmlSpace = "preserve"
                    };
                    // Any failure returns null, including a parse error, a file error, or a root
                    // element that is not a ResourceDictionary (the cast throws). XmlSpace
                    // "preserve" keeps whitespace in text content as written.
                    newResources = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(xamlStream, context);
                }
            }
            catch (Exception)
            {
            }

            return newResources;
        }

        /// <summary>
        /// Finds the first item with this InternalName across all toolboxes and returns a DeepClone
        /// of it, or null. The palette's own instance is not changed.
        /// </summary>
        public ToolboxItemSettings CloneItemByInternalName(string internalName)
        {
            var item = ExternalToolboxList.SelectMany(toolboxes => toolboxes.ItemsSettings, (toolboxes, item) => item).FirstOrDefault(item => item.InternalName == internalName);

            ToolboxItemSettings item_Clone = null;

            if (item!=null)
                item_Clone = item.DeepClone();

            return item_Clone;
            }

        public ToolboxItemSettings CloneItemByInternalNameRaw(string internalName)
        {
            var item = ExternalToolboxList.SelectMany(toolboxes => toolboxes.ItemsSettings, (toolboxes, item) => item).FirstOrDefault(item => item.InternalName == internalName);

            ToolboxItemSettings item_Clone = null;

            if (item != null)
                item_Clone = item.DeepCloneRaw();

            return item_Clone;
        }

        /// <summary>
        /// Returns the live palette instance itself, so any change the caller makes shows up in the
        /// palette.
        /// </summary>
        public ToolboxItemSettings GetItemByInternalName (string internalName)
        {
            var item = ExternalToolboxList.SelectMany(toolboxes => toolboxes.ItemsSettings, (toolboxes, item) => item).FirstOrDefault(item => item.InternalName == internalName);

            return item;
        }

        public void CorrectToolbox(ref ToolboxItemSettings toolbox)
        {
            try
            {
                toolbox.DirivedFrom = "";
                if (toolbox.PathStyle == null || toolbox.PathStyle_DragThumb==null)
                {
                    var toolbox_Clone = CloneItemByInternalNameRaw(toolbox.InternalName);
                    // The fallback applies when there is no palette item with this InternalName,
                    // or when that item lacks either path style itself.
                    if(toolbox_Clone == null || toolbox_Clone.PathStyle == null || toolbox_Clone.PathStyle_DragThumb == null)
                    {
                        toolbox_Clone = CloneItemByInternalNameRaw("ToDoBlock");

                        if (toolbox_Clone == null)
                            return;

                        toolbox.PathStyle = toolbox_Clone.PathStyle;
                        toolbox.PathStyle_DragThumb = toolbox_Clone.PathStyle_DragThumb;
                        toolbox.NoDelete = toolbox_Clone.NoDelete;
                        toolbox.NoResize = toolbox_Clone.NoResize;
                        toolbox.Invisible = toolbox_Clone.Invisible;
                        toolbox.Proportional = toolbox_Clone.Proportional;
                        toolbox.TextColor = toolbox_Clone.TextColor;
                        toolbox.MouseOverColor = toolbox_Clone.MouseOverColor;
                        toolbox.MouseOverFill = toolbox_Clone.MouseOverFill;

                        return;
                    }    

                    // Translation is applied before the visual fields are copied. Texts come from
                    // the translation files, and styles and images come from the palette clone.
                    if (EnableTranslate)
                        TranslateToolboxItemSettings(ref toolbox);

                        toolbox.UrlVideo = toolbox_Clone.UrlVideo;
                    toolbox.PathStyle = toolbox_Clone.PathStyle;
                    toolbox.PathStyle_DragThumb = toolbox_Clone.PathStyle_DragThumb;
                    toolbox.NoDelete = toolbox_Clone.NoDelete;
                    toolbox.NoResize = toolbox_Clone.NoResize;
                    toolbox.Invisible = toolbox_Clone.Invisible;
                    toolbox.Proportional = toolbox_Clone.Proportional;
                    toolbox.TextColor = toolbox_Clone.TextColor;
                    toolbox.PathToToolboxImage = toolbox_Clone.PathToToolboxImage;
                    toolbox.PathToImage = toolbox_Clone.PathToImage;
                    toolbox.MouseOverColor = toolbox_Clone.MouseOverColor;
                    toolbox.MouseOverFill = toolbox_Clone.MouseOverFill;
                    toolbox.ImageType = toolbox_Clone.ImageType;

                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns the Name of the first toolbox containing the item, or an empty string when no
        /// toolbox has it.
        /// </summary>
        public string GetNamePallete(string internalName)
        {
            foreach (ToolboxSettings toolboxSettings in ExternalToolboxList)
            {
                foreach (ToolboxItemSettings item in toolboxSettings.ItemsSettings)
                {
                    if (item.InternalName == internalName)
                    {
                        return toolboxSettings.Name;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the FileName of that toolbox: the XAML path stamped by GetToolboxesSettings, or
        /// an empty string when the item is not found.
        /// </summary>
        public string GetFileNamePallete(string internalName)
        {
            foreach (ToolboxSettings toolboxSettings in ExternalToolboxList)
            {
                foreach (ToolboxItemSettings item in toolboxSettings.ItemsSettings)
                {
                    if (item.InternalName == internalName)
                    {
                        return toolboxSettings.FileName;
                    }
                }
            }
            return "";
        }
    }
}
