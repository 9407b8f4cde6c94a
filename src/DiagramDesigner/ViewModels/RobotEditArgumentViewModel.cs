/*
 * Edits the arguments of a robot toolbox item, stored in its ProcessArguments property as JSON
 * that is HTML-encoded and wrapped in double quotes. The constructor decodes that text into
 * Arguments and fills the direction choices and the current variable names. Save writes the list
 * back in the same form. OnImportArgs replaces the list with the input and output parameters read
 * from the robot file named by the item. Exceptions are swallowed throughout, leaving the lists
 * partly filled or unchanged.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MVVM_Framework;
using ToolboxDesigner.Core;
using DiagramDesigner.Models;
using System;
using System.Windows.Input;
using System.Windows;
using System.Web;
using System.IO;
using Languages.Properties;

namespace DiagramDesigner.ViewModels
{
    public class RobotEditArgumentViewModel : BindableBase
    {
        public ICommand AddRowCommand { get; }
        public ObservableCollection<string> ListCurrentVariables { get; set; } = new();
        public ObservableCollection<string> FilteredListCurrentVariables { get; set; } = new();
        public ObservableCollection<string> ListDirection { get; set; } = new ObservableCollection<string>();

        public ObservableCollection<DiagramArgument> Arguments { get; set; } = new ObservableCollection<DiagramArgument>();

        public ToolboxItemSettings ThisToolbox { get; set; } = null;
        /// <summary>
        /// Public field that starts null; it is passed as the owner of the messages OnImportArgs
        /// shows.
        /// </summary>
        public Window ThisWindow = null;

        public RobotEditArgumentViewModel(ToolboxItemSettings itemSettings)
        {
            AddRowCommand = new DelegateCommand(OnAddRow);

            try
            {
                ThisToolbox = itemSettings;
                var itm = ThisToolbox.Properties.FirstOrDefault(p => p.Name == "ProcessArguments");

                // Without the property the constructor stops here, and every list stays empty,
                // including the direction choices.
                if (itm == null)
                    return;

                var processArguments = itm.Value;

                if (processArguments == null)
                    processArguments = "";

                // Strips only the wrapping quotes: inner quotes were stored HTML-encoded as &quot;
                // and are restored by the decode that follows.
                processArguments = processArguments.Trim('"');
                processArguments = HttpUtility.HtmlDecode(processArguments);


                ListDirection.Add("In");
                ListDirection.Add("Out");
                ListDirection.Add("InOut");


                
                var vars = App.MainModel.GetAllVariables(true);
                foreach (var variable in vars)
                    ListCurrentVariables.Add(variable.Name);

                var list = DeserializeProcessArguments(processArguments);

                foreach (var item in list)
                    Arguments.Add(item);
            }
            catch
            {

            }
        }


        private void OnAddRow()
        {
            var diagramArgument = new DiagramArgument()
            {
            };

            Arguments.Add(diagramArgument);
        }


        /// <summary>
        /// Malformed JSON yields an empty array instead of an exception.
        /// </summary>
        private DiagramArgument[] DeserializeProcessArguments(string processArguments)
        {
            try
            {                
                DiagramArgument[] lista = Newtonsoft.Json.JsonConvert.DeserializeObject<DiagramArgument[]>(processArguments);
                return lista;
            }
            catch
            {
                return Array.Empty<DiagramArgument>();
            }
        }

        /// <summary>
        /// Reverses the constructor's decoding: compact JSON, HTML-encoded, then wrapped in quotes.
        /// The value returned by SetPropertyValue is mirrored into DynamicProperties under the same
        /// key.
        /// </summary>
        internal void Save()
        {
            try
            {
                string jsontext = Newtonsoft.Json.JsonConvert.SerializeObject(Arguments, Newtonsoft.Json.Formatting.None);
                string jsonCorrect = HttpUtility.HtmlEncode(jsontext);

                var itm = ThisToolbox.Properties.FirstOrDefault(p => p.Name == "ProcessArguments");

                if (itm == null)
                    return;

                var value = "\"" + jsonCorrect + "\"";
                object newValue = ThisToolbox.SetPropertyValue(itm, value);
                ThisToolbox.DynamicProperties["ProcessArguments"] = newValue;
            }
            catch
            { }
        }

        internal void Delete(object item)
        {
            try
            {
                var arg = item as DiagramArgument;
                if (arg != null) Arguments.Remove(arg);
            }
            catch { }
        }


        internal void OnImportArgs()
        {
            try
            {
                // Clearing comes first, so existing rows are lost even when the import then stops
                // because the file is missing or lists no parameters.
                Arguments.Clear();
                // NameFileRobot is preferred, and LocalFile is used only when the item has no
                // NameFileRobot property.
                var prop = ThisToolbox.Properties.FirstOrDefault(p => p.Name == "NameFileRobot");

                if (prop == null)
                    prop = ThisToolbox.Properties.FirstOrDefault(p => p.Name == "LocalFile");

                if (prop == null)
                    return;

                // A null value is treated as empty and the quotes are stripped. The path is then
                // expanded using the directory of the project file.
                var originalNameFileRobot = (prop.Value ?? "").Trim('"');
                var nameFileRobot = ClassSystem.ExpandConstFilePath(originalNameFileRobot, App.MainModel.Project.ProjectFile.DirectoryName);

                if (!File.Exists(nameFileRobot))
                {
                    ClassSystem.MessageInfo(ThisWindow, Resources.FileRobotNotFound);
                    return;
                }

                string resultUID;
                ClassPropertiesObject.PropertiesObject ret = ClassPropertiesObject.GetProperties(nameFileRobot, out resultUID);

                // A null result and a result with no input and no output parameters both end with
                // the same message.
                if (ret == null || (ret.InParams.Count == 0 && ret.OutParams.Count == 0))
                {
                    ClassSystem.MessageInfo(ThisWindow, Resources.ListArgsEmpty);
                    return;
                }

                // Inputs are added before outputs. Rows carry only a name and a direction; type
                // and expression keep their defaults.
                foreach (var item in ret.InParams)
                {                    
                    Arguments.Add(new DiagramArgument() { Name = item.Name, Direction = "In" });
                }

                foreach (var item in ret.OutParams)
                {
                    Arguments.Add(new DiagramArgument() { Name = item.Name, Direction = "Out" });
                }
            }
            catch { }
        }

    }
}
