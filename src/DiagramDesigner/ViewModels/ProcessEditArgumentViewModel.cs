/*
 * Edits the list of arguments stored in a toolbox item's ProcessArguments property as JSON,
 * HTML-encoded and wrapped in double quotes. The constructor decodes that text into Arguments and
 * fills the choice lists: directions, the nested diagram's variables and the current variable
 * names. It then aligns argument types with the matching nested variables. Save writes the list
 * back in the same encoded form. Rows can be added blank, deleted, or imported from the nested
 * variables with a direction guessed from their names. Most operations swallow exceptions, so a
 * failure leaves the lists partly filled or unchanged.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MVVM_Framework;
using ToolboxDesigner.Core;
using DiagramDesigner.Models;
using System;
using System.Web;
using System.Windows.Input;

namespace DiagramDesigner.ViewModels
{
    public class ProcessEditArgumentViewModel : BindableBase
    {
        public ICommand AddRowCommand { get; }

        public ObservableCollection<VariableItem> ListNestedVariables { get; set; } = new();
        public ObservableCollection<string> ListCurrentVariables { get; set; } = new();
        public ObservableCollection<string> FilteredListCurrentVariables { get; set; } = new();
        public ObservableCollection<string> ListDirection { get; set; } = new ObservableCollection<string>();

        public ObservableCollection<DiagramArgument> Arguments { get; set; } = new ObservableCollection<DiagramArgument>();

        public ToolboxItemSettings ThisToolbox { get; set; } = null;

        public ProcessEditArgumentViewModel(ToolboxItemSettings itemSettings)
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

                // Only the outer quotes are removed. Save HTML-encodes the JSON before wrapping
                // it, so inner quotes are stored as &quot; and survive the trim until HtmlDecode
                // restores them. Example: "[{&quot;Name&quot;:&quot;a&quot;}]" becomes
                // [{"Name":"a"}].
                processArguments = processArguments.Trim('"');
                processArguments = HttpUtility.HtmlDecode(processArguments);


                ListDirection.Add("In");
                ListDirection.Add("Out");
                ListDirection.Add("InOut");


                var variables = App.MainModel.GetAllVariablesNestedDiagram();
                foreach (var variable in variables)
                    ListNestedVariables.Add(variable);

                var vars = App.MainModel.GetAllVariables(true);
                foreach (var variable in vars)
                    ListCurrentVariables.Add(variable.Name);

                var list = DeserializeProcessArguments(processArguments);

                foreach (var item in list)
                    Arguments.Add(item);

                // Runs last because it reads ListNestedVariables and Arguments, which must already
                // be filled.
                CorrectArguments();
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
                return new DiagramArgument[0];
            }
        }

        /// <summary>
        /// Reverses the constructor's decoding: compact JSON, HTML-encoded, then wrapped in quotes.
        /// The value that SetPropertyValue returns is also stored under the same key in
        /// DynamicProperties.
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

        /// <summary>
        /// Names are compared case-sensitively. Existing arguments keep their direction and
        /// expression. New ones get the variable's type, an empty expression and a direction from
        /// CheckDirection.
        /// </summary>
        internal void ImportArguments()
        {
            try
            {
                foreach (var variable in ListNestedVariables)
                {
                    bool exists = false;
                    foreach (var arg in Arguments)
                    {
                        if (variable.Name == arg.Name)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        Arguments.Add(new DiagramArgument() { Name = variable.Name, Type = variable.Type, Expression = "", Direction = CheckDirection(variable.Name) });
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// The check ignores case and tests prefixes before suffixes. Examples: "In_Count" gives
        /// In, "result_OUT" gives Out, "in_x_out" gives In and "value" gives InOut.
        /// </summary>
        private string CheckDirection(string name)
        {
            name = name.ToLower();
            if (name.StartsWith("in_") || name.EndsWith("_in")) return "In";
            else
                if (name.StartsWith("out_") || name.EndsWith("_out")) return "Out";
            else
                return "InOut";
        }


        /// <summary>
        /// Each argument whose name exactly matches a nested variable takes that variable's type.
        /// If several nested variables share a name, the last one wins. Arguments with no match
        /// keep their own type.
        /// </summary>
        private void CorrectArguments()
        {
            try
            {
                foreach (var variable in ListNestedVariables)
                {
                    foreach (var arg in Arguments)
                    {
                        if (variable.Name == arg.Name)
                        {
                            arg.Type = variable.Type;
                        }
                    }
                }
            }
            catch { }
        }

    }
}
