/*
 * A chat session: an observable list of messages plus a title, a last-update time and a unique id.
 * Adding a message strips the buttons and progress state from every earlier message, so only the
 * newest one stays interactive. The title keeps the start resource text until CalculateTitle
 * replaces it with the longest user message, and IsEmpty tracks that state. The lookup helpers
 * search the list linearly and return the first match. RemoveTrash drops transient entries
 * (unfrozen system messages, forms and dialog boxes), and Update asks each message to refresh its
 * files.
 */
using Languages.Properties;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace DiagramDesigner.AutoDesigner
{
    public class ChatItem : INotifyPropertyChanged
    {
        public ChatItem()
        {
            this.Messages.CollectionChanged += Messages_CollectionChanged;
        }

        /// <summary>
        /// The handler is attached only to the collection created at construction, so a collection
        /// assigned later through the setter is not watched. On Add it clears every message except
        /// the last, which is normally the one just appended. Any exception is swallowed.
        /// </summary>
        private void Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    for (int i = 0; i < this.Messages.Count - 1; i++)
                    {
                        this.Messages[i].ClearButton();
                    }
                    OnPropertyChanged("IsEmpty");
                }
            }
            catch { }
        }

        /// <summary>
        /// A GUID with its hyphens removed, which gives 32 hex characters. It is a public field, so
        /// Newtonsoft serializes it, and a reloaded chat keeps its id.
        /// </summary>
        public string UniqueId = Guid.NewGuid().ToString().Replace("-","");
        public string Title { get; set; } = Resources.SherpaAutoDesignerStart;

        /// <summary>
        /// True while Title still equals the start resource string. It turns false once
        /// CalculateTitle or a caller sets any other title.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty
        {
            get
            {
                return this.Title == Resources.SherpaAutoDesignerStart;
            }
        }
        public DateTime UpdateDate { get; set; } = DateTime.Now;
        public ObservableCollection<MessageItem> Messages { get; set; } = new ObservableCollection<MessageItem>();

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnChangedTitle()
        {
            this.OnPropertyChanged("Title");
        }

        /// <summary>
        /// Runs only while the title is still the default. It picks the user message with the
        /// longest text. The comparison is strict, so on a tie the earlier message wins; for
        /// example, lengths 5, 12 and 12 pick the first 12. A null Message counts as length 0 and
        /// yields an empty title, which is cut by Truncate(200) and then announced.
        /// </summary>
        internal void CalculateTitle()
        {
            if (!IsEmpty) return;
            MessageItem maxMessage = null;
            foreach(MessageItem message in this.Messages)
            {
                if(message.IsUser)
                {
                    if(maxMessage == null)
                    {
                        maxMessage = message;
                        continue;
                    }
                    if (message.GetMessageLength() > maxMessage.GetMessageLength())
                    {
                        maxMessage = message;
                    }
                }
            }
            if (maxMessage == null) return;
            string data = maxMessage.Message ?? "";
            this.Title = data.Truncate(200);
            OnChangedTitle();
        }

        /// <summary>
        /// Same pass as the collection handler: every message except the last loses its buttons and
        /// progress.
        /// </summary>
        internal void ClearButton()
        {
            for(int i = 0;i < this.Messages.Count - 1;i++) this.Messages[i].ClearButton();
        }

        internal MessageItem GetMessage(string uniqueId)
        {
            if (uniqueId.IsEmpty()) return null;
            for (int i = 0; i < this.Messages.Count; i++)
            {
                if (this.Messages[i].UniqueId == uniqueId)
                {
                    return this.Messages[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first message whose session data is a tool call with the same ToolId and
        /// ToolName. Messages without session data, or without a tool id, are skipped.
        /// </summary>
        internal MessageItem GetMessage(string toolId, string toolName)
        {
            foreach (MessageItem m in Messages)
            {
                try
                {
                    MessageSessionData data = m.SessionData;
                    if (data == null)
                    {
                        continue;
                    }
                    if (!data.IsTool)
                    {
                        continue;
                    }
                    if (data.ToolId == toolId && data.ToolName == toolName)
                    {
                        return m;
                    }
                }
                catch
                {
                }
            }
            return null;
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

        internal void Update()
        {
            try
            {
                foreach(MessageItem item in this.Messages)
                {
                    item.Update();
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes system messages unless frozen, and all forms and dialog boxes. After each
        /// RemoveAt, i is decremented so the element that moved into slot i is checked too. For
        /// example, with two unfrozen system messages, the first is removed at index 0, i becomes
        /// -1 and then 0 again, and the second is removed as well.
        /// </summary>
        internal void RemoveTrash()
        {
            try
            {
                for(int i = 0;i < Messages.Count;i++)
                {
                    if(Messages[i].IsSystem && !Messages[i].IsFreeze)
                    {
                        Messages.RemoveAt(i);
                        i--;
                        continue;
                    }

                    if (Messages[i].IsForm)
                    {
                        Messages.RemoveAt(i);
                        i--;
                        continue;
                    }

                    if (Messages[i].IsDialogBox)
                    {
                        Messages.RemoveAt(i);
                        i--;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first message in list order that is showing progress, or null.
        /// </summary>
        internal MessageItem GetProgressMessage()
        {
            foreach(MessageItem item in Messages)
            {
                if (item.IsProgress)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
