/*
 * A single chat entry and the view model behind it. The same class covers user text, model
 * replies, system notices with an image or attachment, progress indicators, inline message, input
 * and select boxes, expanders, previews and generated forms, each switched on by flags. Most
 * properties are plain auto-properties that raise nothing, so callers set them and then call
 * OnChanged to refresh every bound property; only IsProgress notifies by itself. ChatItem calls
 * ClearButton to retire old messages and Update after loading. FormPositioningFields places form
 * fields on a two-column grid, and Copy clones a message through a JSON round trip.
 */
using MainHelpers;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DiagramDesigner.AutoDesigner
{
    public class MessageItem : INotifyPropertyChanged
    {
        /// <summary>
        /// A public field, so Newtonsoft serializes it. A JSON round trip, including Copy, keeps
        /// the same id.
        /// </summary>
        public string UniqueId = Guid.NewGuid().ToString().Replace("-", "");
        public string Message { get; set; } = null;

        [JsonIgnore]
        public string ProgressComment { get; set; } = null;
        public List<FileItem> Files { get; set; } = new List<FileItem>();

        public DateTime Time { get; set; } = DateTime.Now;
        public bool IsUser { get; set; } = false;
        public bool IsAssistant { get; set; } = false;
        public bool IsSystem { get; set; } = false;
        public bool IsFreeze { get; set; } = false;
        public bool IsFreezeButtons { get; set; } = false;
        public bool IsForm { get; set; } = false;
        public string Button1 { get; set; } = null;
        public string Button2 { get; set; } = null;

        public MessageSessionData SessionData { get; set; } = null;

        public bool IsExpander { get; set; } = false;
        public string ExpanderTitle { get; set; } = null;

        public string ExpanderMessage { get; set; } = null;

        public bool IgnoreAI { get; set; } = false;

        public bool IsMessageBox { get; set; } = false;

        public bool IsInputBox { get; set; }  = false;

        /// <summary>
        /// The box details from here on are JsonIgnore. A reloaded message keeps IsMessageBox and
        /// IsInputBox but loses the multiline flag, the values and the selection, and
        /// IsSelectValueBox drops back to false.
        /// </summary>
        [JsonIgnore]
        public bool IsInputBoxMultiline { get; set; } = false;

        [JsonIgnore]
        public string InputBoxValue { get; set; }  = null;

        [JsonIgnore]
        public bool IsSelectValueBox { get; set; } = false;

        [JsonIgnore]
        public List<string> SelectValueBoxValues { get; set; }  = null;

        [JsonIgnore]
        public string SelectValueBoxValue { get; set; } = null;

        [JsonIgnore]
        public bool IsSelectValueBoxMultipleSelect { get; set; } = false;

        [JsonIgnore]
        public List<SelectValueItem> SelectValueBoxValuesMultiple { get; set; } = null;

        [JsonIgnore]
        public BitmapImage MessageImage { get; set; } = null;

        [JsonIgnore]
        public string AttachFileName { get; set; } = null;

        [JsonIgnore]
        public bool IsGenerateProcess { get; set; } = false;

        [JsonIgnore]
        public string PreviewData1 { get; set; } = null;

        [JsonIgnore]
        public string PreviewData2 { get; set; } = null;
        public string FormToolId { get; set; } = "";
        public string FormToolName { get; set; } = "";
        public bool FormAllowedRunWithoutConfirm { get; set; } = false;
        public bool FormDisableVisibleInParams { get; set; } = false;
        public bool FormDisableVisibleOutParams { get; set; } = false;
        public List<FormField> FormFields { get; set; } = new List<FormField>();
        public int FormGridRowCount { get; set; } = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// System messages show their single file as an image or attachment instead, so the file
        /// list is hidden for them.
        /// </summary>
        [JsonIgnore]
        public bool IsShowFiles
        {
            get
            {
                return Files.Count > 0 && !IsSystem;
            }
        }

        public string TimeString
        {
            get
            {
                return Time.ToShortTimeString();
            }
        }

        /// <summary>
        /// RemoveTrash uses this to drop every kind of inline dialog.
        /// </summary>
        [JsonIgnore]
        public bool IsDialogBox
        {
            get
            {
                return (IsMessageBox || IsInputBox) || IsSelectValueBox;
            }
        }

        [JsonIgnore]
        public bool IsMessageImage
        {
            get
            {
                return MessageImage != null;
            }
        }

        [JsonIgnore]
        public bool IsAttachFile
        {
            get
            {
                return AttachFileName != null;
            }
        }

        [JsonIgnore]
        public bool IsPreviewData
        {
            get
            {
                return PreviewData1.IsNotEmpty() || PreviewData2.IsNotEmpty();
            }
        }

        /// <summary>
        /// The only property here that raises its own change event when set.
        /// </summary>
        private bool _isProgress = false;
        [JsonIgnore]
        public bool IsProgress
        {
            get { return _isProgress; }
            set
            {
                _isProgress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Skips user messages. Otherwise it acts only when progress or a button is present: it
        /// stops progress and clears its comment, clears the buttons unless IsFreezeButtons is set,
        /// and then refreshes the bindings.
        /// </summary>
        internal void ClearButton()
        {
            if (!IsUser)
            {
                if ((IsProgress || Button1.IsNotEmpty()) || Button2.IsNotEmpty())
                {
                    IsProgress = false;
                    ProgressComment = null;
                    if (!IsFreezeButtons)
                    {
                        Button1 = null;
                        Button2 = null;
                    }
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// A null or empty Message counts as 0 characters.
        /// </summary>
        internal int GetMessageLength()
        {
            if (Message.IsEmpty()) return 0;
            return Message.Length;
        }

        /// <summary>
        /// Raises change events for the properties that do not notify on their own. Call it after
        /// changing any of them so bound views pick up the change.
        /// </summary>
        public void OnChanged()
        {
            OnPropertyChanged("Button1");
            OnPropertyChanged("Button2");
            OnPropertyChanged("Message");
            OnPropertyChanged("Files");            
            OnPropertyChanged("IsShowFiles");
            OnPropertyChanged("ProgressComment");
            OnPropertyChanged("FormFields");

            OnPropertyChanged("IsMessageBox");
            OnPropertyChanged("IsInputBox");
            OnPropertyChanged("IsInputBoxMultiline");
            OnPropertyChanged("InputBoxValue");
            OnPropertyChanged("IsSelectValueBox");
            OnPropertyChanged("SelectValueBoxValues");
            OnPropertyChanged("SelectValueBoxValue");
            OnPropertyChanged("IsSelectValueBoxMultipleSelect");
            OnPropertyChanged("MessageImage");
            OnPropertyChanged("IsMessageImage");
            OnPropertyChanged("AttachFileName");
            OnPropertyChanged("IsAttachFile");
            OnPropertyChanged("IsPreviewData");

            OnPropertyChanged("IsExpander");
            OnPropertyChanged("ExpanderTitle");
            OnPropertyChanged("ExpanderMessage");
        }

        public void OnChangedMessage()
        {
            OnPropertyChanged("Message");
        }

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
        /// Deep-clones the message by serializing it to JSON and reading it back. JsonIgnore
        /// members (progress, images, box values, preview data) return to their defaults, and
        /// FileItem.ThisPath is null until Update runs. The clone also keeps the original's
        /// UniqueId, so GetMessage by id finds whichever copy comes first.
        /// </summary>
        internal MessageItem Copy()
        {
            return JsonConvert.DeserializeObject<MessageItem>(JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Each file is refreshed first. The image step sits in its own try block, so a failed file
        /// refresh does not stop it. A system message with exactly one file shows that file as an
        /// image, or by name as an attachment when LoadImage returns null.
        /// </summary>
        internal void Update()
        {
            try
            {
                foreach (FileItem item in Files)
                {
                    item.Update();
                }
            }
            catch { }
            try
            {
                if (IsSystem)
                {   //image/attach file
                    if (Files.Count == 1)
                    {
                        MessageImage = ClassSystem.LoadImage(Files[0]);
                        if (MessageImage == null)
                        {
                            AttachFileName = Files[0].Name;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the multi-select items from the values. Every entry equal to defaultValue starts
        /// selected, so duplicate values matching the default are all selected.
        /// </summary>
        internal void SetSelectValueBoxValues(List<string> values, string defaultValue)
        {
            SelectValueBoxValuesMultiple = new List<SelectValueItem>();
            foreach (string value in values)
            {
                var item = new SelectValueItem() { IsSelect = value == defaultValue, Value = value };
                SelectValueBoxValuesMultiple.Add(item);
            }
        }

        /// <summary>
        /// In multi-select mode it returns the selected values joined by commas, in list order; for
        /// example, the selection {b, c} from [a, b, c] gives "b,c", and no selection gives "".
        /// Otherwise it returns the single selected value, which may be null.
        /// </summary>
        internal string GetSelectValueBoxValue()
        {
            if(IsSelectValueBoxMultipleSelect)
            {
                List<string> data = new List<string>();
                foreach(var v in SelectValueBoxValuesMultiple)
                {
                    if (v.IsSelect)
                    {
                        data.Add(v.Value);
                    }
                }
                return string.Join(",", data.ToArray());
            }
            else
            {
                return SelectValueBoxValue;
            }
        }

        /// <summary>
        /// Lays the fields out in a two-column grid, in list order. Short fields fill column 0 and
        /// then column 1. Wide fields start a fresh row and span both columns. For example, Short,
        /// Short, Short, Long, Short gives (0,0), (1,0), (0,1), Long at (0,2) spanning 2, and
        /// (0,3), so FormGridRowCount is 4.
        /// </summary>
        internal void FormPositioningFields()
        {
            int col_value = 0;
            int row_value = 0;
            foreach (var field in FormFields)
            {
                // Long, multi-line and file fields are treated as wide. A half-filled row is
                // closed first so the wide field is not placed beside a short one.
                if (field.IsLongText || field.IsMultipleLineText || field.IsFileField)
                {
                    if (col_value != 0)
                    {
                        col_value = 0;
                        row_value += 1;
                    }
                    field.GridColumnIndex = col_value;
                    field.GridRowIndex = row_value;
                    field.GridColumnSpan = 2;
                    row_value += 1;
                }
                else
                {
                    field.GridColumnIndex = col_value;
                    field.GridRowIndex = row_value;
                    field.GridColumnSpan = 1;
                    col_value += 1;
                    // The row is full after column 1, so the next field starts a new row.
                    if(col_value == 2)
                    {
                        row_value += 1;
                        col_value = 0;
                    }
                }
            }
            // If the last row holds a single short field, it has not been counted yet; the closing
            // step does not run when col_value is 1, so that row is counted here.
            if (col_value != 0) row_value += 1;
            FormGridRowCount = row_value;
        }
    }
}
