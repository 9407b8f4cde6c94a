/*
 * Builds or rebuilds a toolbox block that runs the open project's robot, inside the
 * block-definition file given by path. Processed reads that file into the Data field and fills
 * empty DefaultValue entries through CorrectDataProperties. It then looks for an earlier block
 * with the same internal name, takes its version, image paths and property types, and removes it.
 * A new item is then built with attributes, connectors, one property per robot parameter, launch
 * settings, a JSON argument list, embedded robot data, default code from an embedded resource and
 * four error-handling properties. The item is appended, the whole dictionary is written back over
 * the file, and the block name is returned, or null after logging a failure.
 */
using EditMyBlocks;
using EditMyBlocks.XAML;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Xml.Serialization;
using DiagramDesigner.ViewModels;
using DiagramDesigner.Infrastructure;
using MahApps.Metro.IconPacks;
using PowerShellHost;

namespace DiagramDesigner
{
    internal class ClassCreateRobotBlock : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Deserialized content of the block-definition file. Processed sets it before calling
        /// CorrectDataProperties, which reads it, and it is the object serialized back to disk.
        /// </summary>
        private ResourceDictionary Data = null;

        #endregion

        #region Public Classes

        /// <summary>
        /// JSON shape of one entry in the ProcessArguments property. Processed creates one per
        /// input parameter and one per output parameter, puts a $ prefix on each Name and leaves
        /// Expression and Value empty.
        /// </summary>
        public class Argument
        {
            /// <summary>
            /// Название аргумента
            /// </summary>
            [JsonProperty("Name")]
            public string Name { get; set; } = "";
            /// <summary>
            /// Направление In/Out
            /// </summary>
            [JsonProperty("Direction")]
            public string Direction { get; set; } = "In";
            /// <summary>
            /// Выражение С#, которое нужно использовать при компиляции кода в качестве аргумента
            /// </summary>
            [JsonProperty("Expression")]
            public string Expression { get; set; } = "";
            /// <summary>
            /// Значение аргумента
            /// </summary>
            [JsonProperty("Value")]
            public string Value { get; set; } = "";
        }

        #endregion

        #region Public IDisposable
        public void Dispose()
        {

        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Создание блока на основе файла RobotBlocks.xaml
        /// </summary>
        /// <param name="robotblocksfile">Путь к файлу RobotBlocks.xaml</param>
        /// <param name="project">Открытый проект DiagramDesigner</param>
        /// <returns></returns>
        internal string Processed(string robotblocksfile, ProjectViewModel project)
        {
            // Any exception from here on is logged by the outer catch and makes the method return
            // null. The caller can therefore read null as "file not updated".
            try
            {
                string pathtorobot = project.ProjectRobot.FullName;
                string robotname = Path.GetFileNameWithoutExtension(project.ProjectRobot.Name);
                // This name is the key used to find a block made earlier for the same robot, so
                // running again for that robot replaces the block instead of adding a second one.
                string internalname = "RobotBlock" + robotname.ToLetterOrDigit();
                string blockname = "Robot " + robotname;
                string pathtoimage = @"ExternalToolboxes\Image\icon_RobotBlocks.png";
                // These defaults are used only when no earlier block exists. Otherwise the lookup
                // below overwrites them with the earlier block's image paths.
                string pathtotoolboximage = @"ExternalToolboxes\Image\icon_RobotBlocks.png";

                // The display name is the project's RobotName when set; otherwise it is "Robot "
                // plus the robot file name without extension.
                if (project.Properties.RobotName.IsNotEmpty())
                {
                    blockname = project.Properties.RobotName;
                }
                
                // The whole file is read as UTF-8 and deserialized. CorrectDataProperties must run
                // after this, because it walks Data.
                Data = EditMyBlocks.Serializer.Deserialize<ResourceDictionary>(File.ReadAllText(robotblocksfile, System.Text.Encoding.UTF8));
                CorrectDataProperties();
                // Only the first ToolboxSettings entry is searched and extended. If there is none,
                // First throws and the outer catch returns null.
                var toolbox = Data.ToolboxSettings.First();

                // An explicit RobotVersion above zero wins. Otherwise the version becomes the
                // earlier block's version plus one, or stays 0 for a first block. Example: no
                // project version and an earlier block at "3" gives version 4.
                int version = 0;
                
                List<Property> old_properties = null;
                int inVersion = project.Properties.RobotVersion.ToInt();
                if (inVersion > 0) version = inVersion;
                // A failure while searching is swallowed, so the block is then built with whatever
                // version, image paths and old properties had been set by that point.
                try
                {
                    // Попробуем посмотреть, есть ли такой блок
                    for (int i = 0; i < toolbox.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings.Count; i++)
                    {
                        var toolboxitemsettings = toolbox.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings[i];
                        if (toolboxitemsettings.InternalName == internalname)
                        {
                            // Only applied when the project supplied no version, so an explicit
                            // RobotVersion is never overridden by the stored one.
                            if (version == 0) version = toolboxitemsettings.Version.ToInt() + 1;
                            pathtoimage = toolboxitemsettings.PathToImage;
                            pathtotoolboximage = toolboxitemsettings.PathToToolboxImage;
                            // Запомнить его текущие параметры и удалить
                            old_properties = toolboxitemsettings?.ToolboxItemSettingsProperties?.PropertiesCollection?.Property;

                            // The property list was already captured in old_properties before the
                            // item is removed. Breaking right after RemoveAt stops the loop from
                            // reading indexes that have just shifted down by one.
                            toolbox.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings.RemoveAt(i);
                            break;
                        }
                    }
                }
                catch { }
                
                var toolboxitemsetting = new ToolboxItemSettings();
                // ClassToolbox wraps the new settings object, so the attribute, connector and
                // naming calls below write straight into toolboxitemsetting.
                var classtoolbox = new ClassToolbox(null) { ToolboxItemSettings = toolboxitemsetting };

                var _Attributes = classtoolbox.GetAttributes();


                // The block is always 200 by 75 with the version worked out above. FriendlyName
                // takes the project description.
                _Attributes.DisplayName = blockname;
                _Attributes.FriendlyName = project.Properties.Description;
                _Attributes.Width = 200;
                _Attributes.Height = 75;
                _Attributes.Version = version;

                classtoolbox.ToolboxItemSettings.InternalName = internalname;
                classtoolbox.ToolboxItemSettings.Invisible = "False";
                classtoolbox.ToolboxItemSettings.NoDelete = "False";
                classtoolbox.ToolboxItemSettings.PathStyle = "{StaticResource MyBlockRectangle}";
                classtoolbox.ToolboxItemSettings.PathStyle_DragThumb = "{StaticResource MyBlockRectangle_DragThumb}";
                classtoolbox.ToolboxItemSettings.PathToImage = pathtoimage;
                classtoolbox.ToolboxItemSettings.PathToToolboxImage = pathtotoolboximage;
                classtoolbox.ToolboxItemSettings.ImageType = "LeftImage";
                classtoolbox.ToolboxItemSettings.Proportional = "False";
                classtoolbox.ToolboxItemSettings.TextColor = "#FF000000";

                toolboxitemsetting.ToolboxItemSettingsConnectorsSettings = new ToolboxItemSettingsConnectorsSettings();
                toolboxitemsetting.ToolboxItemSettingsConnectorsSettings.ConnectorsSettingsCollection = new ConnectorsSettingsCollection();
                toolboxitemsetting.ToolboxItemSettingsConnectorsSettings.ConnectorsSettingsCollection.ConnectorSettings = new List<ConnectorSettings>();
                classtoolbox.AddFiveConnection(); // Добавить стандартные 5 коннекторов 

                // A fresh, empty property list is made, so no earlier property carries over. Only
                // the earlier types are reused, through old_properties.
                toolboxitemsetting.ToolboxItemSettingsProperties = new ToolboxItemSettingsProperties();
                toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection = new PropertiesCollection();
                toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property = new List<EditMyBlocks.XAML.Property>();

                // Создаем список аргументов для класса GetRobot
                List<Argument> args = new List<Argument>();

                // Входные параметры
                foreach (var inparam in project.Properties.InParams)
                {
                    // Looks up the type an earlier block gave a property of the same name. The
                    // result is null when there was no earlier block or no match.
                    string itemtype = old_properties != null ? old_properties.FirstOrDefault(p => p.Name == inparam.Name)?.Type : null;
                    // A stored type takes priority over the parameter's own type. Example: a
                    // parameter of type "Logical" whose earlier property was stored as
                    // "Expression" stays an Expression. A new "Logical" parameter with no earlier
                    // match becomes Bool.
                    bool isbool = itemtype == null ? inparam.Type == "Logical" : itemtype == "Bool";
                    var rp = NewProperty(toolboxitemsetting);
                    rp.Name = inparam.Name;
                    rp.Caption = inparam.Title;
                    rp.Tooltip = inparam.Description;
                    rp.CatalogName = "Main properties";
                    rp.Type = isbool ? "Bool" : "Expression";
                    // A Bool property starts as "False". An expression starts empty, leaving the
                    // user to supply a value.
                    rp.Value = isbool ? "False" : "";
                    rp.EnumVariants = "";
                    rp.Visible = "True";
                    // DefaultValue is the two-character C# empty-string literal, the same value
                    // CorrectDataProperties puts in empty defaults.
                    rp.DefaultValue = "\"\"";

                    // Аргумент для класса GetRobot (входной параметр)
                    args.Add(new Argument { Name = "$" + inparam.Name, Direction = "In", Expression = "", Value = "" });
                }

                // Выходные параметры
                foreach (var outparam in project.Properties.OutParams)
                {
                    var rp = NewProperty(toolboxitemsetting);
                    rp.Name = outparam.Name;
                    rp.Caption = outparam.Title;
                    rp.Tooltip = outparam.Description;
                    rp.CatalogName = "Output";
                    rp.Type = "Variable";
                    // An output property is bound to a variable named after the parameter with a $
                    // prefix, matching the Name of its Argument entry.
                    rp.Value = "$" + outparam.Name;
                    rp.EnumVariants = "";
                    rp.Visible = "True";
                    rp.DefaultValue = "\"\"";

                    // Аргумент для класса GetRobot (выходной параметр)
                    args.Add(new Argument { Name = "$" + outparam.Name, Direction = "Out", Expression = "", Value = "" });
                }

                // Название процесса запускаемого робота
                var pname = NewProperty(toolboxitemsetting);
                pname.Name = "NameProcess";
                pname.Caption = Languages.Properties.Resources.NameProcessCaption;
                pname.Tooltip = Languages.Properties.Resources.NameProcessTooltip;
                pname.CatalogName = "Custom properties";
                pname.Type = "Expression";
                // The launch properties that follow share the "Custom properties" catalog, with
                // starting values of empty, "True" and "3600".
                pname.Value = "";
                pname.EnumVariants = "";
                pname.Visible = "True";
                pname.DefaultValue = "\"\"";

                // Ожидать завершения запускаемого робота
                var waitexit = NewProperty(toolboxitemsetting);
                waitexit.Name = "WaitForExit";
                waitexit.Caption = Languages.Properties.Resources.WaitForExitCaption;
                waitexit.Tooltip = Languages.Properties.Resources.WaitForExitTooltip;
                waitexit.CatalogName = "Custom properties";
                waitexit.Type = "Bool";
                waitexit.Value = "True";
                waitexit.EnumVariants = "";
                waitexit.Visible = "True";
                waitexit.DefaultValue = "\"\"";

                // Время ожидания завершения запускаемого робота
                var waittime = NewProperty(toolboxitemsetting);
                waittime.Name = "WaitTime";
                waittime.Caption = Languages.Properties.Resources.WaitTimeCaption;
                waittime.Tooltip = Languages.Properties.Resources.WaitTimeTooltip;
                waittime.CatalogName = "Custom properties";
                waittime.Type = "Expression";
                waittime.Value = "3600";
                waittime.EnumVariants = "";
                waittime.Visible = "True";
                waittime.DefaultValue = "\"\"";

                var processarguments = NewProperty(toolboxitemsetting);
                processarguments.Name = "ProcessArguments";
                processarguments.Caption = "RobotBlockProcessArguments";
                processarguments.Tooltip = "Don't change it! Arguments for starting the block";
                processarguments.CatalogName = "Custom properties";
                processarguments.Type = "Expression";

                // The arguments are serialized as a JSON array, HTML-encoded so that their double
                // quotes become entities, then wrapped in quotes to form one string expression.
                // Example: one input "A" gives a quoted, entity-encoded
                // [{"Name":"$A","Direction":"In","Expression":"","Value":""}].
                processarguments.Value = "\"" + HttpUtility.HtmlEncode(JsonConvert.SerializeObject(args.ToArray())) + "\"";
                processarguments.EnumVariants = "";
                processarguments.Visible = "True";
                processarguments.DefaultValue = "\"\"";

                // The robot file itself, turned into a string by ClassSystem.ToBase64File, is
                // embedded in the block as a quoted literal in the hidden RobotData property.
                var code = ClassSystem.ToBase64File(pathtorobot);

                var robotdata = NewProperty(toolboxitemsetting);
                robotdata.Name = "RobotData";
                robotdata.Caption = "RobotBlockRobotData";
                robotdata.Tooltip = "Don't change it! Robot data in Base64 format";
                robotdata.CatalogName = "Custom properties";
                robotdata.Type = "Expression";
                robotdata.Value = "\"" + code + "\"";
                robotdata.EnumVariants = "";
                robotdata.Visible = "False";
                robotdata.DefaultValue = "\"\"";

                var robotid = NewProperty(toolboxitemsetting);
                robotid.Name = "RobotID";
                robotid.Caption = Languages.Properties.Resources.RobotIDCaption;
                robotid.Tooltip = Languages.Properties.Resources.RobotIDTooltip;
                robotid.CatalogName = "Output";
                robotid.Type = "Variable";
                // Every block also outputs $RobotID, alongside the robot's own output parameters.
                robotid.Value = "$RobotID";
                robotid.EnumVariants = "";
                robotid.Visible = "True";
                robotid.DefaultValue = "\"\"";

                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "DiagramDesigner.Resources.defaultrobotblockcode.txt";

                // The default code for the block comes from a resource embedded in this assembly
                // and becomes the block's FullCode.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream))
                {
                    var code2 = reader.ReadToEnd();
                    classtoolbox.FullCode = code2;

                    // Новые параметры обработки ошибок
                    var ErrorLevel = NewProperty(toolboxitemsetting);
                    ErrorLevel.Name = "ErrorLevel";
                    ErrorLevel.Caption = "Уровень обработки";
                    ErrorLevel.Tooltip = "Выбор уровня обработки ошибок. Возможные значения: \"Default\" - по умолчанию; \"Ignore\" - ошибки игнорируются; \"Handle\" - ошибки обрабатываются. Если выбрано значение \"Default\", то будет использоваться значение блока \"Старт\" данной диаграммы";
                    ErrorLevel.CatalogName = "Error processing";
                    ErrorLevel.Type = "Enum";
                    ErrorLevel.Value = "Default";
                    ErrorLevel.EnumVariants = "Default;Ignore;Handle";
                    ErrorLevel.Visible = "True";
                    ErrorLevel.DefaultValue = "\"\"";

                    var ErrorDirect = NewProperty(toolboxitemsetting);
                    ErrorDirect.Name = "ErrorDirection";
                    ErrorDirect.Caption = "Направление выхода";
                    ErrorDirect.Tooltip = "Выбор направления выхода из блока при возникновении ошибки. Возможные значения: \"Default\" - по умолчанию; \"Right / On Error\" - направо или по ошибке; \"Bottom\" - вниз. Данное свойство позволяет определить направление выхода при возникновении ошибок для блоков не содержащих коннектора \"Если ошибка\" (например блок \"Условие\"). Если выбрано значение \"Default\", то будет использоваться значение блока \"Старт\" данной диаграммы";
                    ErrorDirect.CatalogName = "Error processing";
                    ErrorDirect.Type = "Enum";
                    ErrorDirect.Value = "Default";
                    ErrorDirect.EnumVariants = "Default;Right / On Error;Bottom";
                    ErrorDirect.Visible = "True";
                    ErrorDirect.DefaultValue = "\"\"";

                    var LogLevel = NewProperty(toolboxitemsetting);
                    LogLevel.Name = "ReportLevel";
                    LogLevel.Caption = "Уровень сообщений";
                    LogLevel.Tooltip = "Выбор уровня сообщений, которые будут выводить блоки при работе. Возможные значения: \"Default\" - по умолчанию; \"Release\" - вывод отключен; \"Debug\" - вывод основной информации; \"Detailed\" - вывод подробной информации. Если выбрано значение \"Default\", то будет использоваться значение блока \"Старт\" данной диаграммы";
                    LogLevel.CatalogName = "Error processing";
                    LogLevel.Type = "Enum";
                    LogLevel.Value = "Default";
                    LogLevel.EnumVariants = "Default;Release;Debug;Detailed";
                    LogLevel.Visible = "True";
                    LogLevel.DefaultValue = "\"\"";

                    var ErrorMessage = NewProperty(toolboxitemsetting);
                    ErrorMessage.Name = "ErrorMessage";
                    ErrorMessage.Caption = "Текст ошибки";
                    ErrorMessage.Tooltip = "[Текст] Возвращает подробную информацию об ошибке в случае некорректного выполнения работы блока";
                    ErrorMessage.CatalogName = "Error processing";
                    ErrorMessage.Type = "Variable";
                    ErrorMessage.Value = "$ErrorMessage";
                    ErrorMessage.EnumVariants = "";
                    ErrorMessage.Visible = "True";
                    ErrorMessage.DefaultValue = "\"\"";

                    // NewProperty has already appended the four error properties. This loop
                    // removes every property bearing one of their names, including those copies
                    // and any robot parameter with the same name. Moving i back after RemoveAt
                    // keeps the item that shifted into slot i from being skipped.
                    for (int i = 0; i < toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property.Count; i++)
                    {
                        var property = toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property[i];
                        if (property.Name == ErrorLevel.Name
                       || property.Name == ErrorDirect.Name
                       || property.Name == LogLevel.Name
                       || property.Name == ErrorMessage.Name
                       )
                        {
                            toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property.RemoveAt(i);
                            i--;
                        }
                    }

                    // Adding them again here leaves exactly one copy of each error property,
                    // placed at the end of the list.
                    toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property.Add(ErrorLevel);
                    toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property.Add(ErrorDirect);
                    toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property.Add(LogLevel);
                    toolboxitemsetting.ToolboxItemSettingsProperties.PropertiesCollection.Property.Add(ErrorMessage);
                    // Заменить имена в функциях

                    classtoolbox.ChangeNameFunction();

                    // The new item is appended, so a rebuilt block moves to the end of the
                    // collection.
                    toolbox.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings.Add(toolboxitemsetting);

                    // The whole dictionary, including every other block, is serialized and written
                    // over the original file.
                    var d = EditMyBlocks.Serializer.Serialize(Data);
                    File.WriteAllBytes(robotblocksfile, d);

                    return blockname;
                }
            }
            catch (Exception ex)
            {
                // The error is only logged. Data may hold a partly changed dictionary, but the
                // file is not rewritten.
                App.cLog.Error(ex);
            }

            return null;
        }

        #endregion

        #region Internal functions

        /// <summary>
        /// Creates any missing containers on the path to the property list, appends a new empty
        /// Property and returns it. The caller fills in the fields, and the Property is already in
        /// the list.
        /// </summary>
        private Property NewProperty(ToolboxItemSettings toolboxitemsettings)
        {
            if (toolboxitemsettings.ToolboxItemSettingsProperties == null)
                toolboxitemsettings.ToolboxItemSettingsProperties = new ToolboxItemSettingsProperties();
            if (toolboxitemsettings.ToolboxItemSettingsProperties.PropertiesCollection == null)
                toolboxitemsettings.ToolboxItemSettingsProperties.PropertiesCollection = new PropertiesCollection();
            if (toolboxitemsettings.ToolboxItemSettingsProperties.PropertiesCollection.Property == null)
                toolboxitemsettings.ToolboxItemSettingsProperties.PropertiesCollection.Property = new List<EditMyBlocks.XAML.Property>();

            var prop = new Property();
            toolboxitemsettings.ToolboxItemSettingsProperties.PropertiesCollection.Property.Add(prop);
            return prop;
        }

        /// <summary>
        /// Обработчик функции для исправления ошибки DefaultValue = null
        /// </summary>
        private void CorrectDataProperties()
        {
            try
            {
                // Walks every property of every item in every toolbox. An exception, for example a
                // null collection, ends the pass silently and leaves the later items as they were.
                foreach (var toolboxsetting in Data.ToolboxSettings)
                    foreach (var item in toolboxsetting.ToolboxSettingsItemsSettings.ToolboxItemSettingsCollection.ToolboxItemSettings)
                        foreach (var property in item.ToolboxItemSettingsProperties.PropertiesCollection.Property)
                        {
                            // Both null and empty defaults become the quoted empty-string literal.
                            if (string.IsNullOrEmpty(property.DefaultValue))
                            {
                                property.DefaultValue = "\"\"";
                            }
                        }
            }
            catch { }
        }
    #endregion
    }
}
