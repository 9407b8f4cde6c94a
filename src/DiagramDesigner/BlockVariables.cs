/*
 * Keeps the variables known to a diagram as a list of records, each with a name, type label,
 * diagram name and two flags. Lookup by name ignores case, while duplicate removal and deletion
 * compare names exactly. A lookup that finds nothing hands back a fresh item typed object instead
 * of null. Each item can turn its type label into a type name string through GetFullType.
 */
using System;
using System.Collections.Generic;

namespace DiagramDesigner
{
    class VariableItemCollection : List<VariableItem>
    {
        internal void Add(string name, string type, string diagramName, bool isglobal)
        {
            Add(new VariableItem(name, type, diagramName, isglobal));
        }
        /// <summary>
        /// Null is treated as an empty name, and the first name that matches without regard to case
        /// wins. A miss returns a new item that is not added to the collection, with its name
        /// lowercased and type object. A name starting with two underscores, such as __Tmp, comes
        /// back as __tmp with IsIgnore set.
        /// </summary>
        internal VariableItem GetVariable(string variable)
        {
            variable = (variable ?? "").ToLower();
            foreach (var el in this)
            { 
                if(el.Name.ToLower() == variable)
                {
                    return el;
                }
            }
            if (variable.StartsWith("__"))
            {
                return new VariableItem(variable, "object", "", false) { IsIgnore = true };
            }
            else return new VariableItem(variable, "object", "", false);
        }
        /// <summary>
        /// Keeps the first item of each exactly matching name and removes the later ones, ORing
        /// their IsGlobal and IsIgnore into the kept item. The kept item's Type and DiagramName
        /// stay as they were. Example: a, b, a(global) becomes a(global), b.
        /// </summary>
        internal void InternalDistinct()
        {
            for (int i = 0; i < Count; i++)
            {
                 if (i + 1 >= Count) return;
                 var el = this[i];
                 for (int j = i + 1; j < Count; j++)
                 {
                    var cur = this[j];
                    if(el.Name == cur.Name)
                    {
                        if (cur.IsGlobal) el.IsGlobal = true;
                        if (cur.IsIgnore) el.IsIgnore = true;
                        RemoveAt(j);
                        // Stepping back after RemoveAt re-checks the item that shifted into slot
                        // j, which would otherwise be skipped.
                        j--;
                    }
                 }
            }
        }
        /// <summary>
        /// Removes every item whose name matches exactly, with case counted. i steps back after
        /// each removal for the same reason as in InternalDistinct.
        /// </summary>
        internal void InternalRemove(string name)
        {
            for (int i = 0;i < Count; i++)
            {
                if (this[i].Name == name)
                {
                    RemoveAt(i);
                    i--;
                }
            }
        }

        internal List<string> ToStrings()
        {
            List<string> result = new List<string>();
            for (int i = 0; i < Count; i++)
            {
                result.Add(this[i].Name);
            }
            return result;
        }

        public string CurrentClassName { get; set; } = "";
    }

    public class VariableItem
    {
        public string Name { get; set; } = "";                //Название переменной        
        public string Type { get; set; } = "";                //Тип переменной
        public string DiagramName { get; set; } = "";    //Диаграмма на которой есть переменная
        public bool IsGlobal { get; set; } = false;

        public bool IsIgnore { get; set; } = false;
        public VariableItem(string name, string type, string diagramName, bool isglobal)
        {
            Name = name;
            Type = type;
            DiagramName = diagramName;
            IsGlobal = isglobal;
        }
        /// <summary>
        /// Copies only Name, Type and DiagramName, so IsGlobal and IsIgnore start false. Clone goes
        /// through this constructor, so clones lose both flags.
        /// </summary>
        public VariableItem(VariableItem variableItem)
        {
            Name = variableItem.Name;
            Type = variableItem.Type;
            DiagramName = variableItem.DiagramName;
        }
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Two items are equal when their names match exactly, so List methods such as Contains,
        /// IndexOf and Remove(item) match by name.
        /// </summary>
        public override bool Equals(object obj)
        {
            VariableItem obj2 = obj as VariableItem;
            if(obj2 == null) return false;
            return Name == obj2.Name;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Maps type labels, in English or Russian, to type name strings by exact, case-sensitive
        /// match. Several labels share a result; for example, the three process id labels all give
        /// one name. A null, unknown or differently cased label, such as text, gives object.
        /// </summary>
        internal string GetFullType()
        {
            try
            {
                switch (Type)
                {
                    case "DataTable":
                        return "System.Data.DataTable";
                    case "List":
                        return "System.Collections.Generic.List[object]";
                    case "Number":
                        return "double";
                    case "Hashtable":
                        return "System.Collections.Hashtable";
                    case "Dictionary":
                        return "System.Collections.Generic.Dictionary[[object],[object]]";
                    case "Text":
                        return "string";
                    case "Money":
                        return "decimal";
                    case "SecureString":
                        return "System.Security.SecureString";
                    case "Logical":
                        return "bool";
                    case "DateTime":
                        return "DateTime";
                    case "Object":
                        return "object";
                    case "Текст":
                        return "string";
                    case "Число":
                        return "double";
                    case "MailMessage":
                        return "MailHelpers.MailMessage";
                    case "List<MailMessage>":
                        return "Collections.Generic.List[MailHelpers.MailMessage]";
                    case "Список":
                        return "Collections.Generic.List[object]";
                    case "RobotID":
                        return "MainHelpers.ProcessID";
                    case "NewProcessID":
                        return "MainHelpers.ProcessID";
                    case "ProcessID":
                        return "MainHelpers.ProcessID";
                    case "Словарь":
                        return "System.Collections.Generic.Dictionary[[object],[object]]";
                    case "Таблица Данных":
                        return "System.Data.DataTable";
                    case "Список Таблиц Данных":
                        return "Collections.Generic.List[System.Data.DataTable]";
                    case "SAPConnection":
                        return "SAPhelpers.SAPConnection";
                    case "WindowObject":
                        return "WindowEditor.ClassWindowEditorObject";
                    case "TerminalConnection":
                        return "TerminalHelpers.ClassMain";
                    default:
                        return "object";
                }
            }
            catch
            {

            }
            return "object";

        }
        internal VariableItem Clone()
        {
            return new VariableItem(this);
        }
    }
}
