/*
 * Plain data classes for the designer's chat: what a message carries for a model reply or a tool
 * call, the fields of a generated input form, and argument bags for tool calls, process
 * generation, dialogs and previews. Newtonsoft attributes decide what is saved: members marked
 * JsonIgnore are computed from other data and are never written. FormField is the only class here
 * that raises change notifications. Its type checks compare TypeField against fixed strings, and
 * MessageItem uses them to lay the form out on a grid.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DiagramDesigner.AutoDesigner
{
    public class MessageSessionData
    {
        /// <summary>
        /// A message counts as a tool call when ToolId is non-empty. The value is recomputed on
        /// each read and is not stored in JSON.
        /// </summary>
        [JsonIgnore]
        internal bool IsTool
        {
            get
            {
                return ToolId.IsNotEmpty();
            }
        }
        [JsonProperty("AssistantContent")]
        public string AssistantContent { get; set; } = null;
        [JsonProperty("ToolResult")]
        public string ToolResult { get; set; } = null;
        [JsonProperty("ToolId")]
        public string ToolId { get; set; } = null;
        [JsonProperty("ToolName")]
        public string ToolName { get; set; } = null;    
        [JsonProperty("ToolArguments")]
        public Dictionary<string, string> ToolArguments { get; set; } = null;
    }

    public class FormField : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The label shown for the field. It uses Title, or Name when Title is empty. For example,
        /// Name "amount" with Title "" gives "amount".
        /// </summary>
        public string ThisTitle
        {
            get
            {
                return this.Title.IsNotEmpty() ? this.Title : this.Name;
            }
        }
        public string Value { get; set; } = "";
        public string Type { get; set; } = "";
        public string TypeField { get; set; } = "";
        public string Title { get; set; } = "";
        public int GridColumnIndex { get; set; } = 0;
        public int GridRowIndex { get; set; } = 0;
        public int GridColumnSpan { get; set; } = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual bool SetProperty<T>(ref T item, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(item, value)) return false;
            item = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// The Value auto-property raises no event on its own. Use this method when bound views
        /// must refresh: it assigns Value and then raises "Value" by hand.
        /// </summary>
        public void SetValue(string value)
        {
            this.Value = value;
            OnPropertyChanged("Value");
        }

        [JsonIgnore]
        public DateTime ValueDateTime
        {
            // Value is parsed with TryParseDateTime. If parsing fails, for example on "" or "abc",
            // the current time is returned but not stored, so each read of an unparsable value
            // gives a new time.
            get 
            {
                if (MainHelpers.DateTimeRoutines.TryParseDateTime(Value, out DateTime result))
                {
                    return result;
                }
                return DateTime.Now;
            }
            // Writes the date as DateTime.ToString() text and raises no change event, unlike
            // SetValue.
            set
            {
                Value = value.ToString();
            }
        }

        /// <summary>
        /// The type flags below compare TypeField by exact, case-sensitive string equality, so
        /// "shorttext" matches none of them. MessageItem.FormPositioningFields reads them to decide
        /// column spans.
        /// </summary>
        [JsonIgnore]
        public bool IsShortText
        {
            get { return TypeField == "ShortText"; }
        }
        [JsonIgnore]
        public bool IsLongText
        {
            get { return TypeField == "LongText"; }
        }
        [JsonIgnore]
        public bool IsMultipleLineText
        {
            get { return TypeField == "MultipleLineText"; }
        }
        [JsonIgnore]
        public bool IsFileField
        {
            get { return TypeField == "FileField"; }
        }
        [JsonIgnore]
        public bool IsDateTimeField
        {
            get { return TypeField == "DateTimeField"; }
        }
        [JsonIgnore]
        public bool IsCheckBoxField
        {
            get { return TypeField == "CheckBoxField"; }
        }
    }

    /// <summary>
    /// Every dictionary starts empty rather than null, so callers can add entries without checking
    /// for null first.
    /// </summary>
    public class CallRobotArgs 
    {
        public string ToolId { get; set; } = "";
        public string ToolName { get; set; } = "";
        public Dictionary<string, string> arguments { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> typearguments { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> typefieldarguments { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> titlearguments { get; set; } = new Dictionary<string, string>();

        public bool AllowedRunWithoutConfirm { get; set; } = false;
        public bool DisableVisibleInParams { get; set; } = false;
        public bool DisableVisibleOutParams { get; set; } = false;

    }

    public class GenerateProcessArgs
    {
        public string ToolId { get; set; } = "";
        public string ToolName { get; set; } = "";
        public string Request { get; set; } = "";
        public string Result { get; set; } = "";
    }

    public class CallRobotDialogArgs
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public string Buttons { get; set; } = "";
        public string MessageImage { get; set; } = "";
        public bool WordWrap { get; set; } = false;
        public string DefaultValue { get; set; } = "";
        public bool AllowResize { get; set; } = false;
        public bool MultipleSelect { get; set; } = false;
        /// <summary>
        /// Values starts as null, unlike the string members, which start as "". Check it before
        /// enumerating.
        /// </summary>
        public List<string> Values { get; set; } = null;
        public string NameButtons { get; set; } = "";
    }

    public class PreviewData
    {
        public string Text1 { get; set; } = "";
        public string Text2 { get; set; } = "";
    }
}
