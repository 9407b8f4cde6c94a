/*
 * Hosts a chat window in which user requests are turned into one request text and handed out
 * through the Send event. Results come back through AddProgressMessage, SetSessionData and
 * AddSuccessMessage. ChatItem and MessageItem hold the bound state, and buttons on messages drive
 * regeneration, halting and like/dislike feedback raised through Feedback. LoadHistory reads the
 * chats from a JSON file on first load, and SaveHistory rewrites it after most changes, leaving
 * untitled chats out. Adding a message strips the buttons from that chat's earlier assistant
 * messages. While any message is in progress, new sends are refused.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiagramDesigner.Infrastructure;
using static DiagramDesigner.Models.Globals;
using MainHelpers;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using System.IO;
using System.Text;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Shell;

namespace DiagramDesigner.Windows
{
    public partial class ScriptGeneratorWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Only SelectedChat and TextMessage raise this, through OnPropertyChanged; the Chats
        /// property itself and IsProgress are never announced.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With CallerMemberName a setter may call this without an argument; a null name raises
        /// nothing.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            if (name != null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Carries the chat id, the id of the user message being answered and the full request text
        /// built by GenerateMessage; the test button sends ids 0 and 0.
        /// </summary>
        public event SendHandler Send;
        /// <summary>
        /// Carries a message's session id and "YES" or "NO"; for "NO" it also carries the extra
        /// text and comment from FeedbackWindow, both empty if that dialog was cancelled.
        /// </summary>
        public event FeedbackHandler Feedback;

        /// <summary>
        /// One chat message, serialized into the history file. Button1, Button2 and Message raise
        /// no change notice on their own, so code that sets them calls OnChanged afterwards.
        /// </summary>
        public class MessageItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// AddMessage sets this to the chat's message count plus one, so ids are 1-based
            /// positions; this window only adds messages, so they stay unique within a chat.
            /// </summary>
            public int Id { get; set; } = 0;
            public string Message { get; set; } = null;
            public DateTime Time { get; set; } = DateTime.Now;
            public bool IsUser { get; set; } = false;
            public string Button1 { get; set; } = null;
            public string Button2 { get; set; } = null;
            /// <summary>
            /// Set on the success message and on the user request it answers, so like/dislike
            /// feedback can name the session.
            /// </summary>
            public string SessionId { get; set; } = null;
            /// <summary>
            /// Stored on the user request message; GenerateMessage passes the latest one through
            /// ClassSystem.Decrypt and sends it back as the previous result of a later request.
            /// </summary>
            public string SessionData { get; set; } = null;

            /// <summary>
            /// Not serialized, so a reloaded or copied message never shows as in progress; unlike
            /// the plain properties, it notifies on every set.
            /// </summary>
            [JsonIgnore]
            public bool IsProgress 
            {
                get 
                { 
                    return _isProgress; 
                }
                set
                { 
                    _isProgress = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsProgress)));
                }
            }
            private bool _isProgress = false;

            /// <summary>
            /// Not serialized either; it is set only on a success message and turned off again by
            /// ClearButton.
            /// </summary>
            [JsonIgnore]
            public bool IsShowLike
            {
                get
                { 
                    return _isShowLike; 
                }
                set
                { 
                    _isShowLike = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsShowLike)));
                }
            }
            private bool _isShowLike = false;

            /// <summary>
            /// Strips an assistant message down to plain text: progress and both buttons go, and an
            /// open like prompt is swapped for its answered resource variant. User messages are
            /// skipped, which is how their regenerate buttons survive.
            /// </summary>
            internal void ClearButton()
            {
                if (!IsUser)
                {
                    if (IsProgress || Button1.IsNotEmpty() || Button2.IsNotEmpty())
                    {
                        IsProgress = false;
                        Button1 = null;
                        Button2 = null;
                        OnChanged();
                    }

                    if (IsShowLike)
                    {
                        // Only these two prompt texts are swapped; any other text is kept as is
                        // while the like buttons are hidden.
                        if (Message == Languages.Properties.Resources.PowerShellCnvCanRegen)
                        {
                            Message = Languages.Properties.Resources.PowerShellCnvCanRegenLikeNo;
                        }
                        else if (Message == Languages.Properties.Resources.PowerShellCnvEndSuccess)
                        {
                            Message = Languages.Properties.Resources.PowerShellCnvEndSuccessLikeNo;
                        }
                        IsShowLike = false;
                        OnChanged();
                    }
                }
            }

            internal int GetMessageLength()
            {
                // Null or empty text counts as length 0, so CalculateTitle can compare messages
                // that have no text.
                if (Message.IsEmpty()) return 0;
                return Message.Length;
            }

            public void OnChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Button1)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Button2)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Message)));
            }

            /// <summary>
            /// Deep copy through a JSON round trip; the JsonIgnore flags come back false and no
            /// PropertyChanged subscribers are carried over.
            /// </summary>
            internal MessageItem Copy()
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
                MessageItem target = Newtonsoft.Json.JsonConvert.DeserializeObject<MessageItem>(json);
                return target;
            }
        }

        /// <summary>
        /// A chat and its messages; the default title doubles as the marker of a chat that has no
        /// user message yet.
        /// </summary>
        public class ChatItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public int Id { get; set; } = 0;
            public string Title { get; set; } = Languages.Properties.Resources.ScriptGeneratorStart;
            [JsonIgnore]
            public bool IsEmpty => Title == Languages.Properties.Resources.ScriptGeneratorStart;
            public ObservableCollection<MessageItem> Messages { get; set; } = new ObservableCollection<MessageItem>();

            public ChatItem()
            {
                // Every chat created through this constructor clears older buttons whenever a
                // message is added.
                Messages.CollectionChanged += Messages_CollectionChanged;
            }

            /// <summary>
            /// On an add, every message except the last is passed to ClearButton, so only the
            /// newest message keeps its buttons or progress state; adding message 5 clears messages
            /// 1 to 4. IsEmpty is announced again for bindings.
            /// </summary>
            private void Messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                try
                {
                    if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    {
                        for (int i = 0; i < Messages.Count - 1; i++)
                        {
                            Messages[i].ClearButton();
                        }
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsEmpty)));
                    }
                }
                catch { }
            }

            public void OnChangedTitle()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Title)));
            }

            /// <summary>
            /// Runs only while the chat is untitled and picks the longest user message. On equal
            /// lengths the earliest wins, because the test is strictly greater. With user messages
            /// of 12 and 40 characters the 40-character one becomes the title, cut by
            /// Truncate(200). A chat with no user message keeps its default title.
            /// </summary>
            internal void CalculateTitle()
            {
                if (!IsEmpty)
                    return;

                MessageItem firstLargestMessage = null; //By length

                string title;
                foreach (MessageItem message in Messages)
                {
                    if (message.IsUser)
                    {
                        if (firstLargestMessage == null)
                        {
                            firstLargestMessage = message;
                            continue;
                        }
                        else if (message.GetMessageLength() > firstLargestMessage.GetMessageLength())
                        {
                            firstLargestMessage = message;
                            continue;
                        }
                    }
                }

                if (firstLargestMessage == null) return;
                // A null message text gives an empty title, which also ends the chat's IsEmpty
                // state.
                title = firstLargestMessage.Message ?? "";
                Title = title.Truncate(200);
                OnChangedTitle();
            }

            internal void ClearButton()
            {
                foreach (MessageItem message in Messages)
                    message.ClearButton();
            }

            /// <summary>
            /// Linear search by id; returns null when no message matches.
            /// </summary>
            internal MessageItem GetMessage(int id)
            {
                foreach (MessageItem message in Messages)
                {
                    if (message.Id == id)
                    {
                        return message;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The chat that sending, GenerateMessage, SetUserRegenerateButton and deletion act on.
        /// </summary>
        public ChatItem SelectedChat
        {
            get { return _selectedChat; }
            set { _selectedChat = value; OnPropertyChanged(nameof(this.SelectedChat)); }
        }
        ChatItem _selectedChat;

        public string TextMessage
        {
            get { return _textMessage; }
            set { _textMessage = value; OnPropertyChanged(nameof(this.TextMessage)); }
        }
        string _textMessage;

        /// <summary>
        /// Kept with the most recent chats first: NewChat inserts at index 0 and MoveUpChat moves a
        /// chat that was sent to up to index 0.
        /// </summary>
        public ObservableCollection<ChatItem> Chats { get; set; } = new ObservableCollection<ChatItem>();

        /// <summary>
        /// Exists any message in chats with IsProgress enabled
        /// </summary>
        public bool IsProgress
        {
            // Worked out on each read by scanning every message of every chat, so a progress
            // message in any chat blocks sending in all of them.
            get
            {
                foreach (ChatItem chat in Chats)
                {
                    foreach (MessageItem message in chat.Messages)
                        if (message.IsProgress)
                            return true;
                }
                return false;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }

        /// <summary>
        /// While false, closing the window only hides it; it must be set true before closing for
        /// the close to go through.
        /// </summary>
        public bool IsClosed { get; set; } = false;
        /// <summary>
        /// Guards Window_Loaded so history is loaded and a new chat opened only once, however often
        /// Loaded fires.
        /// </summary>
        bool IsLoadedWnd = false;
        /// <summary>
        /// Set when the history file exists but could not be read or parsed; SaveHistory then
        /// writes nothing, so that file is not replaced.
        /// </summary>
        bool _historyLoadFailed = false;

        public ScriptGeneratorWindow()
        {
            InitializeComponent();

            // The window binds to itself, so SelectedChat, TextMessage and Chats are reachable as
            // binding paths.
            this.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsLoadedWnd) return;
            IsLoadedWnd = true;

            // The test button appears only when Paths.IsLorrotix is true.
            if (Paths.IsLorrotix)
            {
                but_test.Visibility = System.Windows.Visibility.Visible;
            }
            // History is loaded first, so the fresh chat placed on top gets an id above all loaded
            // ids.
            LoadHistory();
            NewChat();
        }

        private void NewChat()
        {
            try
            {
                // Saving happens before the sweep, and the sweep removes every other untitled
                // chat, so after this only the new chat is untitled.
                SaveHistory();
                RemoveEmptyChats();
                // The id is one above the highest id in the list, so it does not match an existing
                // chat's id after deletions.
                Chats.Insert(0, new ChatItem() { Id = Chats.Count == 0 ? 1 : Chats.Max(c => c.Id) + 1 });
                // The new chat is selected before its greetings are added, because
                // AddAssistantMessage applies regenerate buttons to the selected chat.
                SelectedChat = Chats[0];
                AddAssistantMessage(SelectedChat.Id, Languages.Properties.Resources.ScriptGeneratorStart);
                AddAssistantMessage(SelectedChat.Id, Languages.Properties.Resources.ScriptGeneratorHelp1);
            }
            catch { }
        }
        private void RemoveEmptyChats()
        {
            // Walks by index and steps back after each removal, so the item that slides into the
            // freed slot is also checked; for [empty, empty, titled], both empties go.
            for (int i = 0; i < Chats.Count; i++)
            {
                if (Chats[i].IsEmpty)
                {
                    Chats.RemoveAt(i);
                    i--; //Need for read by new index
                }
            }
        }
        /// <summary>
        /// The same sweep on a plain list, so SaveHistory can drop untitled chats from a copy
        /// without touching the shown Chats.
        /// </summary>
        private void RemoveEmptyChats(ref List<ChatItem> chats)
        {
            for (int i = 0; i < chats.Count; i++)
            {
                if (chats[i].IsEmpty)
                {
                    chats.RemoveAt(i);
                    i--; //Need for read by new index
                }
            }
        }

        /// <summary>
        /// A missing file leaves the list empty, which then brings in the example chats. If the
        /// file exists but cannot be read or parsed, no examples are added and saving stays off so
        /// the file is kept.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                Chats.Clear();
                string json = File.ReadAllText(Paths.FileScriptGeneratorHistoryChats, Encoding.UTF8);
                // Chats are added only after the whole file has parsed, so a parse failure leaves
                // the list empty. An empty file yields null, the loop throws, and the load counts
                // as failed.
                ChatItem[] deserializedChats = JsonConvert.DeserializeObject<ChatItem[]>(json);
                foreach (ChatItem chat in deserializedChats)
                {
                    Chats.Add(chat);
                }
                // Loaded chats lose progress and assistant buttons, so no stale Halt button comes
                // back.
                foreach (ChatItem chat in Chats)
                {
                    chat.ClearButton();
                }
            }
            catch
            {
                // A missing file is a normal first run; only an existing file that failed to load
                // blocks saving.
                if (File.Exists(Paths.FileScriptGeneratorHistoryChats))
                    _historyLoadFailed = true;
            }
            if (Chats.Count == 0 && !_historyLoadFailed)
                AddExampleChats();
            // Chats stored without an id get 1, 2, 3 and so on, in list order.
            int i = 1;
            foreach (ChatItem chat in Chats)
            {
                if (chat.Id == 0)
                    chat.Id = i++;
            }
        }

        /// <summary>
        /// Each example gets its own chat through NewChat and one user request whose Button2 is the
        /// generate caption. The texts for "ru-RU" are used only when Settings.Instance.Language is
        /// exactly that. Each NewChat saves and sweeps untitled chats, so every example must get
        /// its user message before the next NewChat, or it would be removed.
        /// </summary>
        private void AddExampleChats()
        {
            try
            {
                if (Settings.Instance.Language == "ru-RU")
                {
                    NewChat();
                    AddMessage(SelectedChat.Id, "Покажите диалог открытия файла для выбора файла Excel, для каждой строки выбранного файла создайте документ Word с именем файла из первой колонки таблицы и вставьте в этот документ содержимое из второй колонки таблицы, затем сохраните документ Word. Повторите для каждой строки таблицы.", true, null, Languages.Properties.Resources.GenerateScript);
                    NewChat();
                    AddMessage(SelectedChat.Id, "Подключиться к Telegram в режиме клиента. Получить список контактов и вывести их в лог. Получить список чатов и вывести их в лог. Выгрузить все сообщения из группового чата \"Sherpa RPA\" и вывести их в лог. В бесконечном цикле с интервалом в 3 секунды получать новые сообщения Telegram,  если пришло сообщение «stop», то закрыть подключение к Telegram. Если сообщение является файлом, то скачать файл Telegram и поместить его в файл на диске. В противном случае показать сообщение на экране в диалоговом окне, а затем отправить это сообщение назад отправителю.", true, null, Languages.Properties.Resources.GenerateScript);
                    NewChat();
                    AddMessage(SelectedChat.Id, "Открыть таблицу контактов input.xlsx с рабочего стола и шаблон документа offer_template.docx. Прочитать файл input.xlsx построчно и из каждой строчки взять из соответствующих колонок \"Имя получателя\", \"Название компании\" и \"Email\". Заменить в файле offer_template.doc подстановочную переменную %NAME% на значение колонки \"Имя получателя\", а переменную %COMPANY% на значение колонки \"Название компании\". Сохранить измененный документ Word под новым именем, равным %COMANY% с расширением .docx. Отправить письмо на адрес из колонки \"Email\", прикрепить к нему измененный файл шаблона.  Повторить для остальных строчек таблицы контактов.", true, null, Languages.Properties.Resources.GenerateScript);
                }
                else
                {
                    NewChat();
                    AddMessage(SelectedChat.Id, "Show the file opening dialog to select an Excel file, for each row of the selected file, create a Word document with the file name from the first column of the table and paste the contents from the second column of the table into this document, then save the Word document. Repeat for each row of the table.", true, null, Languages.Properties.Resources.GenerateScript);
                    NewChat();
                    AddMessage(SelectedChat.Id, "Connect to Telegram in client mode. Get a list of contacts and output them to the log. Get a list of chats and output them to the log. Download all messages from the group chat \\\"Sherpa RPA\\\" and output them to the log. In an infinite loop with an interval of 3 seconds to receive new Telegram messages, if the message \"stop\" is received, then close the connection to Telegram. If the message is a file, then download the Telegram file and put it in a file on disk. Otherwise, show the message on the screen in a dialog box, and then send this message back to the sender.", true, null, Languages.Properties.Resources.GenerateScript);
                    NewChat();
                    AddMessage(SelectedChat.Id, "Open the input contact table.xlsx from desktop and document template offer_template.docx . Read the input file.xlsx line by line and from each line take from the corresponding columns \"Recipient's name\", \"Company name\" and \"Email\". Replace in the file offer_template.doc the wildcard variable %NAME% to the value of the column \"Recipient name\", and the variable %COMPANY% to the value of the column \"Company name\". Save the modified Word document under a new name equal to %COMPANY% with the extension .docx. Send an email to the address from the \"Email\" column, attach the modified template file to it.  Repeat for the remaining rows of the contact table.", true, null, Languages.Properties.Resources.GenerateScript);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a copy of Chats without untitled chats, so the blank chat on screen is not
        /// stored. It writes nothing after a failed load, and write errors are swallowed.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                if (_historyLoadFailed) return;
                List<ChatItem> mychats = Chats.ToList();
                RemoveEmptyChats(ref mychats);
                string json = JsonConvert.SerializeObject(mychats);
                File.WriteAllText(Paths.FileScriptGeneratorHistoryChats, json, Encoding.UTF8);
            }
            catch { }
        }

        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                System.Drawing.Point newPos = System.Drawing.Point.Empty;
                double newWidth = this.MinWidth;
                double newHeight = this.MinHeight;

                try
                {
                    // Without a stored rectangle the window takes half the main window's width and
                    // a height of 600, centred on it. A main window at 100,50 sized 1200x800 gives
                    // width 600, X = 100+(600-300) = 400 and Y = 50+(400-300) = 150. Otherwise the
                    // rectangle saved by Window_Closing is reused.
                    if (Variables.ChatWindowRect.IsEmpty)
                    {
                        newWidth = MainWidth / 2;
                        newHeight = 600;

                        newPos.X = (int)(MainLeft + (MainWidth / 2 - newWidth / 2));
                        newPos.Y = (int)(MainTop + (MainHeight / 2 - newHeight / 2));
                    }
                    else
                    {
                        newWidth = Variables.ChatWindowRect.Width;
                        newHeight = Variables.ChatWindowRect.Height;
                        newPos.X = (int)Variables.ChatWindowRect.X;
                        newPos.Y = (int)Variables.ChatWindowRect.Y;
                    }
                }
                catch { }

                // Sizes below the window minimums are raised to them; this also covers a failed
                // read above, where the minimums at point 0,0 were kept.
                if (newWidth < this.MinWidth) newWidth = this.MinWidth;
                if (newHeight < this.MinHeight) newHeight = this.MinHeight;

                // The position is passed to ClassSystem.AdjustScreenPosition with the final size
                // before anything is applied to the window.
                newPos = ClassSystem.AdjustScreenPosition(newPos, (int)newWidth, (int)newHeight);

                this.Width = newWidth;
                this.Height = newHeight;

                this.Left = newPos.X;
                this.Top = newPos.Y;
            }
            catch { }
        }
        private void MessageTxtBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Ctrl+Enter with no other modifier sends; plain Enter is left to the text box.
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SendButton_Click(null, null);
                e.Handled = true;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless IsClosed is already true, the close is cancelled. The bounds are stored for
            // SetPosition, history is saved and the window is hidden, so the same instance and its
            // chats can be shown again.
            if (!IsClosed)
            {
                Variables.ChatWindowRect = new Rect(this.Left, Top, ActualWidth, ActualHeight);
                e.Cancel = true;
                SaveHistory();
                this.Hide();
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedChat == null) return;
                if (IsProgress) return;
                if (TextMessage.Length == 0) return;

                // The user message is added first so GenerateMessage can find it by id; it also
                // titles an untitled chat, and the input is cleared only after sending.
                MessageItem message = AddUserMessage(SelectedChat.Id, TextMessage);

                SendPowerShellCnv(message);

                TextMessage = "";
            }
            catch { }
        }

        private void MessageButton1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button == null) return;

                MessageItem message = button.DataContext as MessageItem;
                if (message == null) return;

                // Clicking a user message's button is ignored while anything is in progress; a
                // click on an assistant message's Button1 is still echoed.
                if (message.IsUser && IsProgress) return;

                // The click is echoed as an assistant message with the button caption. Only a user
                // message's button then sends its request again.
                string buttonName = string.Format(Languages.Properties.Resources.UserClickButton, message.Button1);
                AddAssistantMessage(SelectedChat.Id, buttonName);
                if (message.IsUser)
                {
                    SendPowerShellCnv(message);
                }
            }
            catch { }
        }

        private void MessageButton2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button == null) return;

                MessageItem message = button.DataContext as MessageItem;
                if (message == null) return;

                if (message.IsUser && IsProgress) return;

                // The Halt caption on a progress message calls Abort on
                // App.MainModel.cPowerShellCnv instead of echoing the click.
                if (message.Button2 == Languages.Properties.Resources.Halt)
                {
                    App.MainModel.cPowerShellCnv.Abort();
                    return;
                }

                string buttonName = string.Format(Languages.Properties.Resources.UserClickButton, message.Button2);
                AddAssistantMessage(SelectedChat.Id, buttonName);
                if (message.IsUser)
                {
                    SendPowerShellCnv(message);
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Log(ex);
            }
        }

        private void SendPowerShellCnv(MessageItem message)
        {
            try
            {
                if (SelectedChat == null) return;

                int chatId = SelectedChat.Id;
                int messageId = message.Id;

                // The text covers the selected chat up to and including this message only.
                string messageText = GenerateMessage(message.Id);

                MoveUpChat(SelectedChat); //Move chat to first place ...

                // The ids match the parameters of SetSessionData and AddSuccessMessage, which let
                // a result be tied back to this chat and message.
                Send?.Invoke(chatId, messageId, messageText);
                SaveHistory();
            }
            catch
            {
            }
        }

        private void MoveUpChat(ChatItem chat)
        {
            try
            {
                // Empty chats are swept first, so the blank new chat disappears once another chat
                // is used; a chat already at index 0 does not move.
                RemoveEmptyChats();
                for (int i = 0; i < Chats.Count; i++)
                {
                    if (Chats[i] == chat)
                    {
                        if (i == 0) return;
                        Chats.Move(i, 0);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Generate a text message for generation of requested code
        /// </summary>
        /// <param name="id">Message ID for user request</param>
        /// <returns></returns>
        private string GenerateMessage(int id)
        {
            // Builds one request from the user messages up to the one with this id, joined by an
            // "Addition/correction to the task:" header; assistant messages are skipped. The
            // latest SessionData seen before the target goes between #LASTCODESTART and
            // #LASTCODEEND, just before the target's text. Example: user messages 3 "A" with
            // session data and 6 "B", called with 6, give "A", the marker block with the decrypted
            // data, the header, then "B".
            StringBuilder messageBuilder = new StringBuilder();

            try
            {
                if (SelectedChat == null) return messageBuilder.ToString();
                string lastData = "";

                //All messages from start to id (user request)
                foreach (MessageItem message in SelectedChat.Messages)
                {
                    if (!message.IsUser)
                    {
                        //... nothing for assistant ...
                    }
                    else
                    if (message.Id == id)
                    {
                        if (lastData.IsNotEmpty())
                        {
                            messageBuilder.AppendLine("#LASTCODESTART");
                            messageBuilder.AppendLine();
                            messageBuilder.AppendLine("Resulting generation for above mentioned task:");
                            messageBuilder.AppendLine();
                            messageBuilder.AppendLine(ClassSystem.Decrypt(lastData));
                            messageBuilder.AppendLine();
                            messageBuilder.AppendLine("#LASTCODEEND");
                        }

                        if (messageBuilder.Length > 0)
                        {
                            messageBuilder.AppendLine();
                            messageBuilder.AppendLine("Addition/correction to the task:");
                            messageBuilder.AppendLine();
                        }
                        messageBuilder.AppendLine(message.Message);
                        // Later messages are left out, so regenerating an older request resends
                        // only the history before it.
                        break;
                    }
                    else
                    {
                        if (messageBuilder.Length > 0)
                        {
                            messageBuilder.AppendLine();
                            messageBuilder.AppendLine("Addition/correction to the task:");
                            messageBuilder.AppendLine();
                        }
                        messageBuilder.AppendLine(message.Message);

                        if (message.SessionData.IsNotEmpty())
                        {
                            //Save last result for next user task ..
                            lastData = message.SessionData;
                        }
                    }
                }
            }
            catch { }

            // Trimming drops the trailing line break; if an exception stops the loop, the text
            // built so far is returned.
            return messageBuilder.ToString().Trim();
        }

        /// <summary>
        /// Adds a message to the chat with this id, titles the chat if it is still untitled, and
        /// saves. Any failure, including an unknown chat id, returns null.
        /// </summary>
        private MessageItem AddMessage(int chatId, string message, bool isuser, string button1, string button2)
        {
            try
            {
                ChatItem chat = GetChat(chatId);
                MessageItem mi = new MessageItem()
                {
                    Id = chat.Messages.Count + 1,
                    Message = message,
                    IsUser = isuser,
                    Button1 = button1,
                    Button2 = button2,
                };
                chat.Messages.Add(mi);
                chat.CalculateTitle(); //First user message ...
                SaveHistory();
                return mi;
            }
            catch
            {
                return null;
            }
        }

        private void but_newchat_Click(object sender, RoutedEventArgs e)
        {
            NewChat();
        }

        private void ButtonChatClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedChat == null) return;
                // Untitled chats are not offered for deletion.
                if (SelectedChat.IsEmpty) return;

                MessageBoxResult answer = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.AskDeleteChat);
                if (answer == MessageBoxResult.Yes)
                {
                    //Remove chat from list
                    int index = Chats.IndexOf(SelectedChat);
                    Chats.RemoveAt(index);
                    if (Chats.Count == 0)
                    {
                        SaveHistory();
                        NewChat();
                        return;
                    }
                    // The chat above the deleted one is selected, clamped to the list: deleting
                    // index 2 of 4 selects index 1, and deleting index 0 selects the new index 0.
                    index--;
                    if (index < 0) index = 0;
                    if (index >= Chats.Count)
                        index = Chats.Count - 1;

                    SelectedChat = Chats[index];
                    SaveHistory();
                }
            }
            catch { }
        }


        internal MessageItem AddProgressMessage(int chatId = 0)
        {
            // A chatId of 0 means the selected chat; the progress message carries Halt as Button2,
            // and its flag makes IsProgress true until ClearButton resets it.
            if (chatId == 0) chatId = SelectedChat.Id;
            // Regenerate buttons always go on the selected chat's user messages, whatever chatId
            // is.
            SetUserRegenerateButton();
            MessageItem mi = AddMessage(chatId, Languages.Properties.Resources.PowerShellCnvStart, false, null, Languages.Properties.Resources.Halt);
            mi.IsProgress = true;
            return mi;
        }

        internal MessageItem AddAssistantMessage(int chatId = 0, string message = null)
        {
            // A chatId of 0 means the selected chat; assistant messages get no buttons.
            if (chatId == 0) chatId = SelectedChat.Id;
            SetUserRegenerateButton();
            return AddMessage(chatId, message, false, null, null);
        }

        internal MessageItem AddUserMessage(int chatId, string message)
        {
            // User messages start without buttons; SetUserRegenerateButton adds them when an
            // assistant message follows.
            if (chatId == 0) chatId = SelectedChat.Id;
            return AddMessage(chatId, message, true, null, null);
        }

        /// <summary>
        /// Set regenerate button for the user messages of the selected chat
        /// </summary>
        private void SetUserRegenerateButton()
        {
            try
            {
                if (SelectedChat == null)
                    return;

                string word = Languages.Properties.Resources.ReGenerateScript;

                foreach (MessageItem message in SelectedChat.Messages)
                {
                    if (message.IsUser)
                    {
                        // Messages that already show the regenerate caption are skipped; every
                        // other user message, such as an example with a generate button, loses
                        // Button1 and gets regenerate as Button2.
                        if (message.Button2 == word)
                        {
                            continue;
                        }
                        else
                        {
                            message.Button1 = null;
                            message.Button2 = Languages.Properties.Resources.ReGenerateScript;
                            message.OnChanged();
                        }
                    }
                }
            }
            catch { }
        }

        private void but_test_Click(object sender, RoutedEventArgs e)
        {
            // Clears the current tab's content, then sends the fixed text "{TEST}" with chat and
            // message ids of 0.
            App.MainModel.CurrentTabItem.Content.Clear();
            Send?.Invoke(0, 0, "{TEST}");
        }

        private void but_cleardiagram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks before clearing only when the current tab is a diagram with content;
                // answering No keeps it.
                if (App.MainModel.CurrentTabItem.IsDiagram)
                {
                    if (!App.MainModel.CurrentTabItem.Content.IsEmpty)
                    {
                        MessageBoxResult answer = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.AskClearDiagram);
                        if (answer == MessageBoxResult.No) return;
                        App.MainModel.CurrentTabItem.Content.Clear();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores the session on the user message the request was sent for, and ignores an unknown
        /// chat or message id. GenerateMessage later sends this SessionData back as the previous
        /// result.
        /// </summary>
        internal void SetSessionData(int chatId, int messageId, string sessionId, string sessionData)
        {
            try
            {
                ChatItem chat = GetChat(chatId);
                if (chat == null) return;

                MessageItem message = chat.GetMessage(messageId);
                if (message == null) return;

                message.SessionId = sessionId;
                message.SessionData = sessionData;

                SaveHistory();
            }
            catch { }
        }

        private ChatItem GetChat(int id)
        {
            // Linear search; returns null when no chat has this id.
            try 
            {
                foreach (ChatItem chat in Chats)
                {
                    if (chat.Id == id)
                        return chat;
                }
            } 
            catch { }
            return null;
        }

        private void LikeYesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button == null) return;

                MessageItem message = button.DataContext as MessageItem;
                if (message == null) return;

                // ClearButton runs first, so the like buttons vanish and the prompt text switches
                // before feedback is raised.
                message.ClearButton();

                // The session id comes from the message, as set by AddSuccessMessage.
                string sid = message.SessionId;

                Feedback?.Invoke(sid, "YES", "", "");
            }
            catch { }
        }

        private void LikeNoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button == null) return;

                MessageItem message = button.DataContext as MessageItem;
                if (message == null) return;

                message.ClearButton();

                string sid = message.SessionId;
                string additional = "";
                string comment = "";

                FeedbackWindow feedbackWindow = new FeedbackWindow();
                feedbackWindow.Owner = this;
                // The dialog is modal; if it is cancelled, "NO" is still sent with empty
                // additional text and comment.
                if (feedbackWindow.ShowDialog() == true)
                {
                    additional = feedbackWindow.Additional;
                    comment = feedbackWindow.Comment;
                }

                Feedback?.Invoke(sid, "NO", additional, comment);
            }
            catch { }
        }

        internal void AddSuccessMessage(string text, int chatId, int messageId, string sessionId, string sessionData)
        {
            try
            {
                // Session data is stored on the request message first, then the success message is
                // added with the same session id, so its like buttons can report that session.
                SetSessionData(chatId, messageId, sessionId, sessionData);

                MessageItem message = AddAssistantMessage(chatId, text);
                message.IsShowLike = true;
                message.SessionId = sessionId;

                SaveHistory();
            }
            catch { }
        }

        /// <summary>
        /// Signature of Send: chat id, answered user message id and request text.
        /// </summary>
        public delegate void SendHandler(int chatId, int messageId, string messageText);
        /// <summary>
        /// Signature of Feedback: session id, "YES" or "NO", extra text and comment.
        /// </summary>
        public delegate void FeedbackHandler(string sessionId, string status, string additional, string comment );
    }
}
