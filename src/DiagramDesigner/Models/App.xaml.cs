/*
 * Defines the JSON-mapped data shapes the designer reads and writes: diagram arguments, robot
 * arguments with a required flag, and a tree of expression categories holding named, described
 * elements. DiagramArgument can also be edited through a VariableItem view that is built from Name
 * and Type on each read and copied back on write. The other types are plain carriers filled and
 * written by Newtonsoft.Json under their JsonProperty names.
 */
using ControlDataGrid;
using DiagramDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DiagramDesigner.Models
{
    /// <summary>
    /// Only the VarItem setter raises PropertyChanged; assigning Name, Type or the other
    /// auto-properties directly notifies no one.
    /// </summary>
    public class DiagramArgument : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Kept out of JSON because it only mirrors Name and Type; each get returns a new
        /// VariableItem, so changes to a returned instance reach this argument only when it is
        /// assigned back.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public VariableItem VarItem
        {
            get
            {
                return new VariableItem(
                    Name,
                    Type,
                    "", false);
            }

            set
            {
                if (value == null) return;

                Name = value.Name;
                Type = value.Type;

                OnPropertyChanged("Name");
                OnPropertyChanged("Type");
            }
        }

        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("Type")]
        public string Type { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("Direction")]
        public string Direction { get; set; } = "In";

        [Newtonsoft.Json.JsonProperty("Expression")]
        public string Expression { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("Value")]
        public string Value { get; set; } = "";        
    }


    public class RobotArgument
    {
        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("Type")]
        public string Type { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("Direction")]
        public string Direction { get; set; } = "In";

        [Newtonsoft.Json.JsonProperty("Value")]
        public string Value { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("Required")]
        public bool Required { get; set; } = false;
    }

    public class ExpressionModelRoot
    {
        /// <summary>
        /// A public field, which Newtonsoft.Json reads and writes like a property; it starts empty,
        /// so JSON without a Categories key still yields a usable list.
        /// </summary>
        public System.Collections.Generic.List<Category> Categories = new System.Collections.Generic.List<Category>();
    }


    public class Category
    {
        public string Name { get; set; }

        /// <summary>
        /// A null Elements array is left out of the written JSON rather than written as null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Elements", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Element[] Elements { get; set; }
    }

    public class Element
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
