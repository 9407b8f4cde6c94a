/*
 * Runs a chat panel that drives an assistant which builds and runs diagrams. It keeps a list of
 * chats, saves it encrypted to a history file after most changes, and adds user, assistant and
 * system messages to the current chat. Sending goes through one SherpaAutoDesignerSession per
 * chat, and that session reports back through OnAddLog. OnAddLog moves each report onto the UI
 * dispatcher, and an End report starts a background thread that turns the session data into a
 * tool, may swap it for another tool, waits for the user's confirmation if the tool needs it, runs
 * it and writes the result into a message. The UI thread and the tool thread share the ToolAbort,
 * ToolExecute and ToolCancel flags, LastTool and NameDiagramGetUsedFunctionsFullDefinitions.
 */
#region
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;


using DiagramDesigner.AutoDesigner;
using DiagramDesigner.Infrastructure;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.Services;

using Languages.Properties;

using MahApps.Metro.Controls.Dialogs;

using MegaLogger;
using MM = MahApps.Metro.Controls.Dialogs.MessageDialogStyle;
using Button = System.Windows.Controls.Button;

using MainHelpers;

using MVVM_Framework;


using Newtonsoft.Json;

#endregion

namespace DiagramDesigner.ViewModels
	{
	/// <summary>
	/// Binds chat history, access switches and model choice to the view, and coordinates the
	/// session with the tool thread.
	/// </summary>
	public class AutoDesignerViewModel : ViewModelBase
		{
		#region Properties

		public Logger Log { get; set; } = null;

		public ClassAIHelpers cChat { get; set; } = new ClassAIHelpers();
		/// <summary>
		/// Only one session exists at a time; GetSession replaces it when a different chat is sent.
		/// </summary>
		public SherpaAutoDesignerSession ThisSession { get; set; } = null;
		/// <summary>
		/// Full chat history, newest first: NewChat inserts at index 0 and MoveUpChat moves a sent
		/// chat back to the top.
		/// </summary>
		public ObservableCollection<ChatItem> Chats { get; set; } = new ObservableCollection<ChatItem>();
		public ObservableCollection<ChatItem> ChatsToday { get; set; } = new ObservableCollection<ChatItem>();
		public ObservableCollection<ChatItem> ChatsYesterday { get; set; } = new ObservableCollection<ChatItem>();
		public ObservableCollection<ChatItem> ChatsEarlier { get; set; } = new ObservableCollection<ChatItem>();
		public ObservableCollection<ChatItem> ChatsSearch { get; set; } = new ObservableCollection<ChatItem>();
		ChatItem _ThisChat = null;
		public ChatItem ThisChat
			{
			get
				{
				return _ThisChat;
				}
			set
				{
				_ThisChat = value;
				OnPropertyChanged("ThisChat");
				}
			}
		string _textMessage;
		public string TextMessage
			{
			get
				{
				return _textMessage;
				}
			set
				{
				_textMessage = value;
				OnPropertyChanged("TextMessage");
				}
			}

		public ObservableCollection<UploadFileItem> UploadFiles { get; set; } = new ObservableCollection<UploadFileItem>();
		bool _IsShowUploadFiles = false;
		public bool IsShowUploadFiles
			{
			get
				{
				return _IsShowUploadFiles;
				}
			set
				{
				_IsShowUploadFiles = value;
				OnPropertyChanged("IsShowUploadFiles");
				}
			}

		bool _IsShowDragDrop = false;
		public bool IsShowDragDrop
			{
			get
				{
				return _IsShowDragDrop;
				}
			set
				{
				_IsShowDragDrop = value;
				OnPropertyChanged("IsShowDragDrop");
				}
			}

		/// <summary>
		/// Computed on each read by scanning the current chat's messages, so it has no backing
		/// field; true if any message is still marked in progress.
		/// </summary>
		public bool IsProgress
			{
			get
				{
				foreach (MessageItem message in ThisChat.Messages)
					{
					if (message.IsProgress) return true;
					}
				return false;
				}
			}


		/// <summary>
		/// Each access switch reads and writes Settings.Instance directly and saves the settings on
		/// every set, so a toggle persists at once.
		/// </summary>
		public bool AutoDesignerAccessExecutePS
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessExecutePS;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessExecutePS = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessExecutePS");
				}
			}

		public bool AutoDesignerAccessListFiles
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessListFiles;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessListFiles = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessListFiles");
				}
			}

		public bool AutoDesignerAccessReadFile
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessReadFile;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessReadFile = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessReadFile");
				}
			}
		public bool AutoDesignerAccessWriteFile
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessWriteFile;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessWriteFile = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessWriteFile");
				}
			}

		public bool AutoDesignerAccessListDiagrams
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessListDiagrams;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessListDiagrams = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessListDiagrams");
				}
			}

		public bool AutoDesignerAccessCreateDiagrams
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessCreateDiagrams;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessCreateDiagrams = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessCreateDiagrams");
				}
			}

		public bool AutoDesignerAccessExecuteDiagrams
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessExecuteDiagrams;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessExecuteDiagrams = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessExecuteDiagrams");
				}
			}

		public bool AutoDesignerAccessDeleteDiagrams
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessDeleteDiagrams;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessDeleteDiagrams = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessDeleteDiagrams");
				}
			}

		public bool AutoDesignerAccessErrorAddScreenshot
			{
			get
				{
				return Settings.Instance.AutoDesignerAccessErrorAddScreenshot;
				}
			set
				{
				Settings.Instance.AutoDesignerAccessErrorAddScreenshot = value;
				Settings.Instance.Save();
				OnPropertyChanged("AutoDesignerAccessErrorAddScreenshot");
				}
			}

		public string ModelAutoDesigner
			{
			get
				{
				return Settings.Instance.ModelAutoDesigner;
				}
			set
				{
				Settings.Instance.ModelAutoDesigner = value;
				Settings.Instance.Save();
				OnPropertyChanged("ModelAutoDesigner");
				}
			}

		/// <summary>
		/// Exposed under this name but backed by Settings.Instance.ModelZenratoAIServer.
		/// </summary>
		public string ModelSherpaAIServer
			{
			get
				{
				return Settings.Instance.ModelZenratoAIServer;
				}
			set
				{
				Settings.Instance.ModelZenratoAIServer = value;
				Settings.Instance.Save();
				OnPropertyChanged("ModelSherpaAIServer");
				}
			}

		public ObservableCollection<string> ListModelAutoDesigner { get; set; } = new ObservableCollection<string>();

		/// <summary>
		/// Copied from the settings once in the constructor; later sets of ModelAutoDesigner do not
		/// change it here.
		/// </summary>
		public string ChatCompletionsModel = "";

		#endregion

		#region Methods

		/// <summary>
		/// The handler is attached first, so every later change to UploadFiles updates
		/// IsShowUploadFiles. A stored model that is not one of the two list entries is reset: for
		/// example "X" becomes "" and then "Default".
		/// </summary>
		public AutoDesignerViewModel()
			{
			UploadFiles.CollectionChanged += UploadFiles_CollectionChanged;

			ListModelAutoDesigner.Clear();
			ListModelAutoDesigner.Add("Default");
			ListModelAutoDesigner.Add("Sherpa AI Server");

			if (!ListModelAutoDesigner.Contains(Settings.Instance.ModelAutoDesigner)) Settings.Instance.ModelAutoDesigner = "";

			if (Settings.Instance.ModelAutoDesigner.IsEmpty())
				{
				Settings.Instance.ModelAutoDesigner = ListModelAutoDesigner[0];
				}
			ChatCompletionsModel = Settings.Instance.ModelAutoDesigner;
			InitializeLog();
			}
		Thread ToolThread = null;

		/// <summary>
		/// Set from the UI thread by Abort, Execute and Cancel, and polled every 500 ms by
		/// ToolThreadProcessed; AddLog resets all three before each new tool thread starts.
		/// </summary>
		public bool ToolAbort = false;
		public bool ToolExecute = false;
		public bool ToolCancel = false;

		/// <summary>
		/// Holds the diagram whose function definitions were fetched last. SendMessage clears it,
		/// so a create_diagram step after a new send is first turned into a definitions request.
		/// </summary>
		public string NameDiagramGetUsedFunctionsFullDefinitions = "";

		public void InitializeLog()
			{
			Log = Logger.InitializeDates(MainHelpers.Paths.PathAutoDesignerLog, "", 20000000L, 7);
			}

		/// <summary>
		/// True when the history file exists but could not be read, decrypted or parsed;
		/// SaveHistory then returns early, so the unreadable file is not overwritten.
		/// </summary>
		private bool historyLoadFailed = false;

		private void UploadFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
			IsShowUploadFiles = UploadFiles.Count > 0;
			}

		/// <summary>
		/// Reads, decrypts and deserializes the history, and runs Update, RemoveTrash and
		/// ClearButton on each chat before listing it. On failure the flag is set only if the file
		/// exists, so a missing file still allows saving later. A fresh chat is always started at
		/// the end.
		/// </summary>
		internal void LoadHistory()
			{
			try
				{
				historyLoadFailed = false;
				Chats.Clear();
				string jsons = File.ReadAllText(MainHelpers.Paths.FileScriptGeneratorHistoryChats, Encoding.UTF8);
				jsons = ClassSystem.Decrypt(jsons);
				var chats = JsonConvert.DeserializeObject<ChatItem[]>(jsons);
				foreach (var chat in chats)
					{
					chat.Update();
					chat.RemoveTrash();
					chat.ClearButton();
					Chats.Add(chat);
					}
				}
			catch { historyLoadFailed = File.Exists(MainHelpers.Paths.FileScriptGeneratorHistoryChats); }
			NewChat();
			}
		/// <summary>
		/// Serializes a copy of Chats with empty chats dropped from the copy only, then encrypts
		/// and writes it; any error is ignored.
		/// </summary>
		internal void SaveHistory()
			{
			try
				{
				if (historyLoadFailed) return;
				var chats = Chats.ToList();
				RemoveEmptyChats(ref chats);
				string jsons = JsonConvert.SerializeObject(chats);
				jsons = ClassSystem.Crypt(jsons);
				File.WriteAllText(MainHelpers.Paths.FileScriptGeneratorHistoryChats, jsons, Encoding.UTF8);
				}
			catch { }
			}

		/// <summary>
		/// Empty chats are removed first, so starting new chats over and over does not pile up
		/// blank entries. The opening system message is frozen, and the new chat goes to the top of
		/// the list.
		/// </summary>
		public void NewChat()
			{
			try
				{
				RemoveEmptyChats();
				UploadFiles.Clear();
				SaveHistory();
				ThisChat = new ChatItem();
				AddSystemMessage(Resources.SherpaAutoDesignerStart).IsFreeze = true;
				Chats.Insert(0, ThisChat);
				}
			catch { }
			}

		private void RemoveEmptyChats()
			{
			// The index steps back after each removal so the item that shifts into that slot is
			// also checked: [empty, empty, full] becomes [full].
			for (int i = 0; i < Chats.Count; i++)
				{
				if (Chats[i].IsEmpty)
					{
					Chats.RemoveAt(i);
					i--;
					}
				}
			}

		private void RemoveEmptyChats(ref List<ChatItem> chats)
			{
			for (int i = 0; i < chats.Count; i++)
				{
				if (chats[i].IsEmpty)
					{
					chats.RemoveAt(i);
					i--;
					}
				}
			}

		/// <summary>
		/// Each of these wrappers sets exactly one role flag on the new message.
		/// </summary>
		internal MessageItem AddAssistantMessage(string messagetext, string button1 = null, string button2 = null)
			{
			return AddMessage(messagetext, button1, button2, null, false, true, false);
			}

		internal MessageItem AddUserMessage(string messagetext, string button1 = null, string button2 = null, UploadFileItem[] uploadFiles = null)
			{
			return AddMessage(messagetext, button1, button2, uploadFiles, true, false, false);
			}

		internal MessageItem AddSystemMessage(string messagetext, string button1 = null, string button2 = null)
			{
			return AddMessage(messagetext, button1, button2, null, false, false, true);
			}
		/// <summary>
		/// Wraps each upload as a FileItem and calls RemoveTrash on the chat before adding the
		/// message. It then recalculates the title, stamps the update time and saves the history.
		/// Returns null if anything throws, for example when ThisChat is null.
		/// </summary>
		private MessageItem AddMessage(string messagetext, string button1 = null, string button2 = null, UploadFileItem[] uploadFiles = null, bool isUser = false, bool isAssistant = false, bool isSystem = false)
			{
			try
				{
				MessageItem message = new MessageItem()
					{
					Message = messagetext,
					IsUser = isUser,
					IsAssistant = isAssistant,
					IsSystem = isSystem,
					Button1 = button1,
					Button2 = button2
					};
				if (uploadFiles != null)
					{
					foreach (var uploadFile in uploadFiles)
						{
						FileItem fi = new FileItem(uploadFile.FullName);
						message.Files.Add(fi);
						}
					}
				ThisChat.RemoveTrash();
				ThisChat.Messages.Add(message);
				ThisChat.CalculateTitle();
				ThisChat.UpdateDate = DateTime.Now;
				SaveHistory();
				return message;
				}
			catch { return null; }
			}



		/// <summary>
		/// A path that throws stops the loop, but files already added stay in UploadFiles.
		/// </summary>
		public void AddFiles(string[] files)
			{
			try
				{
				foreach (string file in files)
					{
					UploadFileItem fi = new UploadFileItem(file);
					UploadFiles.Add(fi);
					}
				}
			catch { }
			}
		/// <summary>
		/// Returns early while the session is busy, which leaves the typed text and uploads in
		/// place. Otherwise the input and uploads are cleared only after Send returns, and the chat
		/// moves to the top and is saved.
		/// </summary>
		public void SendMessage()
			{
			try
				{
				NameDiagramGetUsedFunctionsFullDefinitions = "";
				var session = GetSession(ThisChat);
				if (session.IsBusy) return;
				session.Send();
				MoveUpChat(ThisChat);
				SaveHistory();
				TextMessage = "";
				UploadFiles.Clear();
				}
			catch { }
			}

		/// <summary>
		/// Sends again on the same session without the busy check and without touching the input;
		/// the tool thread posts it when a tool asks for a follow-up.
		/// </summary>
		public void Continue()
			{
			try
				{
				var session = GetSession(ThisChat);
				session.Send();
				}
			catch { }
			}

		private void DeleteMessage(MessageItem message)
			{
			try
				{
				// Matches by UniqueId and stops at the first match; the break also ends the
				// foreach before the changed collection is enumerated again.
				foreach (MessageItem m in ThisChat.Messages)
					{
					if (m.UniqueId == message.UniqueId)
						{
						ThisChat.Messages.Remove(m);
						break;
						}
					}
				SaveHistory();
				}
			catch { }
			}
		/// <summary>
		/// Compares by reference after dropping empty chats; a chat already at index 0 is left
		/// where it is.
		/// </summary>
		private void MoveUpChat(ChatItem chat)
			{
			try
				{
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
		/// Sets the flag the tool thread polls and also aborts the running session, if there is
		/// one.
		/// </summary>
		internal void Abort()
			{
			ToolAbort = true;
			ThisSession?.Abort();
			}

		/// <summary>
		/// Execute and Cancel only set flags; they release the tool thread's confirmation wait
		/// loop.
		/// </summary>
		internal void Execute()
			{
			ToolExecute = true;
			}

		internal void Cancel()
			{
			ToolCancel = true;
			}


		/// <summary>
		/// Reuses the session when it belongs to a chat with the same UniqueId; otherwise a new
		/// session replaces it. For example, switching from chat A to chat B and sending creates a
		/// session for B.
		/// </summary>
		internal SherpaAutoDesignerSession GetSession(ChatItem chat)
			{
			if (ThisSession == null)
				{
				ThisSession = new SherpaAutoDesignerSession(this, chat);
				return ThisSession;
				}
			if (ThisSession.Chat.UniqueId == chat.UniqueId)
				{
				return ThisSession;
				}
			else
				{
				ThisSession = new SherpaAutoDesignerSession(this, chat);
				return ThisSession;
				}
			}

		/// <summary>
		/// Can be called from any thread; BeginInvoke queues AddLog on the UI thread and returns
		/// without waiting.
		/// </summary>
		public void OnAddLog(SherpaAutoDesignerStatusEnum status, string text, object sessionData)
			{
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				AddLog(status, text, sessionData);
			}), DispatcherPriority.Normal);
			}
		/// <summary>
		/// The last tool that finished normally; the execute_diagram and correct_selector branches
		/// read it.
		/// </summary>
		AutoDesignerToolBase LastTool = null;
		/// <summary>
		/// Start adds an in-progress system message with an abort button. Error shows sessionData
		/// to the user and logs text. Info shows and logs text, and Abort appends text to the abort
		/// notice. End adds any reply text and starts the tool thread. Other statuses are ignored.
		/// </summary>
		private void AddLog(SherpaAutoDesignerStatusEnum status, string text, object sessionData)
			{
			try
				{

				if (status == SherpaAutoDesignerStatusEnum.Start)
					{
					var mess = AddSystemMessage(Resources.SherpaAutoDesignerProcessed, null, Resources.SherpaAutoDesignerAbort);
					mess.IsProgress = true;
					return;
					}
				if (status == SherpaAutoDesignerStatusEnum.Error)
					{
					AddSystemMessage(string.Format(Resources.SherpaAutoDesignerError, $"{sessionData}"));
					try
						{
						Log.Error(text);
						}
					catch { }
					return;
					}
				if (status == SherpaAutoDesignerStatusEnum.Info)
					{
					AddSystemMessage(text);
					try
						{
						Log.Information(text);
						}
					catch { }
					return;
					}
				if (status == SherpaAutoDesignerStatusEnum.Abort)
					{
					string txt = Resources.SherpaAutoDesignerAbort2;
					if (text.IsNotEmpty()) txt += " " + text;
					AddSystemMessage(txt);
					return;
					}
				if (status == SherpaAutoDesignerStatusEnum.End)
					{
					if (text.IsNotEmpty())
						{
						var assistentMessage = AddAssistantMessage(text);
						SaveHistory();
						}
					ToolAbort = false;
					ToolExecute = false;
					ToolCancel = false;
					// The flags are reset before the thread starts, so clicks left over from an
					// earlier tool cannot affect it. The thread is a background thread, so it does
					// not keep the process alive.
					ToolThread = new Thread(ToolThreadProcessed);
					ToolThread.IsBackground = true;
					ToolThread.Start(sessionData);
					return;
					}
				}
			catch { }
			}

		/// <summary>
		/// Each pass of the loop handles one tool. Only the correct_selector case repeats, with new
		/// session data; every other path ends the loop or returns.
		/// </summary>
		public void ToolThreadProcessed(object obj)
			{
			try
				{
				AutoDesignerToolBase finalTool;
				while (true)
					{

					MessageSessionData data = (MessageSessionData)obj;
					AutoDesignerToolBase tool = AutoDesignerToolBase.Create(data);
					// When no tool can be built from the session data, a system message is shown
					// and the thread ends.
					if (tool == null)
						{
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							AddSystemMessage("Ошибка обработки. Попробуйте скорректировать запрос.");
						}), DispatcherPriority.Normal);
						return;
						}
					// A create_diagram step for a diagram whose definitions were not fetched yet
					// is swapped for a definitions request that carries the code. For example, the
					// first create for "A" is swapped because "" differs from "A"; the next block
					// records "A", so a later create for "A" runs as is.
					if (tool is AutoDesignerTool_create_diagram tool1)
						{
						if (NameDiagramGetUsedFunctionsFullDefinitions != tool1.diagram_name)
							{
							tool = new AutoDesignerTool_get_used_functions_full_definitions(tool1)
								{
								diagram_name = tool1.diagram_name,
								diagram_prototype_code = tool1.diagram_code,
								IsReplaceCreateDiagram = true
								};
							}
						}

					if (tool is AutoDesignerTool_get_used_functions_full_definitions tool10)
						{
						NameDiagramGetUsedFunctionsFullDefinitions = tool10.diagram_name;
						}

					// A question or file content that contains block prototypes is also swapped
					// for a definitions request carrying that text.
					if (tool is AutoDesignerTool_ask_followup_question tool2)
						{
						List<string> funcs = AutoDesignerHelpers.CollectBlockPrototypesStep3(tool2.question);
						if (funcs.Count > 0)
							{
							tool = new AutoDesignerTool_get_used_functions_full_definitions(tool2)
								{
								diagram_prototype_code = tool2.question
								};
							}
						}

					if (tool is AutoDesignerTool_write_to_file tool3)
						{
						List<string> funcs = AutoDesignerHelpers.CollectBlockPrototypesStep3(tool3.content);
						if (funcs.Count > 0)
							{
							tool = new AutoDesignerTool_get_used_functions_full_definitions(tool3)
								{
								diagram_prototype_code = tool3.content
								};
							}
						}

					// When the previous finished tool was a definitions request, the diagram is
					// first created from its prototype code. The thread waits for it while
					// checking abort every 500 ms.
					if (tool is AutoDesignerTool_execute_diagram tool11)
						{
						//execute_diagram
						//Перед запуском нужно создать диаграмму в выбранном НоуХау
						//Для этого получаем код диаграммы из предыдущего шага
						if (LastTool != null && LastTool is AutoDesignerTool_get_used_functions_full_definitions tool12)
							{
							AutoDesignerTool_create_diagram createTool = new AutoDesignerTool_create_diagram(tool12)
								{
								diagram_code = tool12.diagram_prototype_code
								};
							createTool.Execute();
							while (createTool.IsProcess)
								{
								Thread.Sleep(500);
								if (ToolAbort)
									{
									createTool.Abort();
									break;
									}
								}
							}
						}

					MessageItem message = null;
					// message is assigned inside this queued delegate; the later delegates use the
					// same dispatcher and priority and run after it, so they see it set.
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						message = AddAssistantMessage("");
						if (tool.ExpanderTitle.IsNotEmpty())
							{
							message.IsExpander = true;
							message.ExpanderTitle = tool.ExpanderTitle;
							message.ExpanderMessage = tool.ExpanderMessage;
							}
						else
							{
							message.Message = "Пожалуйста подождите. Идет обработка запроса...";
							}

						message.OnChanged();
						SaveHistory();
					}), DispatcherPriority.Normal);

					// Shows the run prompt with Execute and Cancel buttons, then polls every 500
					// ms until one of the flags is set. Cancel deletes the message and ends
					// without running the tool.
					if (!tool.CanExecute)
						{
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							message.Message = Resources.SherpaAutoDesignerNeedRun;
							message.Button1 = Resources.SherpaAutoDesignerExecute;
							message.Button2 = Resources.SherpaAutoDesignerCancel;
							message.OnChanged();
						}), DispatcherPriority.Normal);
						while (true)
							{
							Thread.Sleep(500);
							if (ToolExecute)
								{
								break;
								}
							if (ToolCancel)
								{
								break;
								}
							}
						if (ToolCancel)
							{
							Application.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								DeleteMessage(message);
							}), DispatcherPriority.Normal);
							return; //Если нажали кнопку проигнорировать
							}
						}

					// Switches the message to progress state with only the abort button.
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						message.IsProgress = true;
						message.Button1 = null;
						message.Button2 = Resources.SherpaAutoDesignerAbort;
						message.OnChanged();
					}), DispatcherPriority.Normal);

					if (MainHelpers.Paths.IsAutoDesignerTest)
						{
						Log.Log("Execute: " + tool.GetType().Name);
						}

					// Runs the tool and polls IsProcess every 500 ms. On abort the tool is
					// stopped, its message is deleted and the thread returns, so LastTool stays as
					// it was.
					tool.Execute();
					while (tool.IsProcess)
						{
						Thread.Sleep(500);
						if (ToolAbort)
							{
							tool.Abort();
							break;
							}
						}
					if (ToolAbort)
						{
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							DeleteMessage(message);
						}), DispatcherPriority.Normal);
						return; //Если нажали кнопку прервать 
						}
					if (MainHelpers.Paths.IsAutoDesignerTest)
						{
						Log.Log("ExecuteResult: " + tool.ExecuteResult);
						Log.Log("ExecuteResultMessage: " + tool.ExecuteResultMessage);
						}

					// Tools with an expander title keep ExecuteResult in the session data, append
					// the result text and attach the data to the message. Other tools replace the
					// message text with the result and clear SessionData. An error screenshot is
					// attached once, and its path is then cleared.
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						message.IsProgress = false;
						message.Button1 = null;
						message.Button2 = null;
						if (tool.ExpanderTitle.IsNotEmpty())
							{
							data.ToolResult = tool.ExecuteResult;
							if (tool.ExecuteResultMessage.IsNotEmpty())
								{
								message.ExpanderMessage += ("Результат:" + Environment.NewLine + tool.ExecuteResultMessage);
								}
							message.SessionData = data;
							}
						else
							{
							message.Message = tool.ExecuteResultMessage;
							message.SessionData = null;
							}
						if (tool.IsExecuteError && File.Exists(Variables.ErrorFileScreenshot))
							{
							message.Files.Add(new FileItem(Variables.ErrorFileScreenshot));
							Variables.ErrorFileScreenshot = "";
							}
						message.OnChanged();
						SaveHistory();
					}), DispatcherPriority.Normal);

					// When correct_selector asks to continue and the previous finished tool was
					// execute_diagram with session data, the loop runs again on that data instead
					// of ending.
					if (tool is AutoDesignerTool_correct_selector tool13)
						{
						if (tool13.IsContinueWork)
							{
							if (LastTool is AutoDesignerTool_execute_diagram tool14)
								{
								if (tool14.SessionData != null)
									{
									obj = tool14.SessionData;
									continue;
									}
								}
							}
						}
					finalTool = tool;
					break;
					}

				// Updated only when the loop ends normally, not on the early returns.
				LastTool = finalTool;

				// Posts Continue to the UI thread so the tool result goes back to the session.
				if (finalTool.AfterExecuteSendMessage)
					{
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						Continue();
					}), DispatcherPriority.Normal);
					}


				}
			catch (Exception fs)
				{
				// Any exception ends the thread; the handle is cleared and the exception goes to
				// the process log.
				ToolThread = null;
				App.cLog.WriteProcessLog(fs);
				}
			}
		#endregion

		}
	}
