/*
 * A WPF settings dialog that binds to itself and writes each change straight into the shared
 * Settings.Instance object. The constructor copies every stored value into the backing fields, and
 * Window_Loaded then makes the window its own DataContext so the XAML bindings read and write
 * these properties. Each property setter saves to disk immediately when its value changes, so
 * there is no OK or Cancel step and closing the window discards nothing. Numeric settings are held
 * as strings for text boxes and converted with ToInt when saved. The remaining handlers move focus
 * on Enter, launch a firewall helper for the remote debug ports, and store a password.
 */
using System;
using DiagramDesigner.Infrastructure;
using MainHelpers;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace DiagramDesigner.Windows
{

	public partial class SettingWindow : Window, System.ComponentModel.INotifyPropertyChanged
	{

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The name is filled in by CallerMemberName when a property calls this without an
		/// argument; a null name raises nothing.
		/// </summary>
		public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
		{
			if (name != null) PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}


		/// <summary>
		/// Becomes true only in OnClosed, so code holding a reference to this window can tell
		/// whether it has already been closed.
		/// </summary>
		public bool IsClosed { get; private set; } = false;

		/// <summary>
		/// Every setting property below follows this shape: skip equal values, update the backing
		/// field, copy the value into Settings.Instance, then call Save so each single change is
		/// persisted at once.
		/// </summary>
		public bool SettingRunMinimize
		{
			get => _SettingRunMinimize;
			set
			{
				if (_SettingRunMinimize != value)
				{
					_SettingRunMinimize = value;
					Settings.Instance.SettingRunMinimize = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingRunMinimize = false;

		public bool SettingDebugMinimize
		{
			get => _SettingDebugMinimize;
			set
			{
				if (_SettingDebugMinimize != value)
				{
					_SettingDebugMinimize = value;
					Settings.Instance.SettingDebugMinimize = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingDebugMinimize = false;

		public bool SettingRunClearLog
		{
			get => _SettingRunClearLog;
			set
			{
				if (_SettingRunClearLog != value)
				{
					_SettingRunClearLog = value;
					Settings.Instance.SettingRunClearLog = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingRunClearLog = false;

		public bool SettingSingleRowTabs
		{
			get => _SettingSingleRowTabs;
			set
			{
				if (_SettingSingleRowTabs != value)
				{
					_SettingSingleRowTabs = value;
					Settings.Instance.SingleRowTabs = value;
					Settings.Instance.Save();
					// This setter alone also calls App.MainModel.NeedRestart after the value has
					// been saved.
					App.MainModel.NeedRestart();
				}
			}
		}
		bool _SettingSingleRowTabs = false;

		public bool SettingEnableGrid
		{
			get => _SettingEnableGrid;
			set
			{
				if (_SettingEnableGrid != value)
				{
					_SettingEnableGrid = value;
					Settings.Instance.SettingEnableGrid = value;
					Settings.Instance.Save();
					// Only this property and SettingEnableAutoSave raise PropertyChanged, so
					// bindings that depend on either flag re-read it; the other setters raise
					// nothing.
					OnPropertyChanged("SettingEnableGrid");
				}
			}
		}
		bool _SettingEnableGrid = false;

		public string SettingGridValue
		{
			get => _SettingGridValue;
			set
			{
				if (_SettingGridValue != value)
				{
					// The backing field keeps the text exactly as typed, while the saved number is
					// corrected: "0" or "-3" saves 5 even though the box still shows the typed
					// text, and the next time the window opens it shows 5.
					_SettingGridValue = value;
					int val = value.ToInt();
					if (val <= 0) val = 5;
					Settings.Instance.SettingGridValue = val;
					Settings.Instance.Save();
				}
			}
		}
		/// <summary>
		/// The initial "5" holds only until the constructor replaces it with the stored value.
		/// </summary>
		string _SettingGridValue = "5";


		public bool SettingAutoConnectBlock
		{
			get => _SettingAutoConnectBlock;
			set
			{
				if (_SettingAutoConnectBlock != value)
				{
					_SettingAutoConnectBlock = value;
					Settings.Instance.SettingAutoConnectBlock = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingAutoConnectBlock = false;


		public bool StrictValidationExpressions
		{
			get => _StrictValidationExpressions;
			set
			{
				if (_StrictValidationExpressions != value)
				{
					_StrictValidationExpressions = value;
					Settings.Instance.StrictValidationExpressions = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _StrictValidationExpressions = false;



		public bool SettingAutoPositioningBlock
		{
			get => _SettingAutoPositioningBlock;
			set
			{
				if (_SettingAutoPositioningBlock != value)
				{
					_SettingAutoPositioningBlock = value;
					Settings.Instance.SettingAutoPositioningBlock = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingAutoPositioningBlock = false;

		public bool SettingAutoGlueBlocks
		{
			get => _SettingAutoGlueBlocks;
			set
			{
				if (_SettingAutoGlueBlocks != value)
				{
					_SettingAutoGlueBlocks = value;
					Settings.Instance.SettingAutoGlueBlocks = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingAutoGlueBlocks = false;


		public bool CompileInvokeCodeBlocksAfterClose
		{
			get => _CompileInvokeCodeBlocksAfterClose;
			set
			{
				if (_CompileInvokeCodeBlocksAfterClose != value)
				{
					_CompileInvokeCodeBlocksAfterClose = value;
					Settings.Instance.CompileInvokeCodeBlocksAfterClose = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _CompileInvokeCodeBlocksAfterClose = false;

		public bool DeleteUnusedImages
		{
			get => _DeleteUnusedImages;
			set
			{
				if (_DeleteUnusedImages != value)
				{
					_DeleteUnusedImages = value;
					Settings.Instance.DeleteUnusedImages = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _DeleteUnusedImages = false;

		public bool InvertAltKeyOnDrag
		{
			get => _InvertAltKeyOnDrag;
			set
			{
				if (_InvertAltKeyOnDrag != value)
				{
					_InvertAltKeyOnDrag = value;
					Settings.Instance.InvertAltKeyOnDrag = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _InvertAltKeyOnDrag = false;

		public bool ForVariableEditUseExpression
		{
			get => _ForVariableEditUseExpression;
			set
			{
				if (_ForVariableEditUseExpression != value)
				{
					_ForVariableEditUseExpression = value;
					Settings.Instance.ForVariableEditUseExpression = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _ForVariableEditUseExpression = false;


		public bool SettingDisableUndoRedo
		{
			get => _SettingDisableUndoRedo;
			set
			{
				if (_SettingDisableUndoRedo != value)
				{
					_SettingDisableUndoRedo = value;
					Settings.Instance.SettingDisableUndoRedo = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingDisableUndoRedo = false;

		public bool SettingEnableAutoSave
		{
			get => _SettingEnableAutoSave;
			set
			{
				if (_SettingEnableAutoSave != value)
				{
					_SettingEnableAutoSave = value;
					Settings.Instance.SettingEnableAutoSave = value;
					Settings.Instance.Save();
					OnPropertyChanged("SettingEnableAutoSave");
				}
			}
		}
		bool _SettingEnableAutoSave = false;

		public string SettingAutoSaveValue
		{
			get => _SettingAutoSaveValue;
			set
			{
				if (_SettingAutoSaveValue != value)
                {
					_SettingAutoSaveValue = value;
					// The same rule as the grid size applies: any result of zero or less is saved
					// as 5.
					int val = value.ToInt();
					if (val <= 0) val = 5;
					Settings.Instance.SettingAutoSaveValue = val;
					Settings.Instance.Save();
				}
			}
		}
		string _SettingAutoSaveValue = "5";



		public bool ExpressionWindowUseOwner
		{
			get => _ExpressionWindowUseOwner;
			set
			{
				if (_ExpressionWindowUseOwner != value)
				{
					_ExpressionWindowUseOwner = value;
					Settings.Instance.ExpressionWindowUseOwner = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _ExpressionWindowUseOwner = false;





		public string DebugRemotePortAssistant
		{
			get => _DebugRemotePortAssistant;
			set
			{
				if (_DebugRemotePortAssistant != value)
				{
					_DebugRemotePortAssistant = value;
					// A result of zero or less, for example from "0", saves the default 18930
					// instead.
					int port = value.ToInt();
					if (port <= 0) port = 18930;
					Settings.Instance.DebugRemotePortAssistant = port;
					Settings.Instance.Save();
				}
			}
		}
		string _DebugRemotePortAssistant = "18930";

		public string DebugRemotePortRobot
		{
			get => _DebugRemotePortRobot;
			set
			{
				if (_DebugRemotePortRobot != value)
				{
					_DebugRemotePortRobot = value;
					int port = value.ToInt();
					// The robot port has its own default, 18931, used the same way.
					if (port <= 0) port = 18931;
					Settings.Instance.DebugRemotePortRobot = port;
					Settings.Instance.Save();
				}
			}
		}
		string _DebugRemotePortRobot = "18931";


		public string AlignmentConnections
		{
			get => _AlignmentConnections;
			set
			{
				if (_AlignmentConnections != value)
				{
					_AlignmentConnections = value;
					// The chosen text is saved as given; nothing here checks it against
					// AlignmentConnectionsType.
					Settings.Instance.AlignmentConnections = value;
					Settings.Instance.Save();
				}
			}
		}
		string _AlignmentConnections = "Angle";		
		/// <summary>
		/// Holds the three choices the constructor adds ("None", "Angle" and "Move") for the
		/// alignment selector.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<string> AlignmentConnectionsType { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();

		public string PlaySoundPauseTime
		{
			get => _PlaySoundPauseTime;
			set
			{
				if (_PlaySoundPauseTime != value)
				{
					_PlaySoundPauseTime = value;
					int val = value.ToInt();
					// Unlike the other numeric settings, zero is accepted here; only negative
					// results are raised to 0, so "-5" saves 0.
					if (val < 0) val = 0;
					Settings.Instance.PlaySoundPauseTime = val;
					Settings.Instance.Save();
				}
			}
		}
		string _PlaySoundPauseTime = "20";


		public bool SettingAutoInsertBlock
		{
			get => _SettingAutoInsertBlock;
			set
			{
				if (_SettingAutoInsertBlock != value)
				{
					_SettingAutoInsertBlock = value;
					Settings.Instance.SettingAutoInsertBlock = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingAutoInsertBlock = false;

		public bool SettingAutoReplaceBlock
		{
			get => _SettingAutoReplaceBlock;
			set
			{
				if (_SettingAutoReplaceBlock != value)
				{
					_SettingAutoReplaceBlock = value;
					Settings.Instance.SettingAutoReplaceBlock = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _SettingAutoReplaceBlock = false;


		public bool AutoIncrementVersionOnPublic
		{
			get => _AutoIncrementVersionOnPublic;
			set
			{
				if (_AutoIncrementVersionOnPublic != value)
				{
					_AutoIncrementVersionOnPublic = value;
					Settings.Instance.AutoIncrementVersionOnPublic = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _AutoIncrementVersionOnPublic = false;
		


		public bool DisabledMoveBlocks
		{
			get => _DisabledMoveBlocks;
			set
			{
				if (_DisabledMoveBlocks != value)
				{
					_DisabledMoveBlocks = value;
					Settings.Instance.DisabledMoveBlocks = value;
					Settings.Instance.Save();
				}
			}
		}
		bool _DisabledMoveBlocks = false;

		public string CertificateThumbprint
		{
			get => _CertificateThumbprint;
			set
			{
				if (_CertificateThumbprint != value)
				{
					_CertificateThumbprint = value;
					// The thumbprint text is stored verbatim, with no conversion or check.
					Settings.Instance.CertificateThumbprint = value;
					Settings.Instance.Save();
				}
			}
		}
		string _CertificateThumbprint = "";

		/// <summary>
		/// InitializeComponent runs first, then the alignment choices are added, then the stored
		/// values are loaded.
		/// </summary>
		public SettingWindow()
		{
			InitializeComponent();

			AlignmentConnectionsType.Add("None");
			AlignmentConnectionsType.Add("Angle");
			AlignmentConnectionsType.Add("Move");

            // The constructor assigns backing fields rather than properties, so loading triggers
            // no Save and no NeedRestart call; integer settings are turned into strings here to
            // match their text-box properties.
            _SettingRunMinimize = Settings.Instance.SettingRunMinimize;
			_SettingDebugMinimize = Settings.Instance.SettingDebugMinimize;
			_SettingRunClearLog = Settings.Instance.SettingRunClearLog;
			_SettingEnableGrid = Settings.Instance.SettingEnableGrid;
			_SettingGridValue = Settings.Instance.SettingGridValue.ToString();
			_SettingAutoConnectBlock = Settings.Instance.SettingAutoConnectBlock;
			_StrictValidationExpressions = Settings.Instance.StrictValidationExpressions;
			_SettingSingleRowTabs = Settings.Instance.SingleRowTabs;
			_SettingAutoPositioningBlock = Settings.Instance.SettingAutoPositioningBlock;
			_SettingAutoGlueBlocks = Settings.Instance.SettingAutoGlueBlocks;
			_CompileInvokeCodeBlocksAfterClose = Settings.Instance.CompileInvokeCodeBlocksAfterClose;
			_DeleteUnusedImages = Settings.Instance.DeleteUnusedImages;
			_InvertAltKeyOnDrag = Settings.Instance.InvertAltKeyOnDrag;
			_ForVariableEditUseExpression = Settings.Instance.ForVariableEditUseExpression;
			_SettingDisableUndoRedo = Settings.Instance.SettingDisableUndoRedo;
			_SettingEnableAutoSave = Settings.Instance.SettingEnableAutoSave;
			_SettingAutoSaveValue = Settings.Instance.SettingAutoSaveValue.ToString();
			_ExpressionWindowUseOwner = Settings.Instance.ExpressionWindowUseOwner;

			_DebugRemotePortAssistant = Settings.Instance.DebugRemotePortAssistant.ToString();
			_DebugRemotePortRobot = Settings.Instance.DebugRemotePortRobot.ToString();

			_AlignmentConnections = Settings.Instance.AlignmentConnections;
			_PlaySoundPauseTime = Settings.Instance.PlaySoundPauseTime.ToString();

			_SettingAutoInsertBlock = Settings.Instance.SettingAutoInsertBlock;
			_SettingAutoReplaceBlock = Settings.Instance.SettingAutoReplaceBlock;
			_AutoIncrementVersionOnPublic = Settings.Instance.AutoIncrementVersionOnPublic;
			_CertificateThumbprint = Settings.Instance.CertificateThumbprint;

			_DisabledMoveBlocks = Settings.Instance.DisabledMoveBlocks;
        }




		/// <summary>
		/// IsClosed is set after the base close handling has run.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			IsClosed = true;
		}


		/// <summary>
		/// The DataContext is set here, after the constructor has filled every field, so the
		/// bindings see the stored values when they first read them.
		/// </summary>
		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = this;
		}

        /// <summary>
        /// Pressing Enter moves focus to the next control and marks the key as handled. For a
        /// TextBox bound with the default LostFocus trigger, leaving the box pushes its text into
        /// the property, which then saves it.
        /// </summary>
        void text_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			try
			{
                object senderitem = sender;
				// If the sender is not a TextBox, this is null and MoveFocus throws; the empty
				// catch below absorbs that.
				var myCondition = senderitem as TextBox;
				if (e.Key == System.Windows.Input.Key.Return)
				{
					myCondition.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
					e.Handled = true;
				}
			}
			catch
			{
			}
		}

		private void butClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// After the user confirms, runs FirewallManagement.exe from Paths.PathRobot twice: first
		/// with arguments to delete the SherpaRemoteDebug rule, then with arguments to add it again
		/// with both ports.
		/// </summary>
		private void link_OpenPortDebugRemote_Click(object sender, RoutedEventArgs e)
		{
			MessageBoxResult messageBoxResult = ClassSystem.MessageQuestion(this, Languages.Properties.Resources.AskOpenPortDebugRemote);
			if (messageBoxResult != MessageBoxResult.Yes)
				return;

			string programPath = System.IO.Path.Combine(Paths.PathRobot, "FirewallManagement.exe");
			// Each launch has its own try block, so a failed delete does not prevent the add.
			try
			{
				string delargs = "-delete SherpaRemoteDebug";
				System.Diagnostics.Process.Start(programPath, delargs);
			}
			catch { }
			try
			{
				// The ports come from the text currently shown in the window and are converted
				// again with ToInt.
				int assistantPort = DebugRemotePortAssistant.ToInt();
				int robotPort = DebugRemotePortRobot.ToInt();
				string args = string.Format("-add SherpaRemoteDebug {0} {1}", assistantPort, robotPort);
				System.Diagnostics.Process.Start(programPath, args);
			}
			catch { }
		}


		/// <summary>
		/// Opens a two-field masked input dialog owned by this window, and reads its values only
		/// when ShowDialog returns true.
		/// </summary>
		private void butSetPassword_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var win = new InputBoxTwoFieldsWindow();
				win.FormCaption = Languages.Properties.Resources.SetPassword;
				win.LabelCaption1 = Languages.Properties.Resources.SetPasswordLabel1;
				win.DefaultValue1 = "";
				win.LabelCaption2 = Languages.Properties.Resources.SetPasswordLabel2;
				win.DefaultValue2 = ""; 
				win.IsPassword = true;
				win.Owner = this;
				if (win.ShowDialog() == true)
				{
					// When the two entries differ, an error is shown and the stored value is left
					// unchanged.
					if (win.InputValue1 != win.InputValue2)
					{
						ClassSystem.MessageError(this, Languages.Properties.Resources.PasswordDontMatch);
						return;
					}
					// When IsEmpty reports the entry empty, it is stored without going through
					// Crypt, which clears the stored value.
					if (win.InputValue1.IsEmpty())
					{
						Settings.Instance.SettingMyData = win.InputValue1;
						Settings.Instance.Save();
						return;
					}
					// Any other entry is passed through ClassSystem.Crypt and saved; any exception
					// in this handler is swallowed by the catch below.
					Settings.Instance.SettingMyData = ClassSystem.Crypt(win.InputValue1);
					Settings.Instance.Save();
				}
			}
			catch { }
		}
	}






}
