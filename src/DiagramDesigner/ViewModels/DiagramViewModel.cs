/*
 * Acts as the view model behind one diagram tab. It owns a DiagramView whose DesignerCanvas holds
 * the diagram's blocks (DesignerItem), connections and description overlays, and it exposes
 * commands that the view binds to, most of which forward to the canvas or to App.MainModel. Every
 * edit ends in PushToUndoList, which stores a whole-diagram XElement from SerializeDiagram in
 * UndoList and sets IsChanged; IsChanged in turn starts or stops a timer that writes a hidden
 * "~"-prefixed copy beside the diagram file. Loading runs Reload, then ImportFromFile, then
 * ImportFromXml, then RestoreDiagramFromXElement, with undo pushes switched off while the canvas
 * is rebuilt. Saving runs ExportToFile and then SaveToFile, using the same SerializeDiagram
 * output. Upgrading a block swaps it for a fresh palette clone that keeps its ID, position,
 * property values and connections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using System.Management.Automation;
using System.Xml.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using MVVM_Framework;
using DiagramDesigner.Functionality;
using DiagramDesigner.AutoPlacement;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Services;
using DiagramDesigner.Views;
using DiagramDesigner.Windows;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using ToolboxDesigner.Core;

namespace DiagramDesigner.ViewModels
{
    /// <summary>
    /// Derives from ViewModelBase for SetProperty and OnPropertyChanged. Blocks, Connections and
    /// Descriptions are read live from the canvas children, so no separate model list has to be
    /// kept in step with the canvas.
    /// </summary>
    class DiagramViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for PropertiesSelectedIndex, the selected row of the diagram property
        /// list.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Source of the toolbox item definitions. New and upgraded blocks are built from clones of
        /// its items, and block versions are compared against its items.
        /// </summary>
        private readonly IPaletteService paletteService;
        /// <summary>
        /// Zoom as a fraction. The constructor and Instance_DiagramZoomChanged set it to the
        /// settings percentage divided by 100.
        /// </summary>
        private double _diagramZoom;

        /// <summary>
        /// Every entry is a complete XElement snapshot of the diagram produced by SerializeDiagram.
        /// Undo and Redo import such a snapshot back through ImportFromXml.
        /// </summary>
        public UndoRedoList<XElement> UndoList { get; set; }
        /// <summary>
        /// Created in the constructor with this view model as its DataContext. DesignerCanvas,
        /// Blocks, Connections and Descriptions all go through it, so it must exist before any of
        /// them is read.
        /// </summary>
        public DiagramView View { get; set; }
        public DesignerCanvas DesignerCanvas { get => View.DesignerCanvas; }
		/// <summary>
		/// Project entry for the diagram. ThisPath, ShortDisplayName, Header and InnerHeader
		/// dereference it without a null check, so it must be set before they are read.
		/// IsNotInProject alone treats a null entry as true.
		/// </summary>
		public ProjectFileItem FileItem { get => _fileItem; set => _fileItem = value;  }

        public FileInfo ThisPath { get => FileItem.ThisPath; } // полное имя файла диаграммы
        public bool IsNotInProject { get => FileItem?.IsNotInProject ?? true; }
        public string ShortDisplayName { get => FileItem.ShortDisplayName; }  // короткое имя файла диаграммы
        /// <summary>
        /// Tab title: the short name, plus "*" while IsChanged is true. For example "Main" becomes
        /// "Main*". OnChangedHeader raises the change notification for it.
        /// </summary>
        public string Header { get => FileItem.ShortDisplayName + (IsChanged ? "*" : ""); }
        public string InnerHeader { get => FileItem.ShortDisplayName; }  // короткое имя файла диаграммы
        /// <summary>
        /// Keeps only the characters of InnerHeader that char.IsLetterOrDigit accepts, which
        /// includes non-Latin letters. If the result starts with a digit, "Z" is put in front. For
        /// example "1st diagram-v2" gives "1stdiagramv2" and then "Z1stdiagramv2".
        /// </summary>
        public string ClassName
        {
            get
            {
                string rv = "";
                string s = InnerHeader;
                for(int i=0; i < s.Length; i++)
                {
                    char ch = s[i];
                    if (char.IsLetterOrDigit(ch)) rv += ch.ToString();
                }
                if (char.IsDigit(rv[0])) rv = "Z" + rv;
                return rv;
            }
        }

        /// <summary>
        /// Written to and read from the "PSCache" element of the saved XML. CreateDiagram fills it
        /// with the Base64 form of the code it is given, and DeleteCurrentSelection resets it to an
        /// empty string.
        /// </summary>
        public string PSCache { get; set; } = "";          // PowerShell код, генерируется на основе диаграммы
        public string Description { get; set; } = "";      // Описание PowerShell скрипта
        public string InputArguments { get; set; } = "";   // Входные параметры PowerShell скрипта
        public string OutputArguments { get; set; } = "";  // Выходные параметры PowerShell скрипта
        /// <summary>
        /// ExportToFile writes nothing while this is false.
        /// </summary>
        public bool IsDiagram = true;
        /// <summary>
        /// Set by CheckBlocksVersion when the palette offers newer versions of blocks used in this
        /// diagram.
        /// </summary>
        public bool IsExistsNewBlocks = false;
        private ProjectFileItem _fileItem = null;

        /// <summary>
        /// Only Header is notified here. ShortDisplayName and InnerHeader raise no notification of
        /// their own.
        /// </summary>
        public void OnChangedHeader()// Вызвать событие OnPropertyChanged
        {
            OnPropertyChanged("Header");
        }

        /// <summary>
        /// The remove and move property handlers write this so the list selection follows the
        /// edited row. It can become -1 after the first row is removed.
        /// </summary>
        public int PropertiesSelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                this.SetProperty(ref _selectedIndex, value, "PropertiesSelectedIndex");
            }
        }

        public IEnumerable<DesignerItem> Blocks { get => View.DesignerCanvas.Children.OfType<DesignerItem>(); }
        public IEnumerable<Connection> Connections { get => View.DesignerCanvas.Children.OfType<Connection>(); }
        public IEnumerable<DescriptionItem> Descriptions { get => View.DesignerCanvas.Children.OfType<DescriptionItem>(); }

        public ObservableCollection<DiagramProperty> Properties { get; set; } = new ObservableCollection<DiagramProperty>(); // Список параметров диаграммы

        private bool _ischanged = false;
        /// <summary>
        /// Incremented each time IsChanged goes from true to false, that is after a save or a load
        /// has cleared pending changes.
        /// </summary>
        private int _currentVersion = 0;
        /// <summary>
        /// Copy of _currentVersion taken by LockVersion. DifferentVersion compares the two values.
        /// </summary>
        private int _lastVersion = 0;
        /// <summary>
        /// Every assignment calls ControlAutoSave, even one that repeats the current value, so the
        /// autosave timer and the recovery file always follow the latest state.
        /// </summary>
        public bool IsChanged // Флаг присутствия изменений после предыдущего сохранения
        {
            get
            {
                return _ischanged;
            }
            set
            {
                // Only the transition from changed to unchanged counts as a new version. Setting
                // false on a diagram that is already clean does not increment the counter.
                if (_ischanged && !value)
                {
                    _currentVersion++;
                }
                _ischanged = value;
                ControlAutoSave(_ischanged);
            }
        }
        /// <summary>
        /// True once a save or load has cleared changes since the last LockVersion. Example: lock
        /// at version 3, then a save moves it to 4, and this stays true until LockVersion is called
        /// again.
        /// </summary>
        public bool DifferentVersion{ get => !(_currentVersion == _lastVersion); }
        public void LockVersion()
        {
            _lastVersion = _currentVersion;
        }

        /// <summary>
        /// Created lazily by ControlAutoSave on the first change made while autosave is enabled.
        /// </summary>
        private DispatcherTimer TimerAutoSave = null;
        /// <summary>
        /// Stays true until Reload runs for the first time. While it is true, ExportToFile does not
        /// write, so a diagram whose content has not been loaded cannot overwrite its file with an
        /// empty canvas. The value is also handed to the canvas before a restore.
        /// </summary>
        public bool IsFastLoad = true;  // Флаг отсрочки загрузки диаграммы
        /// <summary>
        /// Cleared on every ExportToFile call.
        /// </summary>
        public bool SaveForced { get; set; } = false;

        /// <summary>
        /// Reaches the canvas without a null check, unlike SelectionService below, which returns
        /// null when there is no canvas.
        /// </summary>
        public DesignerItem SelectedBlock => DesignerCanvas.SelectionService.GetSelectedDesignItem();
        public SelectionService SelectionService => DesignerCanvas?.SelectionService;

		public double DiagramZoom
		{
			get { return _diagramZoom; }
			set
			{
				this.SetProperty(ref _diagramZoom, value, "DiagramZoom");
			}
		}

		/// <summary>
		/// OnAlwaysShowToolTip reads this flag to decide whether to add description overlays next
		/// to the blocks or remove them.
		/// </summary>
		private bool _alwaysShowToolTip = false;
		public bool AlwaysShowToolTip
		{
			get { return _alwaysShowToolTip; }
			set
			{
				this.SetProperty(ref _alwaysShowToolTip, value, "AlwaysShowToolTip");
			}
		}

		/// <summary>
		/// Commands for the diagram property list. Most of them receive the grid's selected items
		/// or a single DiagramProperty as their parameter.
		/// </summary>
		public ICommand AddPropertyCommand { get; }
		public ICommand RemovePropertyCommand { get; }
		public ICommand MoveUpPropertyCommand { get; }
		public ICommand MoveDownPropertyCommand { get; }
		public ICommand AddVarToWatchWindowCommand { get; }
		public ICommand EditPropDescriptionCommand { get; }
		public ICommand CopyPropertyCommand { get; }
		public ICommand PastePropertyCommand { get; }

		/// <summary>
		/// Editing commands for the canvas. Their CanExecute checks are built in the constructor
		/// from the current selection.
		/// </summary>
		public ICommand DeleteCommand { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand CopyIDCommand { get; }
        public ICommand PasteCommand { get; }
        public ICommand CutCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand OpenPropertyWindowCommand { get; }

        /// <summary>
        /// Context-menu layout commands. They act on App.MainModel.ContextMenuLocation rather than
        /// on the selection.
        /// </summary>
        public ICommand PushBlocksApartCommand { get; }
        public ICommand PushBlocksEachOtherCommand { get; }
        public ICommand AutoPlacementBlocksCommand { get; }
        public ICommand AddConnectorCommand { get; }
        public ICommand TextTemplateWindowCommand { get; }

        public ICommand DefaultSizeCommand { get; }
        public ICommand UpdateBlockCommand { get; }
        public ICommand EnabledCommand { get; }
        public ICommand ToggleOutputCommand { get; }
        public ICommand EditDescriptionCommand { get; }
		public ICommand ExpressionOnPauseCommand { get; }
		public ICommand ExpressionOnPauseCommandEdit { get; }
		public ICommand CollapsedBlockHiddenCommand { get; }
		public ICommand CollapsedBlockVisibleCommand { get; }
		public ICommand DebugActiveBlockCommand { get; }
		public ICommand DebugStepIntoBlockCommand { get; }
        public ICommand ProcessBlockOpenCommand { get; }
		public ICommand ProcessBlockArgumentCommand { get; }

		public ICommand InvokeCSharpCodeCommand { get; }
        public ICommand InvokePythonCodeCommand { get; }
        public ICommand InvokeVBCodeCommand { get; }
        public ICommand InvokeJavaCodeCommand { get; }
        public ICommand InvokeJavaScriptCodeCommand { get; }
        public ICommand InvokeShowWindowCommand { get; }

        public ICommand ExtendedButtonCommand { get; }

        public ICommand RobotBlockArgumentCommand { get; }
        public ICommand OnViewLoadedCommand { get; }
        public ICommand ConnectionJumpCommand { get; }
        public ICommand ConnectionSinkCommand { get; }
        public ICommand ConnectionSourceCommand { get; }

        /// <summary>
        /// Block waiting to be selected and centered. BlockCenter stores it when the canvas cannot
        /// center yet, and OnViewLoaded consumes it.
        /// </summary>
        public DesignerItem PostSelectBlock { get; set; } = null;
        /// <summary>
        /// IDs of the blocks already moved during the current push operation. It is cleared at the
        /// start of each push. Each block therefore moves once, and recursion through cyclic
        /// connections stops.
        /// </summary>
        List<Guid> MoveBlocksProcess = new List<Guid>();

        public DiagramViewModel(IPaletteService paletteService)
        {
            // SerializeDiagram is passed in as the producer of snapshots, so every UndoList.Push
            // captures the diagram as it is at that moment.
            UndoList = new UndoRedoList<XElement>(50, SerializeDiagram);
            int proc = Infrastructure.Settings.Instance.DiagramZoom;
            // A stored zoom of 0 is treated as 5 percent, giving 0.05. A stored 100 gives 1.0.
            if (proc == 0) proc = 5;
            DiagramZoom = (double)proc / 100.0;
            // The settings singleton raises this when the zoom percentage changes. The handler
            // applies the same 0-to-5 rule.
            Infrastructure.Settings.Instance.DiagramZoomChanged += Instance_DiagramZoomChanged;

            // Must run before the command setup below, because many commands bind methods of
            // DesignerCanvas, which reads View.DesignerCanvas.
            View = new DiagramView { DataContext = this };

            AddPropertyCommand = new DelegateCommand(OnAddPropertyCommand);
            RemovePropertyCommand = new DelegateCommand(OnRemovePropertyCommand);
            MoveUpPropertyCommand = new DelegateCommand<DiagramProperty>(OnMoveUpPropertyCommand);
            MoveDownPropertyCommand = new DelegateCommand<DiagramProperty>(OnMoveDownPropertyCommand);
            AddVarToWatchWindowCommand = new DelegateCommand<DiagramProperty>(OnAddVarToWatchWindow);
            EditPropDescriptionCommand = new DelegateCommand<DiagramProperty>(OnEditPropDescription);
            CopyPropertyCommand = new DelegateCommand(OnCopyPropertyCommand);
            PastePropertyCommand = new DelegateCommand(OnPastePropertyCommand);

            this.paletteService = paletteService;
            // A template dropped from the toolbox is pasted by OnDropTemplateHandler as a single
            // undo step.
            DesignerCanvas.OnDropTemplate += OnDropTemplateHandler;
            // Any change to the canvas children pushes an undo snapshot through OnChildrenChanged.
            DesignerCanvas.ChildrenChanged += OnChildrenChanged;

            // Undo is enabled only when UndoList has something to step back to and at least one
            // tab is open.
            UndoCommand = new DelegateCommand(Undo, () => UndoList.UndoIndex > 0 && App.MainModel.TabItemList.Count > 0);
            RedoCommand = new DelegateCommand(Redo, () => UndoList.RedoIndex > 0);

            // PropertiesChanged attaches or detaches a change handler for each added or removed
            // property and records an undo step.
            Properties.CollectionChanged += PropertiesChanged;

            // Deleting, copying and the debug commands need at least one selected item of any
            // kind.
            DeleteCommand = new DelegateCommand(DeleteCurrentSelection, () => SelectionService.CurrentSelection.Any());
            DefaultSizeCommand = new DelegateCommand(DesignerCanvas.DefaultSizeSelection, CanSelectionMore);
            UpdateBlockCommand = new DelegateCommand(UpdateBlockSelection, CanSelectionMore);

            EnabledCommand = new DelegateCommand(DesignerCanvas.EnabledSelection, CanSelectionMore);
            ToggleOutputCommand = new DelegateCommand(DesignerCanvas.ToggleOutputSelection, CanSelectionMore);
            // These commands apply only to a single real block. CanSelectionDesignerItem rejects
            // point connectors and treats any exception as false.
            EditDescriptionCommand = new DelegateCommand(DesignerCanvas.EditDescriptionSelection, CanSelectionDesignerItem);
			ExpressionOnPauseCommand = new DelegateCommand(DesignerCanvas.ToggleExpressionOnPause, CanSelectionDesignerItem);
			ExpressionOnPauseCommandEdit = new DelegateCommand(DesignerCanvas.EditExpressionOnPause, CanSelectionDesignerItem);
			// No CanExecute is given, so these are always enabled. With nothing selected they loop
			// over nothing and still mark the diagram changed.
			CollapsedBlockHiddenCommand = new DelegateCommand(CollapsedBlockHidden);
			CollapsedBlockVisibleCommand = new DelegateCommand(CollapsedBlockVisible);
			DebugActiveBlockCommand = new DelegateCommand(OnDebugActiveBlock, () => SelectionService.CurrentSelection.Any());
			DebugStepIntoBlockCommand = new DelegateCommand(OnDebugStepIntoBlock, () => SelectionService.CurrentSelection.Any());

			// Always-enabled commands that forward to canvas methods for process blocks, code
			// blocks, windows and extended buttons.
			ProcessBlockOpenCommand = new DelegateCommand(DesignerCanvas.ProcessBlockOpen, () => true);
			ProcessBlockArgumentCommand = new DelegateCommand(DesignerCanvas.ProcessBlockArgument, () => true);
			InvokeCSharpCodeCommand = new DelegateCommand(DesignerCanvas.InvokeCSharpCode, () => true);
            InvokePythonCodeCommand = new DelegateCommand(DesignerCanvas.InvokePythonCode, () => true);
            InvokeVBCodeCommand = new DelegateCommand(DesignerCanvas.InvokeVBCode, () => true);
            InvokeJavaCodeCommand = new DelegateCommand(DesignerCanvas.InvokeJavaCode, () => true);
            InvokeJavaScriptCodeCommand = new DelegateCommand(DesignerCanvas.InvokeJavaScriptCode, () => true);
            InvokeShowWindowCommand = new DelegateCommand(DesignerCanvas.InvokeShowWindow, () => true);
            RobotBlockArgumentCommand = new DelegateCommand(DesignerCanvas.RobotBlockArgument, () => true);
            ExtendedButtonCommand = new DelegateCommand(DesignerCanvas.ExtendedButton, () => true);

            CopyCommand = new DelegateCommand(DesignerCanvas.CopyCurrentSelection, () => SelectionService.CurrentSelection.Any());
            CopyIDCommand = new DelegateCommand(DesignerCanvas.CopyIDCurrentSelection, () => SelectionService.CurrentSelection.Any());
            // Paste is enabled only while the clipboard holds data in the XAML format.
            PasteCommand = new DelegateCommand(DesignerCanvas.Paste, () => Clipboard.ContainsData(DataFormats.Xaml));

            // Uses null-conditional access, so CanExecute returns false instead of throwing while
            // there is no canvas or no selection.
            CutCommand = new DelegateCommand(DesignerCanvas.Cut, () =>
            {
                return SelectionService?.CurrentSelection?.Any() ?? false;
            });

            SelectAllCommand = new DelegateCommand(() => SelectionService.SelectAll());
            // These act on the connection or spot under the context menu, so they are offered only
            // while nothing is selected.
            PushBlocksApartCommand = new DelegateCommand(OnPushBlocksApart, () => !SelectionService.CurrentSelection.Any());
            PushBlocksEachOtherCommand = new DelegateCommand(OnPushBlocksEachOther, () => !SelectionService.CurrentSelection.Any());
            AutoPlacementBlocksCommand = new DelegateCommand(OnAutoPlacementBlocks, () => !SelectionService.CurrentSelection.Any());
            AddConnectorCommand = new DelegateCommand(OnAddConnector, () => !SelectionService.CurrentSelection.Any());

            // Typed as object because the caller passes either a DiagramProperty or a UI element
            // whose DataContext is one.
            OpenPropertyWindowCommand = new DelegateCommand<object>(OpenPropertyWindow);

            OnViewLoadedCommand = new DelegateCommand(OnViewLoaded);
            // Jump, sink and source navigation need a selected connection.
            ConnectionJumpCommand = new DelegateCommand(DesignerCanvas.OnConnectionJump, CanSelectionConnection);
            ConnectionSinkCommand = new DelegateCommand(DesignerCanvas.OnConnectionSink, CanSelectionConnection);
            ConnectionSourceCommand = new DelegateCommand(DesignerCanvas.OnConnectionSource, CanSelectionConnection);
        }

        /// <summary>
        /// Clears the stored code and description text before the canvas removes the selected
        /// items.
        /// </summary>
        private void DeleteCurrentSelection()
        {
            PSCache = "";     // PowerShell код, генерируется на основе диаграммы
            Description = "";      // Описание PowerShell скрипта
            DesignerCanvas.DeleteCurrentSelection();
        }

        bool CanSelectionMore()
        {
            return SelectionService.CurrentSelection.Any();
        }

        /// <summary>
        /// False when nothing is selected, when the selection is a point connector, or when the
        /// lookup throws.
        /// </summary>
        bool CanSelectionDesignerItem()
        {
            try
            {
                var designerItem = SelectionService.GetSelectedDesignItem();
                if (designerItem == null) return false;
                if (designerItem.IsPointConnector) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the selection service returns a connection. Any exception counts as
        /// false.
        /// </summary>
        bool CanSelectionConnection()
        {
            try
            {
                var connection = SelectionService.GetSelectedConnection();
                if (connection == null) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards to the main model. Exceptions are swallowed, so the command has no visible
        /// effect if the call fails.
        /// </summary>
        private void OnDebugActiveBlock()
		{
			try
			{
				App.MainModel.SendDebugActiveBlock();
			}
			catch { }
        }

		private void OnDebugStepIntoBlock()
		{
			try
			{
				App.MainModel.SendDebugStepIntoBlock();
			}
			catch { }
		}

		#region Push Blocks
		/// <summary>
		/// Every change to the canvas children records a snapshot. Bulk operations therefore wrap
		/// their work in DisablePush and EnablePush and push once at the end.
		/// </summary>
		void OnChildrenChanged(object sender, EventArgs e)
        {
            PushToUndoList();
        }

        /// <summary>
        /// Pulls the sink block of the connection nearest the context-menu point so it sits 60
        /// units from the source connector along the flow, and moves the blocks downstream of it by
        /// the same offset. Example: Bottom source at (100,200) and sink at (130,400) give a target
        /// of (100,260) and an offset of (-30,-140).
        /// </summary>
        public void OnPushBlocksEachOther()
        {
            try
            {
                // The snapshot is taken before anything moves, so Undo restores the original
                // layout.
                PushToUndoList();
                Point point = App.MainModel.ContextMenuLocation;
                MoveBlocksProcess.Clear();
                // The distance returned through value is not used here.
                Connection conn = DesignerCanvas.GetNearConnection(point, out double value);

                // The offset stays (0,0) unless the source connector faces Bottom or Right, so
                // connections from other orientations move nothing.
                Point diff = new Point(0, 0);
                if (conn.Source.Orientation == ConnectorOrientation.Bottom)
                {
                    Point p1 = conn.Source.Position;
                    Point p2 = conn.Sink.Position;
                    Point newp2 = new Point(p1.X, p1.Y + 60);
                    diff.X = newp2.X - p2.X;
                    diff.Y = newp2.Y - p2.Y;
                }
                else if (conn.Source.Orientation == ConnectorOrientation.Right)
                {
                    Point p1 = conn.Source.Position;
                    Point p2 = conn.Sink.Position;
                    Point newp2 = new Point(p1.X + 60, p1.Y);
                    diff.X = newp2.X - p2.X;
                    diff.Y = newp2.Y - p2.Y;
                }
                // If the sink connector has no parent block, nothing is moved.
                DesignerItem block = conn.Sink.ParentDesignerItem;
                if (block != null)
                {
                    MoveBlocksProcess.Add(block.ID);
                    block.AddToLeft(diff.X);
                    block.AddToTop(diff.Y);
                    // The source connector's position is the reference point that
                    // MoveConnectedBlocks uses to leave loop-back targets in place.
                    MoveConnectedBlocks(block, conn.Source.Position, diff.X, diff.Y, conn.Source.Orientation);
                }
            }
            catch { }
        }

        /// <summary>
        /// Called for a block being dragged. It marks the block for replacing another block whose
        /// center lies within 25 units of its own and whose connector layout matches. Start blocks,
        /// and dragged blocks with more than 4 connectors, are never marked.
        /// </summary>
        public void CheckAutoReplaceBlock(DesignerItem designerItem)
        {
            try
            {
                if (!Settings.Instance.SettingAutoInsertBlock) return;
                if (designerItem.ToolboxItemSettings.InternalName == "Start") return;
                if (designerItem.ToolboxItemSettings.ConnectorsSettings.Count > 4) return;
                Point point1 = designerItem.GetCenter();

                // The flags are cleared for each non-matching block and set at the first match,
                // which ends the loop. If there are no other blocks, the flags keep their previous
                // values.
                foreach (DesignerItem block in Blocks)
                {
                    if (block.ID == designerItem.ID) continue;
                    if (block.ToolboxItemSettings.InternalName == "Start") continue;
                    Point point2 = block.GetCenter();
                    double distance = ClassSystem.GetDistance(point1, point2);
                    // Example: centers at (100,100) and (110,115) are about 18 apart, so a block
                    // with matching connectors qualifies.
                    if (distance < 25 && EqualsConnections(designerItem,block))
                    {
                        designerItem.IsAutoReplaceBlock = true;
                        designerItem.AutoReplaceBlockBlock = block;
                        return;
                    }
                    else
                    {
                        designerItem.IsAutoReplaceBlock = false;
                        designerItem.AutoReplaceBlockBlock = null;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Blocks match when their settings have the same connector count, width and height, and
        /// every connector name of block1 appears among block2's names. Orientation is not
        /// compared. Example: {Input, Next} against {Input, Else} finds only one name, 1 is not 2,
        /// so the result is false.
        /// </summary>
        private bool EqualsConnections(DesignerItem block1,DesignerItem block2)
        {
            if (block1.ToolboxItemSettings.ConnectorsSettings.Count != block2.ToolboxItemSettings.ConnectorsSettings.Count)
            {
                return false;
            }
            else if (block1.ToolboxItemSettings.Width != block2.ToolboxItemSettings.Width) return false;
            else if (block1.ToolboxItemSettings.Height != block2.ToolboxItemSettings.Height) return false;
            else
            {
                int count = 0;
                foreach (var c1 in block1.ToolboxItemSettings.ConnectorsSettings)
                {
                    bool isFind = false;
                    foreach (var c2 in block2.ToolboxItemSettings.ConnectorsSettings)
                    {
                        if(c2.Name == c1.Name)
                        {
                            isFind = true;
                            break;
                        }
                    }
                    if (isFind)
                    {
                        count++;
                    }
                }
                if (count != block1.ToolboxItemSettings.ConnectorsSettings.Count) return false;
                return true;
            }
        }

        /// <summary>
        /// Marks a block that has no connections yet for insertion into the nearest connection. It
        /// qualifies only when that connection is closer than 25 units and its source faces Bottom,
        /// or faces Right while the block's own CheckAutoInsertBlock allows it.
        /// </summary>
        public void CheckAutoInsertBlock(DesignerItem designerItem)
        {
            try
            {
                if (!Settings.Instance.SettingAutoInsertBlock) return;
                if (designerItem.ToolboxItemSettings.InternalName == "Start") return;
                Connection[] all_connections = DesignerCanvas.GetAllConnections(designerItem);
                // A block that already has connections is skipped, and its flags keep their
                // previous values.
                if (all_connections.Length > 0) return;

                Point point = designerItem.GetCenter();
                Connection conn = DesignerCanvas.GetNearConnection(point, out double value);
                // With no nearby connection, only IsAutoInsertBlock is reset.
                // AutoInsertBlockConnection keeps its previous value.
                if (conn is null)
                {
                    designerItem.IsAutoInsertBlock = false;
                    return;
                }
                if (conn.Source.Orientation != ConnectorOrientation.Bottom)
                {
                    if (conn.Source.Orientation == ConnectorOrientation.Right)
                    {
                        if (!designerItem.CheckAutoInsertBlock())
                        {
                            designerItem.IsAutoInsertBlock = false;
                            designerItem.AutoInsertBlockConnection = null;
                            return;
                        }
                    }
                    else
                    {
                        designerItem.IsAutoInsertBlock = false;
                        designerItem.AutoInsertBlockConnection = null;
                        return;
                    }
                }
                // Example: at a distance of 24.9 the block is marked, at 25 it is not.
                if (value >= 25)
                {
                    designerItem.IsAutoInsertBlock = false;
                    designerItem.AutoInsertBlockConnection = null;
                    return;
                }
                designerItem.IsAutoInsertBlock = true;
                designerItem.AutoInsertBlockConnection = conn;
            }
            catch { }
        }

        /// <summary>
        /// Replaces the block marked by CheckAutoReplaceBlock with designerItem, after asking the
        /// user. The question and the replacement are queued on the dispatcher at Background
        /// priority, so this method returns at once and the work runs after the current input has
        /// been handled. The method checks SettingAutoReplaceBlock.
        /// </summary>
        public void SetAutoReplaceBlock(DesignerItem designerItem)
        {
            try
            {
                if (!Settings.Instance.SettingAutoReplaceBlock) return;
                DesignerItem block = designerItem.AutoReplaceBlockBlock;

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    string question = string.Format(Languages.Properties.Resources.CheckReplaceBlock,
                    block.DisplayName, designerItem.DisplayName);
                    MessageBoxResult result = ClassSystem.MessageQuestion(App.ThisMainWindow, question);
                    if (result != MessageBoxResult.Yes) return;
                    // The undo snapshot is taken only after the user confirms, so a refused
                    // replacement leaves no history entry.
                    PushToUndoList();
                    // The new block takes the old block's position and its actual rendered size.
                    designerItem.SetPosition(block.GetLeft(), block.GetTop());
                    designerItem.Width = block.ActualWidth;
                    designerItem.Height = block.ActualHeight;

                    List<Connector> cusrse_list = block.GetConnectors();
                    List<Connector> new_list = designerItem.GetConnectors();

                    // Each connection on an old connector is moved to the new connector with the
                    // same orientation, with Source or Sink re-pointed, and the old connector's
                    // list is then cleared. If the new block has two connectors with one
                    // orientation, the first takes the connections and the second finds the old
                    // list already empty.
                    for (int i = 0; i < cusrse_list.Count; i++)
                    {
                        Connector curs_connector = cusrse_list[i];
                        for (int j = 0; j < new_list.Count; j++)
                        {
                            Connector new_connector = new_list[j];
                            if (new_connector.Orientation == curs_connector.Orientation)
                            {
                                ObservableCollection<Connection> conn_list = curs_connector.Connections;
                                for (int k = 0; k < conn_list.Count; k++)
                                {
                                    Connection conn = conn_list[k];
                                    if (conn.Source == curs_connector) conn.Source = new_connector;
                                    if (conn.Sink == curs_connector) conn.Sink = new_connector;
                                    new_connector.Connections.Add(conn);
                                }
                                curs_connector.Connections.Clear();
                            }
                        }
                    }

                    // The old block is removed only after all its connections have been moved.
                    // DoEvents then runs pending dispatcher work.
                    DesignerCanvas.Children.Remove(block);
                    block = null;
                    App.DoEvents();
                }));

            }
            catch { }
        }
        /// <summary>
        /// Splits the connection marked by CheckAutoInsertBlock. Downstream blocks are pushed away,
        /// the block is centered between the old endpoints, and the old connection is replaced by
        /// two: source to block and block to sink. Both new connections get the old connection's
        /// z-index.
        /// </summary>
        public void SetAutoInsertBlock(DesignerItem designerItem)
        {
            try
            {
                if (!Settings.Instance.SettingAutoInsertBlock) return;
                Point point = designerItem.GetCenter();
                Connection conn = designerItem.AutoInsertBlockConnection;
                if (conn == null) return;
                PushToUndoList();
                Rect rect = designerItem.GetRect();
                // Makes room of 1.5 times the block size. Example: a 120×60 block gives 180 and
                // 90, so for a Bottom flow the sink side moves down 90.
                PushBlocksApart(conn, rect.Width * 3 / 2, rect.Height * 3 / 2);
                Connector source_connector1 = conn.Source;
                Connector sink_connector1 = null;
                Connector source_connector2 = null;
                Connector sink_connector2 = conn.Sink;

                List<Connector> list = designerItem.GetConnectors();

                // A Bottom flow uses the block's Top in-connector and Bottom out-connector. A
                // Right flow uses Left in and Right out.
                if (conn.Source.Orientation == ConnectorOrientation.Bottom)
                {
                    foreach (var item in list)
                    {
                        if (item.IsInConnection && item.Orientation == ConnectorOrientation.Top) sink_connector1 = item;
                        if (item.IsOutConnection && item.Orientation == ConnectorOrientation.Bottom) source_connector2 = item;
                    }
                }
                else if (conn.Source.Orientation == ConnectorOrientation.Right)
                {
                    foreach (var item in list)
                    {
                        if (item.IsInConnection && item.Orientation == ConnectorOrientation.Left) sink_connector1 = item;
                        if (item.IsOutConnection && item.Orientation == ConnectorOrientation.Right) source_connector2 = item;
                    }
                }
                // If either connector is missing, the method returns with the blocks already
                // pushed apart and the old connection still in place.
                if (sink_connector1 is null || source_connector2 is null) return;

                // The z-index is read before the connection is disposed, so both replacements sit
                // at the same depth.
                int zindex = conn.GetZIndex();

                DesignerCanvas.Children.Remove(conn);
                conn.Dispose();
                conn = null;
                App.DoEvents();

                // These positions are read after the push, so the midpoint reflects the moved
                // sink. Example: source at (100,200) and sink at (100,490) give (100,345).
                Point p1 = source_connector1.Position;
                Point p2 = sink_connector2.Position;
                double left = (p1.X + p2.X) / 2;
                double top = (p1.Y + p2.Y) / 2;

                // point is the block center captured before the push. The unconnected block itself
                // was not moved by the push, so adding target minus center puts its center on the
                // midpoint.
                designerItem.AddToLeft(left - point.X);
                designerItem.AddToTop(top - point.Y);
                App.DoEvents();

                Connection conn1 = new Connection(source_connector1, sink_connector1);
                Panel.SetZIndex(conn1, zindex);
                DesignerCanvas.Children.Add(conn1);
                Connection conn2 = new Connection(source_connector2, sink_connector2);
                Panel.SetZIndex(conn2, zindex);
                DesignerCanvas.Children.Add(conn2);
            }
            catch { }
        }

        /// <summary>
        /// Pushes apart the blocks at the connection nearest the context-menu point, using the
        /// default 150-unit gap. Nothing happens when no connection is found.
        /// </summary>
        public void OnPushBlocksApart()
        {
            try
            {
                PushToUndoList();
                Point point = App.MainModel.ContextMenuLocation;
                Connection conn = DesignerCanvas.GetNearConnection(point, out double value);
                if (conn is null) return;
                PushBlocksApart(conn);
            }
            catch { }
        }

        /// <summary>
        /// Moves the sink block, and every block reachable downstream of it, by a fixed Height
        /// along Y for a Bottom source or a fixed Width along X for a Right source. Example: sink
        /// at (100,300), Bottom source, Height 150 gives an offset of (0,150).
        /// </summary>
        private void PushBlocksApart(Connection conn, double Width = 150, double Height = 150)
        {
            try
            {
                MoveBlocksProcess.Clear();
                Point diff = new Point(0, 0);
                if (conn.Source.Orientation == ConnectorOrientation.Bottom)
                {
                    Point p1 = conn.Source.Position;
                    Point p2 = conn.Sink.Position;
                    Point newp2 = new Point(p2.X, p2.Y + Height);
                    diff.X = newp2.X - p2.X;
                    diff.Y = newp2.Y - p2.Y;
                }
                else if (conn.Source.Orientation == ConnectorOrientation.Right)
                {
                    Point p1 = conn.Source.Position;
                    Point p2 = conn.Sink.Position;
                    Point newp2 = new Point(p2.X + Width, p2.Y);
                    diff.X = newp2.X - p2.X;
                    diff.Y = newp2.Y - p2.Y;
                }
                DesignerItem block = conn.Sink.ParentDesignerItem;
                if (block != null)
                {
                    MoveBlocksProcess.Add(block.ID);
                    block.AddToLeft(diff.X);
                    block.AddToTop(diff.Y);
                    MoveConnectedBlocks(block, conn.Source.Position, diff.X, diff.Y, conn.Source.Orientation);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the block whose center is closest, by Euclidean distance, to point, among blocks
        /// whose top edge lies below point.Y. Returns null when no block is below. Example: point
        /// (0,0) with centers at (0,50) and (30,40), both below, picks the second, at distance 50
        /// against 50, so the first found wins the tie.
        /// </summary>
        public DesignerItem GetNearbyBlock(Point point)
        {
            DesignerItem nextBlock = null;
            double lenghtMin = double.MaxValue;
            foreach (var cb in Blocks.ToArray())
            {
                Rect r = new Rect(cb.GetLeft(), cb.GetTop(), cb.ActualWidth, cb.ActualHeight);
                if (r.Top > point.Y)
                {
                    Point center = r.Center();
                    double len = Math.Sqrt(Math.Pow(center.Y - point.Y, 2) + Math.Pow(center.X - point.X, 2));
                    if (len < lenghtMin)
                    {
                        lenghtMin = len;
                        nextBlock = cb;
                    }
                }
            }
            return nextBlock;
        }

        /// <summary>
        /// Depth-first walk over the connections that start at block. Each sink block is moved by
        /// the offset and then walked in turn. A sink is skipped if it is already in
        /// MoveBlocksProcess, or if it lies wholly before the reference point along the flow. That
        /// means its bottom edge is above the point for Bottom, or its right edge is left of it for
        /// Right. Example: reference Y 200 and a block at top 50 with height 60 give 150 &gt; 60,
        /// so it is skipped.
        /// </summary>
        private void MoveConnectedBlocks(DesignerItem block, Point point, double offsetX, double offsetY, ConnectorOrientation orientation)
        {
            try
            {
                foreach (var conn in View.DesignerCanvas.Children.OfType<Connection>())
                {
                    try
                    {
                        // Blocks are found through the connectors' DataContext. A connection whose
                        // connector has no DesignerItem context throws on the null and is skipped
                        // by the inner catch.
                        DesignerItem block1 = conn.Source.DataContext as DesignerItem;
                        if (block1.ID == block.ID)
                        {
                            DesignerItem block2 = conn.Sink.DataContext as DesignerItem;
                            Rect r = new Rect(block2.GetLeft(), block2.GetTop(), block2.ActualWidth, block2.ActualHeight);
                            if (point.Y - r.Top > r.Height && orientation == ConnectorOrientation.Bottom)
                            {
                                continue;
                            }
                            if (point.X - r.Left > r.Width && orientation == ConnectorOrientation.Right)
                            {
                                continue;
                            }
                            if (MoveBlocksProcess.Contains(block2.ID))
                            {
                                continue;
                            }
                            MoveBlocksProcess.Add(block2.ID);
                            if (offsetX != 0) block2.AddToLeft(offsetX);
                            if (offsetY != 0) block2.AddToTop(offsetY);
                            MoveConnectedBlocks(block2, point, offsetX, offsetY, orientation);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        #endregion

        #region Collapsed Block
        /// <summary>
        /// Marks each selected block as collapsed, both on the item and on its settings. The canvas
        /// then collapses the block, and the returned count goes into the block's caption. The
        /// diagram is marked changed without an undo snapshot.
        /// </summary>
        public void CollapsedBlockHidden()
		{
			try
			{
				foreach (DesignerItem designerItem in SelectionService.CurrentSelection.OfType<DesignerItem>())
				{
					designerItem.IsCollapsedBlock = true;

					ToolboxItemSettings toolboxItem = designerItem.Content as ToolboxItemSettings;
					if (toolboxItem != null)
					{
						toolboxItem.IsCollapsedBlock = true;
					}
					int count = StartCollapsedBlock(designerItem, true);
					designerItem.CollapsedBlockText = Languages.Properties.Resources.CollapsedBlocks + $" {count}";
				}
				SetChanged(true);
			}
			catch { }
		}
        
		/// <summary>
		/// Undoes CollapsedBlockHidden for each selected block and clears its caption. The count
		/// returned by the canvas is not used here.
		/// </summary>
		public void CollapsedBlockVisible()
		{
			try
			{
				foreach (DesignerItem designerItem in SelectionService.CurrentSelection.OfType<DesignerItem>())
				{

					designerItem.IsCollapsedBlock = false;

					ToolboxItemSettings toolboxItem = designerItem.Content as ToolboxItemSettings;
					if (toolboxItem != null)
					{
						toolboxItem.IsCollapsedBlock = false;
					}
					int count = StartCollapsedBlock(designerItem, false);
					designerItem.CollapsedBlockText = "";
				}
				SetChanged(true);
			}
			catch { }
		}

		/// <summary>
		/// Returns 0 if the canvas throws.
		/// </summary>
		public int StartCollapsedBlock(DesignerItem block, bool isCollapsed)
		{
			try
			{
				return DesignerCanvas.StartCollapsedBlock(block, isCollapsed);
			}
			catch { return 0; }
		}
		#endregion
		#region Property
		/// <summary>
		/// arr is the grid's selected items. The user is asked to confirm only when more than one
		/// property is removed. Selection then moves to the row before the first removed one.
		/// Example: removing rows 3 and 5 selects row 2, and removing row 0 leaves -1.
		/// </summary>
		private void OnRemovePropertyCommand(object arr)
        {
            try
            {
                // Does nothing when this instance is the WelcomeViewModel subclass.
                if (this is WelcomeViewModel) return;
                var arrayItems = (System.Collections.IList)arr;
                var collection = arrayItems.Cast<DiagramProperty>().ToList<DiagramProperty>();
                if (collection.Count > 1)
                {
                    MessageBoxResult MessageResult = MessageBox.Show(Languages.Properties.Resources.AskRemoveSelectedProperties
                        , Settings.Instance.DesignerName, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (MessageResult != MessageBoxResult.Yes) return;
                }
                int first = -1;
                for (int i = 0; i < collection.Count; i++)
                {
                    // The index is read before removal, so it is the first item's original
                    // position.
                    if(first < 0 ) first = Properties.IndexOf(collection[i]);
                    Properties.Remove(collection[i]);
                }
                PropertiesSelectedIndex = first - 1;
                SetChanged(true);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the shared copy buffer on the main model with deep copies of the selected
        /// properties. An empty selection leaves the buffer as it was.
        /// </summary>
        private void OnCopyPropertyCommand(object arr)
        {
            try
            {
                if (this is WelcomeViewModel) return;
                var arrayItems = (System.Collections.IList)arr;
                var collection = arrayItems.Cast<DiagramProperty>().ToList<DiagramProperty>();
                if (collection.Count == 0) return;

                App.MainModel.ListCopyProperty.Clear();
                for (int i = 0; i < collection.Count; i++)
                {
                    App.MainModel.ListCopyProperty.Add(collection[i].Copy());
                }
            }
            catch { }
        }
        /// <summary>
        /// Adds a fresh property built from each buffered one, always with the "$" prefix. Names
        /// already present are added anyway, and the validation rule then reports the duplicate.
        /// Each Add raises PropertiesChanged, which records an undo step.
        /// </summary>
        private void OnPastePropertyCommand(object arr)
        {
            try
            {
                foreach(var pr in App.MainModel.ListCopyProperty)
                {
                    DiagramProperty newProperty = new DiagramProperty
                    {
                        Prefix = "$",
                        Name = pr.Name,
                        Type = pr.Type,
                        Description = pr.Description,
                        IsGlobal = pr.IsGlobal,
                        DefaultValue = pr.DefaultValue,
                    };
                    // The rule is a closure over Properties, so it checks against the list as it
                    // is when validation runs. The property itself is excluded from the check.
                    newProperty.AddValidationRule(nameof(newProperty.Name), () => (!Properties.Where(p => p != newProperty).Any(p => p.Name.Equals(newProperty.Name))), Languages.Properties.Resources.DuplicatesNameMessage);
					Properties.Add(newProperty);
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the item above down by one, which swaps the pair. Example: a property at 3 gives
        /// index 2, Move(2,3), and row 2 is then selected. Row 0 stays where it is.
        /// </summary>
        private void OnMoveUpPropertyCommand(DiagramProperty property)
        {
            try
            {
                if (this is WelcomeViewModel) return;
                if (property == null) return;
                int index = Properties.IndexOf(property);
                index--;
                if (index < 0) return;
                Properties.Move(index, index + 1);
                PropertiesSelectedIndex = index;
                SetChanged(true);
            }
            catch { }
        }

        /// <summary>
        /// Example: a property at 3 gives index 4, Move(3,4), and row 4 is then selected. The last
        /// row stays where it is because index would equal Count.
        /// </summary>
        private void OnMoveDownPropertyCommand(DiagramProperty property)
        {
            try
            {
                if (this is WelcomeViewModel) return;
                if (property == null) return;
                int index = Properties.IndexOf(property);
                index++;
                if (!(index < Properties.Count)) return;
                Properties.Move(index - 1, index);
                PropertiesSelectedIndex = index;
                SetChanged(true);
            }
            catch { }
        }

        /// <summary>
        /// The main model builds the watch name from the property and this diagram with '.' as
        /// separator, and the variable view adds it.
        /// </summary>
        private void OnAddVarToWatchWindow(DiagramProperty property)
        {
            try
            {
                string varName = App.MainModel.GetPropertyName2Version(property, this, '.');
                App.MainModel.VariableViewModel.AddVarToWatchWindow(varName);
            }
            catch { }
        }

        /// <summary>
        /// Opens a modeless editor at the mouse position, in main-window coordinates, bound to the
        /// given property.
        /// </summary>
        private void OnEditPropDescription(DiagramProperty property)
        {
            try
            {
                Point pt = Mouse.GetPosition(App.ThisMainWindow);
                EditDescriptionWindow window = new EditDescriptionWindow((int)pt.X, (int)pt.Y);
                window.ThisProperty = property;
                window.Show();
                window.Activate();
            }
            catch { }
        }

        /// <summary>
        /// Picks the first free name made of the localized prefix plus a number, trying 1 to
        /// Count+1. Since Count names cannot fill Count+1 candidates, one is always free. Example:
        /// with suffixes 1 and 2 taken, 3 is used.
        /// </summary>
        private void OnAddPropertyCommand()
        {
            try
            {
                if (this is WelcomeViewModel) return;
                string name = "";
                for (int no = 1; no <= Properties.Count + 1; no++)
                {
                    name = Languages.Properties.Resources.NewVariable + no.ToString();
                    var arg = Properties.FirstOrDefault(p => p.Name == name);
                    if (arg == null) break;
                }
                string type = "Number";
                string defaultValue = "0";
                // In debug and pause modes a new variable starts as Object with an empty default,
                // instead of Number "0".
                if (Variables.IsCurrentModeInDebugAndPauseModes)
                {
                    type = "Object";
                    defaultValue = "";
                }
                DiagramProperty newProperty = new DiagramProperty
                {
                    Prefix = "$",
                    Name = name,
                    Type = type,
                    IsGlobal = false,
                    DefaultValue = defaultValue,
                };
                newProperty.AddValidationRule(nameof(newProperty.Name), ()=> (!Properties.Where(p => p != newProperty).Any(p => p.Name.Equals(newProperty.Name))), Languages.Properties.Resources.DuplicatesNameMessage);
				Properties.Add(newProperty);
            }
            catch { }
        }
        #endregion

        #region Command

        /// <summary>
        /// Runs when the view has loaded and finishes a centering that BlockCenter had to postpone.
        /// </summary>
        private void OnViewLoaded()
        {
            if (PostSelectBlock != null)
            {
                // Looked up by ID because UpdateBlock replaces blocks with new instances that keep
                // the same ID, so the stored instance may no longer be on the canvas.
                DesignerItem block = Blocks.FirstOrDefault(item => item.ID == PostSelectBlock.ID);
                SelectionService.SelectItem(block);
                BlockCenter(block);
                PostSelectBlock = null;
            }
        }

        /// <summary>
        /// Example: 150 gives 1.5, and 0 is treated as 5, giving 0.05.
        /// </summary>
        private void Instance_DiagramZoomChanged(object sender, int e)
        {
            int proc = e;
            if (proc == 0) proc = 5;
            DiagramZoom = (double)proc / 100.0;
        }

        /// <summary>
        /// Resolves the property from the parameter or from an element's DataContext. In running
        /// modes the table-like types open in the log viewer, and all other cases open a
        /// PropertyWindow.
        /// </summary>
        private void OpenPropertyWindow(object obj)
        {
            DiagramProperty property = null;
            if (obj is DiagramProperty)
            {
                property = (obj as DiagramProperty);
            }
            else
            {
                FrameworkElement fr = obj as FrameworkElement;
                if (fr != null)
                {
                    if (fr.DataContext is DiagramProperty)
                    {
                        property = fr.DataContext as DiagramProperty;
                    }
                }
            }
            if (property == null) return;
			if (Variables.IsCurrentModeInRunningModes)
			{
				if (ShowViewLog(property)) return;
			}
			PropertyWindow winItem = new PropertyWindow(property);
			winItem.Show();
        }

        #endregion

        #region Update Blocks

        /// <summary>
        /// Shows DataTable, Hashtable, List and Object values in a log viewer the size of the main
        /// window and returns true. Any other type, or an exception, returns false so the caller
        /// opens the normal editor.
        /// </summary>
        private bool ShowViewLog(DiagramProperty property)
        {
            try
            {
                if(property.Type == "DataTable")
                {
                    LogItem logItem = new LogItem();
                    logItem.MessageBlock = property.Name;
                    logItem.RawObject = property.DeserializeTo<DataTable>();
                    // If the value does not deserialize as a DataTable, it is shown as a plain
                    // object.
                    logItem.RawObject = logItem.RawObject ?? property.DeserializeTo<object>();
                    System.Drawing.Rectangle main_rect = App.GetMainWindowRect();
                    FormViewLogItem formViewLogItem = new FormViewLogItem();
					formViewLogItem.SetPosition(main_rect.Left, main_rect.Top, main_rect.Width, main_rect.Height);
					formViewLogItem.Show(logItem);
                    return true;
                }
                else if (property.Type == "Hashtable")
                {
                    LogItem logItem = new LogItem();
                    logItem.MessageBlock = property.Name;
                    logItem.RawObject = property.DeserializeTo<System.Collections.Hashtable>();
					System.Drawing.Rectangle main_rect = App.GetMainWindowRect();
					FormViewLogItem formViewLogItem = new FormViewLogItem();
					formViewLogItem.SetPosition(main_rect.Left, main_rect.Top, main_rect.Width, main_rect.Height);
					formViewLogItem.Show(logItem);
                    return true;
                }
                else if (property.Type == "List")
                {
                    LogItem logItem = new LogItem();
                    logItem.MessageBlock = property.Name;
                    logItem.RawObject = property.DeserializeToList();
					System.Drawing.Rectangle main_rect = App.GetMainWindowRect();
					FormViewLogItem formViewLogItem = new FormViewLogItem();
					formViewLogItem.SetPosition(main_rect.Left, main_rect.Top, main_rect.Width, main_rect.Height);
					formViewLogItem.Show(logItem);
                    return true;
                }
                else if (property.Type == "Object")
                {
                    LogItem logItem = new LogItem();
                    logItem.MessageBlock = property.Name;
                    logItem.RawObject = property.DeserializeTo<object>();
					System.Drawing.Rectangle main_rect = App.GetMainWindowRect();
					FormViewLogItem formViewLogItem = new FormViewLogItem();
					formViewLogItem.SetPosition(main_rect.Left, main_rect.Top, main_rect.Width, main_rect.Height);
					formViewLogItem.Show(logItem);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Refreshes outdated blocks from the palette. Link items are skipped, and Reload makes
        /// sure the content is loaded first. Pushes are disabled while blocks are replaced, so the
        /// whole update becomes one undo snapshot at the end.
        /// </summary>
        public void UpdateBlocks(bool isForced, bool isUpdateToolboxList, string onlyToolboxName = "", string onlyToolboxFileName = "")
        {
            try
            {
                if (FileItem.IsLink) return;
                Reload();
                if (isUpdateToolboxList) paletteService.UpdateToolboxList();
                UndoList.DisablePush();
                StartUpdateBlocks(isForced, onlyToolboxName, onlyToolboxFileName);
                UndoList.EnablePush();
                PushToUndoList();
            }
            catch { }
        }

        /// <summary>
        /// Upgrades only blocks whose internal name starts with "MyBlock" and whose palette version
        /// is newer. It marks the diagram changed but records no undo snapshot.
        /// </summary>
        public void UpdateMyBlocks()
        {
            try
            {
                if (FileItem.IsLink) return;
                Reload();
                StartUpdateMyBlocks();
                SetChanged(true);
            }
            catch { }
        }

        /// <summary>
        /// Point connectors are skipped. The optional filters keep only blocks whose palette name,
        /// or palette file name, contains the given text, ignoring case. An empty filter keeps
        /// every block.
        /// </summary>
        private void StartUpdateBlocks(bool forced = false, string onlyToolboxName = "", string onlyToolboxFileName = "")
        {
            var designerItems = Blocks.ToArray();

            List<ToolboxItemSettings> itemList = new List<ToolboxItemSettings>();
            foreach (var designerItem in designerItems)
            {
                if (designerItem.IsPointConnector) continue;
                ToolboxItemSettings itemSettings = designerItem.Content as ToolboxItemSettings;
                if (itemSettings != null)
                {
                    if (onlyToolboxName.IsNotEmpty())
                    {
                        string pn = paletteService.GetNamePallete(itemSettings.InternalName);
                        if (pn.IndexOf(onlyToolboxName, StringComparison.InvariantCultureIgnoreCase) == -1)
                        {
                            continue;
                        }
                    }
                    if (onlyToolboxFileName.IsNotEmpty())
                    {
                        string pfn = paletteService.GetFileNamePallete(itemSettings.InternalName);
                        if (pfn.IndexOf(onlyToolboxFileName, StringComparison.InvariantCultureIgnoreCase) == -1)
                        {
                            continue;
                        }
                    }

                    ToolboxItemSettings toolboxItem = paletteService.CloneItemByInternalName(itemSettings.InternalName);
                    if (toolboxItem != null)
                    {
                        // A block updates when the palette version is newer or forced is true.
                        // Example: block 2 and palette 3 updates, but 3 and 3 without force does
                        // not.
                        bool isVer = itemSettings.Version < toolboxItem.Version | forced;
                        // A Start block updates on any version difference, including a palette
                        // version older than the block's.
                        if (toolboxItem.InternalName == "Start" && !(itemSettings.Version == toolboxItem.Version)) isVer = true;
                        if (isVer)
                        {
                            UpdateBlock(designerItem, itemSettings, toolboxItem);
                            itemList.Add(toolboxItem);
                        }
                    }
                }
            }

            string strNames = null;
            if (itemList.Count > 0) 
            {
                // The message counts every updated block but lists each display name once.
                // Example: A, A and B report 3 with "(A, B)".
                string names = itemList.Select(b => b.DisplayName).Distinct().Aggregate((b1, b2) => b1 + ", " + b2);
                strNames = "(" + names + ")";
                string message = string.Format(Languages.Properties.Resources.UpdatedBlockCountMessage, itemList.Count,strNames);
                App.MainModel.AddLogMessageFileItem(message,FileItem);
            }
        }

        private void UpdateBlockSelection()
        {
            UpdateBlockSelection(false);
        }

        /// <summary>
        /// Replaces every selected block with a fresh palette clone whatever its version.
        /// disableMessage suppresses the log lines, which UpdateAll uses. A failure on one block is
        /// swallowed and the loop moves to the next.
        /// </summary>
        private void UpdateBlockSelection(bool disableMessage)
        {
            try
            {
                var designerItems = SelectionService.CurrentSelection.OfType<DesignerItem>().ToArray();
                foreach (var designerItem in designerItems)
                {
                    try
                    {
                        ToolboxItemSettings itemSettings = designerItem.Content as ToolboxItemSettings;
                        if (itemSettings != null)
                        {

                            ToolboxItemSettings toolboxItem = paletteService.CloneItemByInternalName(itemSettings.InternalName);
                            if (toolboxItem != null)
                            {
                                bool isVer = true;
                                if (isVer)
                                {
                                    UpdateBlock(designerItem, itemSettings, toolboxItem);
                                    if (!disableMessage) App.MainModel.AddLogMessageInfo(string.Format(Languages.Properties.Resources.UpdateBlockMessage, designerItem.DisplayName, InnerHeader), false);
                                }
                            }
                        }
                    }
                    catch { }
                }
                // The selected instances have been removed and replaced, so the selection is
                // cleared. The ChildrenChanged notification then records an undo step.
                SelectionService.ClearSelection();
                DesignerCanvas.OnChildrenChanged();
                if (!disableMessage) App.MainModel.AddLogMessageInfo(Languages.Properties.Resources.UpdateDiagramCompleted, false);
            }
            catch { }
        }

        private void StartUpdateMyBlocks()
        {
            var designerItems = Blocks.ToArray();
            foreach (var designerItem in designerItems)
            {
                ToolboxItemSettings itemSettings = designerItem.Content as ToolboxItemSettings;
                if (itemSettings != null)
                {
                    if (itemSettings.InternalName.StartsWith("MyBlock"))
                    {
                        ToolboxItemSettings toolboxItem = paletteService.CloneItemByInternalName(itemSettings.InternalName);
                        if (toolboxItem != null)
                        {
                            bool isVer = itemSettings.Version < toolboxItem.Version ;
                            if (isVer)
                            {
                                UpdateBlock(designerItem, itemSettings, toolboxItem);
                                App.MainModel.AddLogMessageInfo(string.Format(Languages.Properties.Resources.UpdateBlockMessage, designerItem.DisplayName, InnerHeader), false);
                            }
                        }
                    }
                }
            }
        }

        private void UpdateBlock(DesignerItem oldBlock, ToolboxItemSettings oldItem, ToolboxItemSettings toolboxItem)
        {
            if (toolboxItem == null) return;

            if (oldItem.InternalName == "PointConnector" || oldItem.InternalName == "Comment" || oldItem.InternalName == "ToDoBlock")
            {
                oldItem.FriendlyName = toolboxItem.FriendlyName;
                oldItem.Version = toolboxItem.Version;
            }
            else
            {
                DesignerCanvas.SelectionService.ClearSelection();
                // The old display name is kept only if it differs from the palette's original
                // names, that is if the user renamed the block.
                if (!paletteService.IsOriginalDisplayName(oldItem.DisplayName)) toolboxItem.DisplayName = oldItem.DisplayName;
                foreach (var property in oldItem.Properties)
                {
                    var pr = toolboxItem.Properties.FirstOrDefault(p => p.Name == property.Name);
                    if (pr != null)
                    {
                        // RobotData keeps the palette clone's value instead of the old one.
                        if (pr.Name == "RobotData") continue;
                        pr.Value = property.Value;
                    }
                }
                toolboxItem.InitValues();

                Control decoratorCtrl = oldBlock.Template.FindName("PART_ConnectorDecorator", oldBlock) as Control;
                List<Connector> outConnectors = new List<Connector>();
                decoratorCtrl.GetConnectors(outConnectors);
                // Connections are recorded as block IDs plus connector names, not as Connector
                // objects, because the old connectors disappear with the old block.
                var saveConnections = outConnectors.SelectMany(c => c.Connections).Select(c => new { SourceId = c.Source.ParentDesignerItem.ID, SourceName = c.Source.Name, SinkId = c.Sink.ParentDesignerItem.ID, SinkName = c.Sink.Name, c.Visibility }).ToList();

                DesignerCanvas.RemoveItem(oldBlock);

                DesignerItem newDeduct = CreateNewBlockFromOldBlock(oldBlock, toolboxItem);

                if (toolboxItem.ConnectorsSettings != null)
                {
                    // The connectors must be built from the new settings before the decorator
                    // template is set and the block is added.
                    DesignerCanvas.CreateTemplateForConnectors(newDeduct, toolboxItem); // Определяем структуру коннекторов
                }

                DesignerCanvas.SetConnectorDecoratorTemplate(newDeduct);
                DesignerCanvas.Children.Add(newDeduct);
                foreach (var conn in saveConnections)
                {
                    Connector source = DesignerCanvas.GetConnector(conn.SourceId, conn.SourceName);
                    Connector sink = DesignerCanvas.GetConnector(conn.SinkId, conn.SinkName);
                    // A connection whose connector name is gone in the new version is not
                    // re-created.
                    if (source != null && sink != null)
                    {
                        Connection newConnection = new Connection(source, sink);
                        newConnection.Visibility = conn.Visibility;
                        DesignerCanvas.Children.Add(newConnection);
                    }
                }
                // Runs a layout pass so the new block and connections are measured and arranged
                // immediately.
                DesignerCanvas.UpdateLayout();
            }
        }

        /// <summary>
        /// Position, size, z-index, visibility, grouping, enabled state and description come from
        /// the old block. NoDelete, Proportional and the text color come from the new settings.
        /// </summary>
        private static DesignerItem CreateNewBlockFromOldBlock(DesignerItem oldBlock, ToolboxItemSettings toolboxItem)
        {
            double width = oldBlock.Width;
            double height = oldBlock.Height;
            DesignerItem newBlock = new DesignerItem(oldBlock.ID, toolboxItem)
            {
                NoDelete = toolboxItem.NoDelete,
                Proportional = toolboxItem.Proportional,
                Width = width,
                Height = height,
                ParentID = oldBlock.ParentID,
                IsGroup = oldBlock.IsGroup,
                IsEnabled = oldBlock.IsEnabled,
                Description = oldBlock.Description,
                IsPSVerified = oldBlock.IsPSVerified
            };
            newBlock.SetTextColor(toolboxItem.TextColor);
            newBlock.SetLeft(oldBlock.GetLeft()).SetTop(oldBlock.GetTop()).SetZIndex(oldBlock.GetZIndex());
            newBlock.Visibility = oldBlock.Visibility;
            return newBlock;
        }

        /// <summary>
        /// Read-only version of the version rule in StartUpdateBlocks, without force. It reads
        /// palette items with GetItemByInternalName instead of cloning them. Names repeat when
        /// several blocks share a type.
        /// </summary>
        List<string> FindOldBlocks()
        {
            List < string > list = new List<string>();
            var designerItems = Blocks.ToArray();
            foreach (var designerItem in designerItems)
            {
                ToolboxItemSettings itemSettings = designerItem.Content as ToolboxItemSettings;
                if (itemSettings != null)
                {
                    ToolboxItemSettings toolboxItem = paletteService.GetItemByInternalName(itemSettings.InternalName);
                    if (toolboxItem != null)
                    {
                        bool isVer = itemSettings.Version < toolboxItem?.Version;
                        if (toolboxItem.InternalName == "Start" && !(itemSettings.Version == toolboxItem?.Version)) isVer = true;
                        if (isVer)
                        {
                            list.Add(toolboxItem.DisplayName);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Logs one collapsed notice naming each outdated block type once, and sets
        /// IsExistsNewBlocks. The log entry carries a command with the diagram's full path.
        /// </summary>
        private void CheckBlocksVersion()
        {
            IsExistsNewBlocks = false;
            var list = FindOldBlocks();
            if (list.Count > 0) 
            {
                string names = list.Distinct().Aggregate((b1, b2) => b1 + ", " + b2);
                string message = string.Format(Languages.Properties.Resources.CheckBlockVersionMessage, names);
                LogItem item = new LogItem();
                item.ForegroundColor = Colors.DarkBlue;
                item.Text = message;
                item.MessageBlock = ThisPath.Name;
                item.MessageBlockToolTip = "";
                item.MessageBlockCommand = "SelectProjectItem|||" + ThisPath.FullName;
                App.MainModel.LogViewModel.AddLogNotExpand(item);
                IsExistsNewBlocks = true;
            }
        }

        #endregion

        /// <summary>
        /// Only the first item of NewItems or OldItems is handled. The Reset action raised by Clear
        /// is not handled here.
        /// </summary>
        private void PropertiesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    DiagramProperty newProperty = e.NewItems[0] as DiagramProperty;
                    if (newProperty != null)
                    {
                        newProperty.PropertyChanged += DiagramPropertyChanged;
                        PushToUndoList();
                    }
                }
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    DiagramProperty newProperty = e.OldItems[0] as DiagramProperty;
                    if (newProperty != null)
                    {
                        newProperty.PropertyChanged -= DiagramPropertyChanged;
                        PushToUndoList();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Changes to DefaultValue, Name, Type or IsGlobal record an undo step. Other property
        /// notifications are ignored.
        /// </summary>
        private void DiagramPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DiagramProperty diagramProperty = sender as DiagramProperty;
            if(diagramProperty != null && e.PropertyName == "DefaultValue" 
                || e.PropertyName == "Name" || e.PropertyName == "Type" || e.PropertyName == "IsGlobal") PushToUndoList();
        }

        /// <summary>
        /// Restores the next snapshot with its original IDs. When undo and redo are disabled in
        /// settings, it only marks the diagram changed.
        /// </summary>
        private void Redo()
        {
            if (!Settings.Instance.SettingDisableUndoRedo) ImportFromXml(UndoList.Redo(), false);
            SetChanged(true);
        }

        /// <summary>
        /// Same as Redo, but steps back one snapshot.
        /// </summary>
        private void Undo()
        {
            if (!Settings.Instance.SettingDisableUndoRedo) ImportFromXml(UndoList.Undo(), false);
            SetChanged(true);
        }

        /// <summary>
        /// The common path for recording an edit. While pushes are disabled it returns without
        /// marking anything, so bulk operations stay clean until their final push. Otherwise it
        /// stores a snapshot, unless the setting turns that off, and marks the diagram changed.
        /// </summary>
        public void PushToUndoList()
        {
            if (UndoList.IsDisabled) return;
            if (!Settings.Instance.SettingDisableUndoRedo) UndoList.Push();
            SetChanged(true);
        }

        /// <summary>
        /// Pastes at the drop point and adds only template properties whose names are not yet
        /// present. No duplicate-name rule is attached here. The whole drop becomes one undo
        /// snapshot.
        /// </summary>
        void OnDropTemplateHandler(Template template, Point position)
        {
            UndoList.DisablePush();
            DesignerCanvas.PasteTemplate(template.Diagram, position);
            foreach (DiagramProperty property in template.Properties)
            {
                if(!Properties.Any(d => d.Name == property.Name)) Properties.Add(property);
            }
            UndoList.EnablePush();
            PushToUndoList();
        }

        public void ExportToFileDirect()
        {
            ExportToFile(ThisPath.FullName);
        }

        /// <summary>
        /// Skips non-diagrams, empty canvases and diagrams not yet loaded. Otherwise it stops the
        /// autosave timer, asks the project for a backup, and writes the file. Saving under a new
        /// path moves the project entry. SetChanged(false) finally turns autosave off, which
        /// deletes the recovery copy, and starts a new version.
        /// </summary>
        public void ExportToFile(string fileName)
        {
            try
            {
                if (!IsDiagram) return;
                if (Blocks.Count() == 0) return;
                if (IsFastLoad) return;
                TimerAutoSave?.Stop();
                SaveForced = false;
                App.MainModel.Project.SaveBackup(fileName,Variables.DiagramExtension,IsNotInProject);
                // SaveToFile rethrows, so a failed write is swallowed here before
                // SetChanged(false) runs, and the diagram stays marked changed.
                SaveToFile(fileName);
                if(FileItem != null)
                {
                    if(ThisPath.FullName!= fileName)
                    {
                        App.MainModel.Project.MoveFileItem(FileItem, fileName);
                    }
                }
                SetChanged(false);
            }
            catch { }
        }

        /// <summary>
        /// Saves the XElement into memory and writes the resulting text to the file as UTF-8,
        /// replacing any existing file.
        /// </summary>
        private void SaveToFile(string fileName)// вывод диаграммы в XML файл
        {
            try
            {
                var xml = SerializeDiagram();
                using (MemoryStream ms = new MemoryStream())
                {
                    xml.Save(ms);
                    ms.Position = 0;
                    using (StreamReader sr = new StreamReader(ms))
                    {
                        var text = sr.ReadToEnd();
                        File.WriteAllText(fileName, text, Encoding.UTF8);
                    }
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// A path left pending by project creation is used once and then cleared. Otherwise a save
        /// dialog opens in the last used directory, and the chosen directory is remembered.
        /// </summary>
        public void ExportToFileAs()
        {
            if (App.MainModel.CreateProject_FullPathDiagram.IsNotEmpty())
            {
                Infrastructure.Settings.Instance.PreviousDirectory = Path.GetDirectoryName(App.MainModel.CreateProject_FullPathDiagram);
                ExportToFile(App.MainModel.CreateProject_FullPathDiagram);
                App.MainModel.CreateProject_FullPathDiagram = "";
            }
            else
            {
                string extension = Variables.DiagramExtension;
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Title = Languages.Properties.Resources.SaveDiagramAs;
                saveFileDialog.FileName = ShortDisplayName;
                saveFileDialog.Filter = $"{Languages.Properties.Resources.DiagramFiles} (*.{extension})|*.{extension}|{Languages.Properties.Resources.AllFiles} (*.*)|*.*";
                saveFileDialog.InitialDirectory = Infrastructure.Settings.Instance.PreviousDirectory;
                if (saveFileDialog.ShowDialog() == true)
                {
                    Infrastructure.Settings.Instance.PreviousDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
                    ExportToFile(saveFileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Root holds the block items, the connections, Properties and four text elements. The same
        /// shape serves as the file format and as an undo snapshot, which is why ImportFromXml can
        /// read both.
        /// </summary>
        private XElement SerializeDiagram()
        {
            XElement diagramXml = DesignerCanvas.SerializeDesignerItems();
            XElement diagramConnectionsXml = DesignerCanvas.SerializeConnections();
            XElement propertiesXml = this.Properties.ToXElement();
            propertiesXml.Name = "Properties";
            XElement root = new XElement("Root");
            root.Add(diagramXml);
            root.Add(diagramConnectionsXml);
            root.Add(propertiesXml);
            XElement xElementPSCache = new XElement("PSCache");
            xElementPSCache.Value = PSCache;
            root.Add(xElementPSCache);
            XElement xElementDescription = new XElement("Description");
            xElementDescription.Value = Description;
            root.Add(xElementDescription);
            XElement xElementInputArguments = new XElement("InputArguments");
            xElementInputArguments.Value = InputArguments;
            root.Add(xElementInputArguments);
            XElement xElementOutputArguments = new XElement("OutputArguments");
            xElementOutputArguments.Value = OutputArguments;
            root.Add(xElementOutputArguments);

            return root;
        }

        /// <summary>
        /// Returns reset copies of every property and leaves Properties unchanged. If copying
        /// throws, the copies made so far are returned.
        /// </summary>
        private ObservableCollection<DiagramProperty> ClearValueProperties()
        {
            ObservableCollection<DiagramProperty> list = new ObservableCollection<DiagramProperty>();
            try
            {
                foreach (var property in Properties)
                {
					DiagramProperty newProperty = property.Copy();
					newProperty.Reset();
                    list.Add(newProperty);
                }
             }
            catch { }
            return list;
        }

        /// <summary>
        /// Loads the file only on the first call. The flag is cleared before loading, so a failed
        /// load is not retried. Returns this so calls can be chained.
        /// </summary>
        public DiagramViewModel Reload()
        {
            try
            {
                if (!IsFastLoad) return this;
                IsFastLoad = false;
                if (ThisPath.Exists)
                {
                    ImportFromFile(ThisPath.FullName, false);
                }
            }
            catch { }
            return this;
        }

        /// <summary>
        /// The recovery copy is the "~"-prefixed file that AutoSaveProcessed writes beside the
        /// diagram. If the user accepts it, it replaces the diagram file. The file is then parsed,
        /// its text elements are read, the canvas is rebuilt, and the undo history is reset. On
        /// failure a bold red log entry is added, the log is expanded, and false is returned.
        /// </summary>
        public bool ImportFromFile(string fullName, bool generateNewId)
        {
            try
            {
                string recoveryFileName = Path.Combine(Path.GetDirectoryName(fullName), "~" + Path.GetFileName(fullName));
                if (File.Exists(recoveryFileName))
                {
                    FileInfo fileInfo = new FileInfo(recoveryFileName);
                    string message = string.Format(Languages.Properties.Resources.AutoSaveRecoveryQuestion, Path.GetFileNameWithoutExtension(fullName), fileInfo.LastWriteTime);
                    MessageBoxResult messageResult = MessageBox.Show(message, Settings.Instance.DesignerName, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (messageResult == MessageBoxResult.Yes)
                    {
                        // The recovery copy is saved hidden, so the attribute is reset before the
                        // file is moved.
                        fileInfo.Attributes = FileAttributes.Normal;
                        File.Delete(fullName);
                        File.Move(fileInfo.FullName, fullName);
                    }
                }
                string text = System.IO.File.ReadAllText(fullName, Encoding.UTF8);
                XElement root = XElement.Parse(text);
                // A failure reading these four text elements is swallowed and the load continues.
                try
                {
                    var xElementPSCache = root.Element("PSCache");
                    if (xElementPSCache != null) PSCache = xElementPSCache.Value;
                    xElementPSCache = root.Element("Description");
                    if (xElementPSCache != null) Description = xElementPSCache.Value;
                    xElementPSCache = root.Element("InputArguments");
                    if (xElementPSCache != null) InputArguments = xElementPSCache.Value;
                    xElementPSCache = root.Element("OutputArguments");
                    if (xElementPSCache != null) OutputArguments = xElementPSCache.Value;
                }
                catch { }

                ImportFromXml(root, generateNewId);
                // The history restarts with the loaded state as its only entry. The push marks the
                // diagram changed, which the finally block reverses.
                UndoList.Clear();
                PushToUndoList();
            }
            catch (Exception ex)
            {
                string message = ex.Message;
				if (ex.InnerException != null) message += " : " + ex.InnerException.Message;
				LogItem item = new LogItem();
				item.ForegroundColor = Colors.Red;
				item.IsBold = true;
				item.Text = Languages.Properties.Resources.ErrorLoadDiagram + ": " + message;
				item.MessageBlock = Path.GetFileName(fullName);
				item.MessageBlockToolTip = "";
				item.MessageBlockCommand = "SelectProjectItem|||" + fullName;
				App.MainModel.LogViewModel.AddLog(item);
                App.MainModel.LogExpanded = true;
				return false;
            }
            finally
            {
			  // Runs on success and on failure, so a diagram that has just been loaded or failed
			  // to load is never shown as modified.
			  SetChanged(false);
            }
			// Version checks run only for real loads of non-link files, not for loads that
			// generate new IDs.
			if (!generateNewId)
			{
                if (FileItem.IsNotLink) CheckBlocksVersion();
			}
            return true;
        }

        /// <summary>
        /// Shared by load, undo and redo. Properties are replaced wholesale, and each one gets the
        /// duplicate-name rule. A diagram that restores with no blocks is treated as a
        /// wrong-version file and raises an exception.
        /// </summary>
        public void ImportFromXml(XElement xml, bool generateNewId)
        {
            UndoList.DisablePush();
            var xProperties = xml.Element("Properties");
            var properties = xProperties?.Elements("DiagramProperty").Select(e => e.FromXElement<DiagramProperty>())?.ToList();
            // The Add notifications that follow call PushToUndoList, which returns early because
            // pushes are disabled at this point.
            Properties.Clear();
			properties?.ForEach(p =>
			{
				p.AddValidationRule(nameof(p.Name), () => (!Properties.Where(pr => pr != p).Any(pr => pr.Name.Equals(p.Name))), Languages.Properties.Resources.DuplicatesNameMessage);
				Properties.Add(p);
			});
            RestoreDiagramFromXElement(xml, generateNewId);
            if (Blocks.Count() == 0)
            {
                throw new Exception(Languages.Properties.Resources.ErrorLoadDiagramWrongVersion);
            }
            CollapsedBlocks();
            UndoList.EnablePush();
        }

        /// <summary>
        /// Re-applies the collapse for blocks that are collapsible, saved as collapsed and
        /// currently visible, and restores their count caption.
        /// </summary>
        private void CollapsedBlocks()
        {
            try
            {
                foreach (var block in Blocks)
                {
                    if (block.IsCollapsedEnabled && block.IsCollapsedBlock && block.Visibility == Visibility.Visible)
                    {
                        int count = DesignerCanvas.StartCollapsedBlock(block, block.IsCollapsedBlock);  // обработка коллекция блоков
                        block.CollapsedBlockText = Languages.Properties.Resources.CollapsedBlocks + $" {count}";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Поиска блока по внутреннему ID
        /// </summary>
        /// <param name="id">ID блока</param>
        /// <returns>Блок</returns>
        public DesignerItem FindBlock(Guid id)
        {
            // Linear search of the canvas children. Returns null when no block has the ID.
            var block = from b in DesignerCanvas.Children.OfType<DesignerItem>()
                        where b.ID == id
                        select b;
            return block.FirstOrDefault();
        }

        /// <summary>
        /// Поиск блока, созданного последним
        /// </summary>
        /// <returns>Блок</returns>
        public DesignerItem FindHeadBlock()
        {
            // The block with the latest DateTimeCreated. On a tie, the first one in canvas order
            // wins.
            if (Blocks.Count() > 0)
            {
                var maxTime = Blocks.Max(item => item.DateTimeCreated);
                return Blocks.FirstOrDefault(item => item.DateTimeCreated == maxTime);
            }
            return null;
        }

        
        /// <summary>
        /// Создание и добавление блока в диаграмму
        /// </summary>
        /// <param name="internalName">Внутреннее имя блока</param>
        /// <returns>Созданный блок</returns>
        public DesignerItem AddNewBlock(string internalName)
        {
            // A call with just a string binds to this overload, because C# prefers a candidate
            // that needs no default arguments filled in. Each call gets a new Guid, and the head
            // block is found later by FindHeadBlock.
            DesignerItem designerItem = null;
            try
            {
                var itemSettings = paletteService.CloneItemByInternalName(internalName);
                designerItem = AddNewBlock(itemSettings, Guid.NewGuid());
            }
            catch { }
            return designerItem;
        }

        /// <summary>
        /// Создание и добавление блока в диаграмму
        /// </summary>
        /// <param name="internalName">Внутреннее имя блока</param>
        /// <returns>Созданный блок</returns>
        public DesignerItem AddNewBlock(string internalName, DesignerItem headBlock=null)
        {
            // Same as the overload above, but lets the caller choose the block the new one goes
            // under.
            DesignerItem designerItem = null;
            try
            {
                var itemSettings = paletteService.CloneItemByInternalName(internalName);
                designerItem = AddNewBlock(itemSettings, Guid.NewGuid(), headBlock, true);
            }
            catch { }
            return designerItem;
        }


        /// <summary>
        /// Создание и добавление блока в диаграмму
        /// </summary>
        /// <param name="internalName">Внутреннее имя блока</param>
        /// <param name="id">ID блока</param>
        /// <returns>Созданный блок</returns>
        public DesignerItem AddNewBlock(string internalName, Guid id, DesignerItem headBlock=null, bool autoCreateConnection = true)
        {
            // Lets the caller choose the ID and whether a connection is created automatically.
            DesignerItem designerItem = null;
            try
            {
                var itemSettings = paletteService.CloneItemByInternalName(internalName);
                designerItem = AddNewBlock(itemSettings, id, headBlock, autoCreateConnection);
            }
            catch { }
            return designerItem;
        }

        /// <summary>
        /// Создание и добавление блока в диаграмму
        /// </summary>
        /// <param name="itemSettings">Тип блока</param>
        /// <param name="id">ID блока</param>
        /// <returns>Созданный блок</returns>
        public DesignerItem AddNewBlock(ToolboxItemSettings itemSettings, Guid id, DesignerItem headBlock=null, bool autoCreateConnection = true)
        {
            // Walks down from the head block along Bottom connections until a block has a free
            // Bottom out-connector, the chain ends, or a block repeats. The new block is placed
            // centered 50 units below that block. It is then connected through the closest valid
            // connector pair, glued or organized as settings say, and recorded as an undo step.
            // Returns null when the diagram has no blocks.
            DesignerItem designerItem = null;
            try
            {
                headBlock = headBlock ?? FindHeadBlock();
                if (headBlock is null) return null;
                List<Connector> list = new List<Connector>();
                List<DesignerItem> proccesBlock = new List<DesignerItem>();
                proccesBlock.Add(headBlock);

                while (headBlock != null)
                {
                    List<Connector> outConnectors = new List<Connector>();
                    // The connectors live in the block's template part, so they are found through
                    // the decorator control.
                    Control decoratorCtrl = headBlock?.Template.FindName("PART_ConnectorDecorator", headBlock) as Control;
                    decoratorCtrl.GetConnectors(outConnectors);

                    list.Clear();
                    foreach (var connector in outConnectors)
                    {
                        // Only Bottom connectors that still accept another outgoing connection
                        // count as free.
                        if (connector.ValidateAddOutConnection())
                        {
                            if (connector.Orientation == ConnectorOrientation.Bottom)
                            {
                                list.Add(connector);
                            }
                        }
                    }

                    if (list.Count > 0)
                    {
                        break;
                    }

                    // Continues with the first block connected below. A cycle stops at the first
                    // repeated block.
                    var blocks = DesignerCanvas.GetConnectedBlocks(headBlock, ConnectorOrientation.Bottom);
                    if (blocks.Length == 0)
                    {
                        break;
                    }
                    headBlock = blocks[0];

                    if (proccesBlock.Contains(headBlock))
                    {
                        break;
                    }
                    proccesBlock.Add(headBlock);
                }

                designerItem = new DesignerItem(id, itemSettings)
                {
                    NoDelete = itemSettings.NoDelete,
                    Proportional = itemSettings.Proportional,
                    Width = itemSettings.Width,
                    Height = itemSettings.Height
                };
                designerItem.SetTextColor(itemSettings.TextColor);
                double left = 0;
                double top = 0;
                if (headBlock != null)
                {
                    // Example: a head block at left 100 and width 200 with a new block of width
                    // 120 gives left 140. Top is the head's top plus its actual height plus 50.
                    left = Canvas.GetLeft(headBlock) + (headBlock.Width - designerItem.Width) / 2;
                    top = Canvas.GetTop(headBlock) + headBlock.ActualHeight + 50;
                }
                designerItem.SetLeft(left).SetTop(top);

                if (itemSettings.ConnectorsSettings != null)
                {
                    DesignerCanvas.CreateTemplateForConnectors(designerItem, itemSettings); // Определяем структуру коннекторов
                }
                DesignerCanvas.SetConnectorDecoratorTemplate(designerItem);
                DesignerCanvas.Children.Add(designerItem);
                // The layout pass applies the template and positions the connectors, so FindName
                // and the connector positions below are available.
                DesignerCanvas.InvalidateVisual();
                DesignerCanvas.UpdateLayout();

                if (autoCreateConnection)
                {
                    Control designerItemDecoratorCtrl = designerItem.Template.FindName("PART_ConnectorDecorator", designerItem) as Control;
                    List<Connector> inConnectors = new List<Connector>();
                    designerItemDecoratorCtrl.GetConnectors(inConnectors);

                    // Chooses the pair of in-connector and free Bottom connector with the smallest
                    // Euclidean distance, where both accept the connection. If the walk found no
                    // free connector, no connection is made.
                    Tuple<Connector, Connector, double> sink_source = new Tuple<Connector, Connector, double>(null, null, double.MaxValue);
                    foreach (Connector in_connector in inConnectors)
                    {
                        foreach (Connector connector in list)
                        {
                            Point d = new Point(
                                Math.Abs(in_connector.Position.X - connector.Position.X),
                                Math.Abs(in_connector.Position.Y - connector.Position.Y));
                            var l = Math.Sqrt((d.X * d.X) + (d.Y * d.Y));
                            if (sink_source.Item3 > l && in_connector.ValidateAddInConnection() && connector.ValidateAddOutConnection())
                            {
                                sink_source = new Tuple<Connector, Connector, double>(in_connector, connector, l);
                            }
                        }
                    }

                    if (sink_source.Item1 != null && sink_source.Item2 != null)
                    {
                        // The out-connector of the upper block is the source and the new block's
                        // in-connector is the sink.
                        Connection connection = new Connection(sink_source.Item2, sink_source.Item1);
                        DesignerCanvas.Children.Add(connection);
                    }
                }
                designerItem.BringIntoView();
                bool retActive = false;
                if (Infrastructure.Settings.Instance.SettingAutoGlueBlocks)
                {
                    retActive = DesignerCanvas.GlueBlocks(designerItem, true, false);
                }
                // Organizing for the disabled-move mode runs only when gluing did not take effect.
                if (Infrastructure.Settings.Instance.DisabledMoveBlocks && retActive == false)
                {
                    DesignerCanvas.OrganizePositionDisabledMove(designerItem);
                }
                PushToUndoList();
            }
            catch { }
            return designerItem;
        }

        /// <summary>
        /// Each result becomes the head block for the next item, so new blocks stack one under
        /// another. A null result, which includes an updated existing block, makes the next one
        /// fall back to FindHeadBlock.
        /// </summary>
        public void ProcessBlockList(BlockList blockList)
        {
            DesignerItem previousBlock = null;
            blockList.Blocks.ForEach(b =>
            {
                previousBlock = ProcessBlock(b, previousBlock);
            });
        }

        /// <summary>
        /// An invalid ID shows an error and returns null. An existing block with the ID is updated
        /// in place and null is returned. Otherwise a palette clone of the named type gets the
        /// parameters and is added under previousBlock.
        /// </summary>
        public DesignerItem ProcessBlock(Block block, DesignerItem previousBlock=null)
        {
            if (!Guid.TryParse(block.ID, out Guid gid))
            {
                MessageBox.Show(Languages.Properties.Resources.InvalidBlockFormatMessage + "\r\nID=" + block.ID, Languages.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }

            App.MainModel.GetFileThumbImage(block.GetThumbImageID());
            StorageSelector[] storageSelectors = block.ToStorageSelectors();
            DesignerItem designerItem = FindBlock(block.ID.ToGuid());
            if (designerItem != null)
            {
                ToolboxItemSettings toolboxItem = designerItem.Content as ToolboxItemSettings;
                SetBlockProperies(block, toolboxItem, false);
                designerItem.SetThumbImage();
                designerItem.SaveStorageSelector(storageSelectors);
            }
            else
            {
                var toolboxItem = paletteService.CloneItemByInternalName(block.InternalName);
                if (toolboxItem != null)
                {
                    SetBlockProperies(block, toolboxItem, true);
                    designerItem = AddNewBlock(toolboxItem, block.ID.ToGuid(), headBlock: previousBlock);
                    if (designerItem is null) return null;
                    designerItem.SaveStorageSelector(storageSelectors);
                    return designerItem;
                }
            }
            return null;
        }

        /// <summary>
        /// If the canvas cannot center the block now, it is stored so OnViewLoaded centers it after
        /// the view loads.
        /// </summary>
        internal void BlockCenter(DesignerItem block)
        {
            if (!DesignerCanvas.BlockCenter(block))
            {
                PostSelectBlock = block;
            }
        }

        /// <summary>
        /// Applies each XML parameter whose local name is a dynamic property key. On an existing
        /// block, an Expression property with a current value is kept when the incoming text is
        /// empty or only quotes. Example: current "$x" and incoming "\"\"" trim to empty, so "$x"
        /// stays.
        /// </summary>
        private static void SetBlockProperies(Block block, ToolboxItemSettings itemSettings, bool isNew)
        {
            foreach (XElement parameter in block.Parameters)
            {
                if (itemSettings.DynamicProperties.ContainsKey(parameter.Name.LocalName))
                {
                    var value = itemSettings.DynamicProperties[parameter.Name.LocalName];
                    var property = itemSettings.Properties.FirstOrDefault(prop => prop.Name == parameter.Name.LocalName);

					if (!isNew)
					{
                        if (property.Type == "Expression" && !property.Value.IsEmpty())
                        {
                            if (parameter.Value.IsEmpty())
                            {
                                continue;
                            }
                            string expression_value = parameter.Value.TrimStart('\"').TrimEnd('\"');
                            if (expression_value.IsEmpty()) continue;
						}
					}

					value = itemSettings.SetPropertyValue(property, parameter.Value);
					itemSettings.DynamicProperties[parameter.Name.LocalName] = value;

					// For EnumMulti the raw parameter text is also stored as the selected value.
					if (property.Type == "EnumMulti" && value is EnumMultiType enMulti)
					{
						enMulti.SelectedValue = parameter.Value;
					}
                }
            }
            // Selectors are overwritten only when the block provides one and the settings have
            // that key.
            if (block.blockSelector != null && itemSettings.DynamicProperties.ContainsKey("Selector")) itemSettings.DynamicProperties["Selector"] = block.blockSelector.ToSelector();
            if (block.blockSelector2 != null && itemSettings.DynamicProperties.ContainsKey("Selector2")) itemSettings.DynamicProperties["Selector2"] = block.blockSelector2.ToSelector();
        }

        /// <summary>
        /// The canvas gets the fast-load flag before restoring. If it reports errors, the file item
        /// is marked as needing a save, and the diagram itself is left unmodified.
        /// </summary>
        public void RestoreDiagramFromXElement(XElement root, bool generateNewId)
        {
            DesignerCanvas.IsFastLoad = IsFastLoad;
            DesignerCanvas.RestoreDiagramFromXElement(root, generateNewId, out int countErrors);
            if (countErrors > 0) 
            {
                FileItem.NeedSave = true;
            }
            SetChanged(false);
        }

        /// <summary>
        /// Returns the canvas's template XML for the current selection.
        /// </summary>
        public XElement Copy()
        {
            return DesignerCanvas.CopyTemplate();
        }

        /// <summary>
        /// Pastes at (0,0) and adds only template properties whose names are new, each with the
        /// duplicate-name rule, then records an undo step. Pushes are not disabled around the
        /// paste.
        /// </summary>
        public void PasteTemplate(Template template) // Для копирования заготовок (группы блоков)
        {
            try
            {
                DesignerCanvas.UpdateLayout();
                DesignerCanvas.PasteTemplate(template.Diagram, new Point());
                foreach (DiagramProperty property in template.Properties)
                {
                    if (!Properties.Any(d => d.Name == property.Name))
                    {
                        property.AddValidationRule(nameof(property.Name), ()=> (!Properties.Where(p => p != property).Any(p => p.Name.Equals(property.Name))), Languages.Properties.Resources.DuplicatesNameMessage);
                        Properties.Add(property);
                    }
                }
                PushToUndoList();
            }
            catch { }
        }

        /// <summary>
        /// Создает в диаграмме блоки на основе другой диаграммы
        /// </summary>
        /// <param name="template">Диаграмма из которой будут созданы заготовки блоков</param>
        public void PasteFromPowerShellCnv(Template template)
        {
            // Pushes are disabled so the whole import becomes one undo step. Every exit path,
            // including the catch, turns them back on.
            try
            {
                UndoList.DisablePush();

                System.Windows.Point point=new Point();

                var designerItem = Blocks.FirstOrDefault(x => x.InternalName == "Start" && x.IsEnabled);
                if(designerItem != null)
                {
                    var r = designerItem.GetRect();
                    point.X = r.X;
                    // Places the pasted blocks one block height below the enabled Start block.
                    // Example: Start with top 20 and height 40 gives Y 100. Without a Start block
                    // they go to (0,0).
                    point.Y = r.Bottom + r.Height;
                }

                DesignerCanvas.UpdateLayout();
                List <DesignerItem> list= DesignerCanvas.PasteTemplate(template.Diagram, point);
                // A null paste re-enables undo pushes and returns early.
                if (list == null) { UndoList.EnablePush(); return; }

                foreach (DiagramProperty property in template.Properties)
                {
                    // A property named "null" in any letter case is skipped, and names are
                    // compared without case.
                    if (property.Name.ToLower() == "null") continue;
                    if (!Properties.Any(d => d.Name.ToLower() == property.Name.ToLower()))
                    {
                        property.AddValidationRule(nameof(property.Name), ()=> (!Properties.Where(p => p != property).Any(p => p.Name.Equals(property.Name))), Languages.Properties.Resources.DuplicatesNameMessage);
                        Properties.Add(property);
                    }
                }

                //Если был стартовый блок, то подключаю к нему 
                if (designerItem != null)
                {
                    // The Start block's "Next" connector is linked to the "Input" connector of the
                    // first pasted block.
                    DesignerCanvas.AddConnection(designerItem,"Next", list[0], "Input");
                }
                UndoList.EnablePush();
                PushToUndoList();
                SelectionService.ClearSelection();
            }
            catch { UndoList.EnablePush(); }
        }

        /// <summary>
        /// Refreshes the selected block's fields and marks the diagram changed. Nothing happens
        /// when no single block is selected.
        /// </summary>
        public void UpdateSelectedDesignerItem()
        {
            DesignerItem designerItem = SelectedBlock;
            if (designerItem is null) return;
            designerItem.UpdateFields();
            SetChanged(true);
        }

        /// <summary>
        /// Refreshes the tab title. Project statistics are updated only when the diagram becomes
        /// changed.
        /// </summary>
        public void SetChanged(bool changed = true)
        {
            IsChanged = changed;
            OnChangedHeader();
            if (IsChanged) App.MainModel.UpdateStatProject();
        }

        /// <summary>
        /// Same as SetChanged, but without updating the project statistics.
        /// </summary>
        public void SetChangedFast(bool changed = true)
        {
            IsChanged = changed;
            OnChangedHeader();
        }

        /// <summary>
        /// Checks every ProcessContainer block. An exception ends the whole check.
        /// </summary>
        internal void CheckBlocksProcess()
        {
            try
            {
                foreach (var block in Blocks)
                {
                    if(block.InternalName == "ProcessContainer")
                    {
                        CheckBlockProcess(block);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes sure a diagram called by a process block is known to the project. If the nested
        /// name matches no project diagram file, ignoring case, the block's DiagramName text with
        /// quotes trimmed is used as a path. If that file exists, it is added as a link. The
        /// special name compared below is skipped.
        /// </summary>
        private void CheckBlockProcess(DesignerItem block)
        {
            try
            {
                if (block.ToolboxItemSettings == null) return;
                string name = block.ToolboxItemSettings.GetNestedDiagramName();
                if (string.IsNullOrEmpty(name)) return;
                if (name == "{{{IsExpression}}}") return;
                FileInfo fileInfo = null;
                foreach (var file in App.MainModel.Project.Diagrams)
                {
                    if(file.Diagram.ThisPath.Name.ToLower() == name.ToLower())
                    {
                        fileInfo = file.Diagram.ThisPath;
                        break;
                    }
                }
                if(fileInfo != null) return;
                string fileName = $"{block.ToolboxItemSettings.DynamicProperties["DiagramName"]}";
                fileName = fileName.Trim('\"');
                {
                    fileInfo = new FileInfo(fileName);
                    if(fileInfo.Exists)
                    {
                        App.MainModel.Project.AddLinkForDiagram(fileInfo);
                    }
                }

            }
            catch { }
        }

        /// <summary>
        /// True if any ProcessContainer's DiagramName, with quotes trimmed and the extension
        /// removed, equals verName exactly, with case. Example: "\"Sub.ext\"" gives Sub.
        /// </summary>
        internal bool ChechCallDiagram(string verName)
        {
            try
            {
                foreach (var block in Blocks.ToArray())
                {
                    if (block.InternalName == "ProcessContainer")
                    {
                        string fileName = $"{block.ToolboxItemSettings.DynamicProperties["DiagramName"]}";
                        fileName = fileName.Trim('\"');
                        string name = ClassSystem.GetNameWithoutExtension(fileName);
                        if (name == verName) return true;
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Adds a point connector at the context-menu location through the canvas drop logic.
        /// </summary>
        public void OnAddConnector()
        {
            try
            {
                Point point = App.MainModel.ContextMenuLocation;
                ToolboxItemSettings itemSettings = App.MainModel.Toolbox.paletteService.CloneItemByInternalName("PointConnector");
                DesignerItem designerItem = DesignerCanvas.AddDropBlock(itemSettings, point, true);
            }
            catch { }
        }

        /// <summary>
        /// Adds a point connector at the given point and returns it, or null on failure.
        /// </summary>
        public DesignerItem AddConnectorPoint(Point point)
        {
            try
            {
                ToolboxItemSettings itemSettings = App.MainModel.Toolbox.paletteService.CloneItemByInternalName("PointConnector");
                DesignerItem designerItem = DesignerCanvas.AddDropBlock(itemSettings, point,false);
                return designerItem;
            }
            catch { return null; }
        }


        /// <summary>
        /// Asks for confirmation before rearranging the whole diagram.
        /// </summary>
        public void OnAutoPlacementBlocks()
        {
            try
            {
                MessageBoxResult result = MessageBox.Show(Languages.Properties.Resources.AutoPlacementBlocksQuation, Settings.Instance.DesignerName,MessageBoxButton.YesNo,MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                OnAutoPlacementBlocksProcessed();
            }
            catch { }
        }

        /// <summary>
        /// One undo snapshot is taken before anything moves. DoEvents lets the first placement pass
        /// finish before the second. Centering on the Start block is queued at Background priority,
        /// so it runs after the new layout.
        /// </summary>
        public void OnAutoPlacementBlocksProcessed()
        {
            try
            {
				PushToUndoList();
				ClassAutoPlacement autoPlacement = new ClassAutoPlacement(this);
                autoPlacement.Start();
                App.DoEvents();
                autoPlacement.StartDragon();
                // Moved blocks change the scrollable area, which the canvas sizes on measure.
                DesignerCanvas.InvalidateMeasure();
				SetChanged(true);
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
					ShowStartBlock();
				}));
			}
            catch { }
        }

        /// <summary>
        /// Runs only the second placement pass after confirmation, with one undo snapshot taken
        /// first.
        /// </summary>
        public void OnAutoConnectDragonBlocks()
        {
            try
            {
                MessageBoxResult result = MessageBox.Show(Languages.Properties.Resources.AutoConnectDragonBlocksQuation, Settings.Instance.DesignerName, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                PushToUndoList();
                ClassAutoPlacement autoPlacement = new ClassAutoPlacement(this);
                autoPlacement.StartDragon();
                SetChanged(true);
            }
            catch { }
        }

        /// <summary>
        /// Forwards to the canvas and drops the connections it returns.
        /// </summary>
        internal DesignerItem GetEnabledConnectedItemIfNeed(DesignerItem block)
        {
          return DesignerCanvas.GetEnabledConnectedItemIfNeed(block, out Connection[] connections);
        }

        /// <summary>
        /// Zooms through the enclosing ScrollViewerExtended. Nothing happens if there is none.
        /// </summary>
        internal void OnZoomAdd()
        {
            try
            {
                var parent = DesignerCanvas.FindParent<ScrollViewerExtended>();
                parent?.OnZoomAdd();
            }
            catch { }
        }

        internal void OnZoomSubtract()
        {
            try
            {
                var parent = DesignerCanvas.FindParent<ScrollViewerExtended>();
                parent?.OnZoomSubtract();
            }
            catch { }
        }

        /// <summary>
        /// Centers each enabled Start block in turn, so with several of them the last one ends up
        /// in view.
        /// </summary>
        internal void ShowStartBlock()
        {
            try
            {
                foreach(var block in Blocks)
                {
                    if(block.InternalName == "Start" && block.IsEnabled)
                    {
                        DesignerCanvas.BlockCenter(block, true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// With autosave off, or no pending changes, the timer stops and the recovery file is
        /// deleted. Otherwise the timer is created once, its interval is set in minutes, and it is
        /// started if not running. A running countdown is not restarted by later edits. Tag caches
        /// the minutes as text so Interval is reset only when the setting changes. Example: 5 gives
        /// 5 minutes and Tag "5".
        /// </summary>
        private void ControlAutoSave(bool ischanged)
        {
            try
            {
                if(!Settings.Instance.SettingEnableAutoSave || !ischanged)
                {
                    TimerAutoSave?.Stop();
                    AutoSaveProcessed(false);
                    return;
                }
                if (TimerAutoSave == null)
                {
                    TimerAutoSave = new DispatcherTimer();
                    TimerAutoSave.Tick += TimerAutoSave_Tick;
                }
                if ($"{TimerAutoSave.Tag}" != Settings.Instance.SettingAutoSaveValue.ToString())
                {
                    TimerAutoSave.Interval = new TimeSpan(0,Settings.Instance.SettingAutoSaveValue,0);
                    TimerAutoSave.Tag = Settings.Instance.SettingAutoSaveValue.ToString();
                }
                if(!TimerAutoSave.IsEnabled) TimerAutoSave.Start();
            }
            catch { }
        }

        /// <summary>
        /// Each tick rewrites the recovery copy. The timer keeps running until ControlAutoSave
        /// stops it.
        /// </summary>
        private void TimerAutoSave_Tick(object sender, EventArgs e)
        {
            try
            {
                AutoSaveProcessed(true);
            }
            catch { }
        }

        /// <summary>
        /// The recovery file is "~" plus the diagram's file name, in the same folder. false deletes
        /// it, and File.Delete does not throw when the file is missing. true writes the current
        /// diagram there in the normal file format.
        /// </summary>
        private void AutoSaveProcessed(bool issave)
        {
            try
            {
                FileInfo fileItem = ThisPath;
                string fileName = System.IO.Path.Combine(fileItem.DirectoryName, "~" + fileItem.Name);
                if(!issave)
                {
                    File.Delete(fileName);
                    return;
                }
                try
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (fileInfo.Exists) fileInfo.Attributes = FileAttributes.Normal;
                    SaveToFile(fileInfo.FullName);
                    // The file is hidden after writing. Before later writes the attribute is
                    // cleared, since WriteAllText cannot overwrite a hidden file.
                    fileInfo.Attributes = FileAttributes.Hidden;
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// One block or none counts as empty, so a diagram holding only its Start block is empty.
        /// </summary>
        public bool IsEmpty 
        { 
            get 
            {
                return DesignerCanvas.Blocks.Count() <= 1;
            } 
        }

        /// <summary>
        /// Selects everything, removes the first Start block from the selection, and deletes the
        /// rest. The loop breaks right after changing the selection, so the collection is not
        /// enumerated after it has been modified.
        /// </summary>
        internal void Clear()
        {
            try
            {
                DesignerCanvas.SelectionService.ClearSelection();
                DesignerCanvas.SelectionService.SelectAll();
                foreach (ISelectable item2 in DesignerCanvas.SelectionService.CurrentSelection)
                {
                    DesignerItem item = item2 as DesignerItem;
                    if (item != null)
                    {
                        if(item.InternalName == "Start")
                        {
                            DesignerCanvas.SelectionService.RemoveFromSelection(item);
                            break;
                        }
                    }
                }
                DesignerCanvas.DeleteCurrentSelection();
            }
            catch { }
        }

        /// <summary>
        /// When enabled, adds an overlay next to each block that has a description. The overlay is
        /// 1.5 times the block's width, has the same height, and sits at the top z-order. Example:
        /// block (100,50,120,40) gives an overlay at (220,50) of size 180×40. When disabled, all
        /// description overlays are removed.
        /// </summary>
        internal void OnAlwaysShowToolTip()
        {
            try
            {
                if(AlwaysShowToolTip)
                {
                    foreach (var item in Blocks.ToArray())
                    {
                        if (item.IsDescription)
                        {
                            DescriptionItem descr = new DescriptionItem();
                            descr.Description = item.Description;
                            DesignerCanvas.Children.Add(descr);
                            Rect r = item.GetRect();
                            descr.SetLeft(r.Left + r.Width).SetTop(r.Top);
                            descr.Width = r.Width + r.Width / 2;
                            descr.Height = r.Height;
                            descr.SetZIndex(int.MaxValue);
                        }
                    }
                }
                else
                {
                    foreach (var item in Descriptions.ToArray())
                    {
                        DesignerCanvas.Children.Remove(item);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Delegates printing to the canvas with this view model as sender.
        /// </summary>
        internal void Print_Executed()
        {
            DesignerCanvas.Print_Executed(this,null);
        }

        /// <summary>
        /// Stores the description, the Base64 form of the code, and comma-joined argument names.
        /// The inputs are JSON objects mapping names to values. Every name not yet in Properties,
        /// compared without case, becomes a global Text property with an empty quoted default.
        /// Malformed JSON leaves that list empty. Example: {"a":"1","b":"2"} gives "a,b".
        /// </summary>
        internal void CreateDiagram(string diagram_description, string diagram_code, string input_arguments, string output_arguments)
        {
            try
            {
                Description = diagram_description;
                PSCache = ClassSystem.ToBase64(diagram_code);
                InputArguments = "";
                OutputArguments = "";
                var arguments = new Dictionary< string,string>();
                try
                {
                    var list = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(input_arguments);
                    foreach (var arg in list)
                    {
                        arguments[arg.Key] = arg.Value;
                        if (InputArguments.Length > 0) InputArguments += ",";
                        InputArguments += arg.Key;
                    }
                }
                catch { }
                try
                {
                    var list = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(output_arguments);
                    foreach (var arg in list)
                    {
                        arguments[arg.Key] = arg.Value;
                        if (OutputArguments.Length > 0) OutputArguments += ",";
                        OutputArguments += arg.Key;
                    }
                }
                catch { }

                foreach (var a in arguments)
                {
                    bool isFound = false;
                    foreach (var p in Properties)
                    {
                        if(p.Name.Equals(a.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            isFound = true;
                            break;
                        }
                    }
                    if(!isFound)
                    {
                        DiagramProperty newProperty = new DiagramProperty
                        {
                            Prefix = "$",
                            Name = a.Key,
                            Type = "Text",
                            IsGlobal = true,
                            DefaultValue = "\"\""
                        };
                        Properties.Add(newProperty);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets each matching property's default to the value wrapped in quotes, comparing names
        /// without case. Example: {"path":"x"} sets "\"x\"". Unknown names are ignored.
        /// </summary>
        internal void SetInputArguments(string arguments)
        {
            try
            {
                var list = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(arguments);
                foreach (var arg in list)
                {
                    foreach (var p in Properties)
                    {
                        if (p.Name.Equals(arg.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            p.DefaultValue = "\"" + arg.Value + "\"";
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Selects everything and replaces every block with its palette version without logging.
        /// </summary>
        internal void UpdateAll()
        {
            SelectionService.SelectAll();
            UpdateBlockSelection(true);
        }

        /// <summary>
        /// Splits OutputArguments on commas and returns the dictionary built here as JSON text. An
        /// exception yields an empty string.
        /// </summary>
        internal string GetOutputArguments()
        {
            try
            {
                var arguments = new Dictionary<string, string>();
                var args = OutputArguments.Split(',');
                foreach(var arg in args)
                {

                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(arguments);
            }
            catch { return ""; }
        }
	}
}
