/*
 * Represents one block on a diagram canvas as a WPF content control; its Content may be a
 * ToolboxItemSettings object, and most flags here are derived from it. The constructor stores the
 * id and content and then calls Initialize. Initialize sets defaults, lets the palette service and
 * theme manager adjust the toolbox settings, and copies the block kind, breakpoint, collapse and
 * pause settings into dependency properties that the control template can bind to. The mouse and
 * keyboard overrides feed clicks into the parent DesignerCanvas's SelectionService and switch an
 * edit mode on and off. The toggle and edit methods write to both the toolbox settings and the
 * matching property here, then ask the selected tab's content to refresh; connectors are read from
 * the template's connector decorator.
 */
#region

using DiagramDesigner.Controls;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using DiagramDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ToolboxDesigner.Core;
using ToolboxDesigner.Windows;
using TabItem = DiagramDesigner.Models.TabItem;
using Expression = ToolboxDesigner.Core.Expression;

#endregion

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// GetConnectors and UpdateFields look up PART_ConnectorDecorator with Template.FindName using
    /// this exact name, so renaming the part in the control template stops connector lookup from
    /// finding it.
    /// </summary>
    [TemplatePart(Name = "PART_DragThumb", Type = typeof(DragThumb))]
    [TemplatePart(Name = "PART_ResizeDecorator", Type = typeof(Control))]
    [TemplatePart(Name = "PART_ConnectorDecorator", Type = typeof(Control))]
    [TemplatePart(Name = "PART_ContentPresenter", Type = typeof(ContentPresenter))]
    public class DesignerItem : ContentControl, ISelectable, IGroupable
    {
        #region private members

        /// <summary>
        /// Backing field for ID. It is set by the constructor and replaced only by SetNewID.
        /// ToString prints it, so the item's string form is its Guid.
        /// </summary>
        private Guid id;

        #endregion

        #region dependency properties

        /// <summary>
        /// Properties registered without metadata start at their type defaults (false, null or
        /// Guid.Empty) until Initialize assigns them; the later ones pass
        /// FrameworkPropertyMetadata(false) to state that default explicitly.
        /// </summary>
        public static readonly DependencyProperty ForegroundColorProperty = DependencyProperty.Register("ForegroundColor", typeof(Brush), typeof(DesignerItem));
        public static readonly DependencyProperty BreakpointProperty = DependencyProperty.Register("Breakpoint", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsAutoInsertBlockProperty = DependencyProperty.Register("IsAutoInsertBlock", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsAutoReplaceBlockProperty = DependencyProperty.Register("IsAutoReplaceBlock", typeof(bool), typeof(DesignerItem));
        /// <summary>
        /// This IsEnabled is a separate dependency property from UIElement.IsEnabled. Setting it
        /// through a DesignerItem reference changes only this value and not the element's
        /// input-enabled state, while code holding a UIElement reference reads the base property.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsDescriptionProperty = DependencyProperty.Register("IsDescription", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(DesignerItem));
        public static readonly DependencyProperty IsOutPointConnectorProperty = DependencyProperty.Register("IsOutPointConnector", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty SwitchProjectVersion125Property = DependencyProperty.Register("SwitchProjectVersion125", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsThumbImageProperty = DependencyProperty.Register("IsThumbImage", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty ThumbImageIDProperty = DependencyProperty.Register("ThumbImageID", typeof(Guid), typeof(DesignerItem));
        public static readonly DependencyProperty IsPSVerifiedProperty = DependencyProperty.Register("IsPSVerified", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsOutputProperty = DependencyProperty.Register("IsOutput", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsExpressionOnPauseProperty = DependencyProperty.Register("IsExpressionOnPause", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty CollapsedBlockTextProperty = DependencyProperty.Register("CollapsedBlockText", typeof(string), typeof(DesignerItem));
        public static readonly DependencyProperty IsCollapsedEnabledProperty = DependencyProperty.Register("IsCollapsedEnabled", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsCollapsedBlockProperty = DependencyProperty.Register("IsCollapsedBlock", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsSwapYesNoEnabledProperty = DependencyProperty.Register("IsSwapYesNoEnabled", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsEditModeProperty = DependencyProperty.Register("IsEditMode", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty ParentIDProperty = DependencyProperty.Register("ParentID", typeof(Guid), typeof(DesignerItem));
        public static readonly DependencyProperty IsGroupProperty = DependencyProperty.Register("IsGroup", typeof(bool), typeof(DesignerItem));
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(DesignerItem), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty IsHighlightAsOutProperty = DependencyProperty.Register("IsHighlightAsOut", typeof(bool), typeof(DesignerItem), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty IsCurrentFindBlockProperty = DependencyProperty.Register("IsCurrentFindBlock", typeof(bool), typeof(DesignerItem), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// These two are attached properties, read and written through the static Get/Set accessor
        /// pairs further down, so a template can be set on any UIElement and not only on a
        /// DesignerItem.
        /// </summary>
        public static readonly DependencyProperty DragThumbTemplateProperty = DependencyProperty.RegisterAttached("DragThumbTemplate", typeof(ControlTemplate), typeof(DesignerItem));
        public static readonly DependencyProperty ConnectorDecoratorTemplateProperty = DependencyProperty.RegisterAttached("ConnectorDecoratorTemplate", typeof(ControlTemplate), typeof(DesignerItem));
        public static readonly DependencyProperty IsDragConnectionOverProperty = DependencyProperty.Register("IsDragConnectionOver", typeof(bool), typeof(DesignerItem), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// One static command shared by all items. Initialize binds it on each instance to the
        /// handler that calls SetBreakpoint with no value, which toggles the breakpoint.
        /// </summary>
        public static RoutedCommand BreakpointCommand = new RoutedCommand();

        #endregion

        #region ctor

        /// <summary>
        /// Parent canvas, looked up lazily from the visual parent on the first mouse-down or
        /// left-button-up and then reused. The handlers that use it run inside try/catch, so a
        /// parent that is not a DesignerCanvas leaves it null without the event failing.
        /// </summary>
        private DesignerCanvas _designer = null;

        static DesignerItem()
        {
            // Overriding the default style key makes WPF look for the implicit style keyed by
            // DesignerItem instead of the ContentControl style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DesignerItem), new FrameworkPropertyMetadata(typeof(DesignerItem)));
        }

        public string Caption { get; set; } = string.Empty;
        /// <summary>
        /// Fallback names, returned by InternalName, DisplayName and FriendlyName only when Content
        /// is not a ToolboxItemSettings; SetData is the only method that fills them.
        /// </summary>
        string _InternalName { get; set; } = string.Empty;
        string _DisplayName { get; set; } = string.Empty;
        string _FriendlyName { get; set; } = string.Empty;
        public DateTime DateTimeCreated { get; set; } = DateTime.Now;
        /// <summary>
        /// Holds the last string passed to SetTextColor, even when that string failed to parse and
        /// the brush fell back to black.
        /// </summary>
        public string TextColor { get; set; } = "#FF000000";

        public Guid ID { get { return id; } }

        public override string ToString()
        {
            return $"{ID}";
        }

        public Brush ForegroundColor
        {
            get { return (Brush)GetValue(ForegroundColorProperty); }
            set { SetValue(ForegroundColorProperty, value); }
        }

        public bool NoDelete { get; set; }
        public bool Proportional { get; set; }

        public bool Breakpoint
        {
            get { return (bool)GetValue(BreakpointProperty); }
            set
            {
                SetValue(BreakpointProperty, value);
                // Every assignment calls SendBreakpoints, including the one Initialize makes and
                // assignments that don't change the value.
                App.MainModel.SendBreakpoints();
            }
        }

        public bool IsAutoInsertBlock
        {
            get { return (bool)GetValue(IsAutoInsertBlockProperty); }
            set
            {
                SetValue(IsAutoInsertBlockProperty, value);
            }
        }

        public bool IsAutoReplaceBlock
        {
            get { return (bool)GetValue(IsAutoReplaceBlockProperty); }
            set
            {
                SetValue(IsAutoReplaceBlockProperty, value);
            }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public bool IsDescription
        {
            get { return (bool)GetValue(IsDescriptionProperty); }
            set { SetValue(IsDescriptionProperty, value); }
        }

        /// <summary>
        /// IsDescription becomes true only when descriptions are enabled for this block kind and
        /// the new text is non-empty. For example, a block whose InternalName is "Comment" always
        /// gets false, whatever text it has.
        /// </summary>
        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set
            {
                var v = value;
                SetValue(DescriptionProperty, v);
                // IsDescriptionEnabled is read at the moment of assignment, so changing it later
                // does not update IsDescription until Description is set again.
                IsDescription = IsDescriptionEnabled && !string.IsNullOrEmpty(v);
            }
        }

        /// <summary>
        /// InternalNames whose blocks never show a description. Initialize checks the list once,
        /// with case-sensitive equality.
        /// </summary>
        string[] IsDescriptionEnabledExclude = new string[] { "Comment" };
        /// <summary>
        /// A public field rather than a property, true by default. Initialize recomputes it from
        /// the exclusion list, and the Description setter reads it.
        /// </summary>
        public bool IsDescriptionEnabled = true;
        public bool IsProcessBlock { get; set; }
        public bool IsInvokeCSharpCode { get; set; }
        public bool IsPointConnector { get; set; }

        /// <summary>
        /// Initialize sets this to true for every block whose content is toolbox settings. For
        /// point connectors, UpdatePointConnector later recomputes it from the connector's
        /// connections.
        /// </summary>
        public bool IsOutPointConnector
        {
            get { return (bool)GetValue(IsOutPointConnectorProperty); }
            set { SetValue(IsOutPointConnectorProperty, value); }
        }

        public bool IsInvokePythonCode { get; set; }
        public bool IsInvokeJavaCode { get; set; }
        public bool IsInvokeJavaScriptCode { get; set; }
        public bool IsInvokeVBCode { get; set; }
        public bool IsInvokeShowWindow { get; set; }
        public bool IsRobotEditArgument { get; set; }
        public bool IsUseExtendedButton { get; set; }

        public bool SwitchProjectVersion125
        {
            get { return (bool)GetValue(SwitchProjectVersion125Property); }
            set { SetValue(SwitchProjectVersion125Property, value); }
        }

        public bool IsThumbImage
        {
            get { return (bool)GetValue(IsThumbImageProperty); }
            set { SetValue(IsThumbImageProperty, value); }
        }

        public Guid ThumbImageID
        {
            get { return (Guid)GetValue(ThumbImageIDProperty); }
            set { SetValue(ThumbImageIDProperty, value); }
        }

        public bool IsPSVerified
        {
            get { return (bool)GetValue(IsPSVerifiedProperty); }
            set { SetValue(IsPSVerifiedProperty, value); }
        }

        public string CaptionExtendedButton { get; set; }

        public bool IsOutput
        {
            get { return (bool)GetValue(IsOutputProperty); }
            set { SetValue(IsOutputProperty, value); }
        }

        public bool IsExpressionOnPause
        {
            get { return (bool)GetValue(IsExpressionOnPauseProperty); }
            set { SetValue(IsExpressionOnPauseProperty, value); }
        }

        public string ExpressionOnPause { get; set; } = "";

        /// <summary>
        /// Filled by SaveStorageSelector and searched by GetCurStorage.
        /// </summary>
        public StorageSelectorsCollection StorageSelectors { get; set; } = new StorageSelectorsCollection();

        public string CollapsedBlockText
        {
            get { return (string)GetValue(CollapsedBlockTextProperty); }
            set { SetValue(CollapsedBlockTextProperty, value); }
        }

        public bool IsCollapsedEnabled
        {
            get { return (bool)GetValue(IsCollapsedEnabledProperty); }
            set { SetValue(IsCollapsedEnabledProperty, value); }
        }

        public bool IsCollapsedBlock
        {
            get { return (bool)GetValue(IsCollapsedBlockProperty); }
            set { SetValue(IsCollapsedBlockProperty, value); }
        }

        public bool IsSwapYesNoEnabled
        {
            get { return (bool)GetValue(IsSwapYesNoEnabledProperty); }
            set { SetValue(IsSwapYesNoEnabledProperty, value); }
        }

        public bool IsEditMode
        {
            get { return (bool)GetValue(IsEditModeProperty); }
            set { SetValue(IsEditModeProperty, value); }
        }

        public Guid ParentID
        {
            get { return (Guid)GetValue(ParentIDProperty); }
            set { SetValue(ParentIDProperty, value); }
        }

        public bool IsGroup
        {
            get { return (bool)GetValue(IsGroupProperty); }
            set { SetValue(IsGroupProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set
            {
                SetValue(IsSelectedProperty, value);
            }
        }

        public bool IsHighlightAsOut
        {
            get { return (bool)GetValue(IsHighlightAsOutProperty); }
            set { SetValue(IsHighlightAsOutProperty, value); }
        }

        public bool IsCurrentFindBlock
        {
            get { return (bool)GetValue(IsCurrentFindBlockProperty); }
            set { SetValue(IsCurrentFindBlockProperty, value); }
        }

        public static ControlTemplate GetDragThumbTemplate(UIElement element)
        {
            return (ControlTemplate)element.GetValue(DragThumbTemplateProperty);
        }

        public static void SetDragThumbTemplate(UIElement element, ControlTemplate value)
        {
            element.SetValue(DragThumbTemplateProperty, value);
        }

        public static ControlTemplate GetConnectorDecoratorTemplate(UIElement element)
        {
            return (ControlTemplate)element.GetValue(ConnectorDecoratorTemplateProperty);
        }

        public static void SetConnectorDecoratorTemplate(UIElement element, ControlTemplate value)
        {
            element.SetValue(ConnectorDecoratorTemplateProperty, value);
        }

        public bool IsDragConnectionOver
        {
            get { return (bool)GetValue(IsDragConnectionOverProperty); }
            set { SetValue(IsDragConnectionOverProperty, value); }
        }

        public ToolboxItemSettings ToolboxItemSettings
        {
            // A typed view of Content that is null when Content holds any other type; the methods
            // below repeat this same cast.
            get { return Content as ToolboxItemSettings; }
        }

        public Connection AutoInsertBlockConnection = null;
        public DesignerItem AutoReplaceBlockBlock = null;

        /// <summary>
        /// Cached connector list, filled on the first call to GetConnectors and returned unchanged
        /// afterwards. UpdateFields builds its own local list and does not use this cache.
        /// </summary>
        List<Connector> Connectors = null;

        /// <summary>
        /// Per-output counters. In this class only ClearEnabledConnected writes them; the IsMin
        /// properties below compare them.
        /// </summary>
        public int EnabledConnectedNext = 0;
        public int EnabledConnectedYes = 0;
        public int EnabledConnectedOut = 0;
        public int EnabledConnectedError = 0;

        public bool Toolbox_PropertyChangedBlock = false;

        /// <summary>
        /// True when the Next count is less than or equal to every other count, so ties count as
        /// the minimum. Example: Next=1, Yes=1, Out=2, Error=3 gives true here and true for Yes,
        /// but false for Out and Error.
        /// </summary>
        public bool IsMinEnabledConnectedNext
        {
            get
            {
                if (EnabledConnectedNext > EnabledConnectedYes) return false;
                else if (EnabledConnectedNext > EnabledConnectedOut) return false;
                else if (EnabledConnectedNext > EnabledConnectedError) return false;
                else return true;
            }
        }

        /// <summary>
        /// Same rule for Yes: false as soon as Yes is greater than Next, Out or Error, true
        /// otherwise.
        /// </summary>
        public bool IsMinEnabledConnectedYes
        {
            get
            {
                if (EnabledConnectedYes > EnabledConnectedNext) return false;
                else if (EnabledConnectedYes > EnabledConnectedOut) return false;
                else if (EnabledConnectedYes > EnabledConnectedError) return false;
                else return true;
            }
        }

        /// <summary>
        /// Same rule for Out, compared against Yes, Next and Error.
        /// </summary>
        public bool IsMinEnabledConnectedOut
        {
            get
            {
                if (EnabledConnectedOut > EnabledConnectedYes) return false;
                else if (EnabledConnectedOut > EnabledConnectedNext) return false;
                else if (EnabledConnectedOut > EnabledConnectedError) return false;
                else return true;
            }
        }

        /// <summary>
        /// Same rule for Error, compared against Yes, Out and Next.
        /// </summary>
        public bool IsMinEnabledConnectedError
        {
            get
            {
                if (EnabledConnectedError > EnabledConnectedYes) return false;
                else if (EnabledConnectedError > EnabledConnectedOut) return false;
                else if (EnabledConnectedError > EnabledConnectedNext) return false;
                else return true;
            }
        }

        /// <summary>
        /// After this reset all four counters are equal, so every IsMin property returns true.
        /// </summary>
        public void ClearEnabledConnected()
        {
            EnabledConnectedNext = 0;
            EnabledConnectedYes = 0;
            EnabledConnectedOut = 0;
            EnabledConnectedError = 0;
        }

        /// <summary>
        /// The id and Content must be assigned before Initialize, because Initialize reads Content
        /// to derive every block flag.
        /// </summary>
        public DesignerItem(Guid _id, object content, bool isFastLoad = false)
        {
            id = _id;
            Content = content;
            Initialize(isFastLoad);
        }

        /// <summary>
        /// Each call subscribes Loaded and adds another command binding, and then resets every
        /// flag. Toolbox-derived flags are computed only when Content is a ToolboxItemSettings;
        /// otherwise they keep the false defaults set above.
        /// </summary>
        public void Initialize(bool isFastLoad)
        {
            Loaded += DesignerItem_Loaded;
            CommandBindings.Add(new CommandBinding(BreakpointCommand, new ExecutedRoutedEventHandler(SetBreakpoint)));
            Name = "designerItem";
            Focusable = false;
            // The literal is a valid #AARRGGBB string, so the brush starts as opaque black.
            SetTextColor("#FF000000");
            IsEnabled = true;
            // This runs before IsDescriptionEnabled is recomputed below. Because the text is
            // empty, IsDescription is false either way.
            Description = "";
            IsPSVerified = true;
            IsOutput = false;
            IsProcessBlock = false;
            IsInvokeCSharpCode = false;
            IsInvokePythonCode = false;
            IsInvokeJavaCode = false;
            IsInvokeJavaScriptCode = false;
            IsInvokeVBCode = false;
            IsInvokeShowWindow = false;
            IsRobotEditArgument = false;
            IsUseExtendedButton = false;
            IsCollapsedEnabled = false;
            IsSwapYesNoEnabled = false;
            IsHighlightAsOut = false;
            IsCurrentFindBlock = false;
            CaptionExtendedButton = "";
            CollapsedBlockText = "";
            // The model's flag is copied once at construction; nothing in this class updates it
            // afterwards.
            SwitchProjectVersion125 = App.MainModel.SwitchProjectVersion125;

            ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
            if (toolbox != null)
            {
                // With isFastLoad set, CorrectToolbox is skipped. Both calls take the toolbox by
                // ref, so the flags below are read from whatever object the local variable holds
                // after they return.
                if (!isFastLoad) App.MainModel.Toolbox.paletteService.CorrectToolbox(ref toolbox);
                App.cThemeManager.Apply(ref toolbox);
                // Each block-kind flag comes from an exact, case-sensitive match on InternalName.
                // A name that matches none of them leaves every such flag false.
                IsPointConnector = toolbox.InternalName == "PointConnector";
                IsOutPointConnector = true;
                IsProcessBlock = toolbox.InternalName == "ProcessContainer";
                IsInvokeCSharpCode = toolbox.InternalName == "InvokeCSharpCode";
                IsInvokePythonCode = toolbox.InternalName == "InvokePythonCode";
                IsInvokeJavaCode = toolbox.InternalName == "InvokeJavaCode";
                IsInvokeJavaScriptCode = toolbox.InternalName == "InvokeJavaScriptCode";
                IsInvokeVBCode = toolbox.InternalName == "InvokeVBCode";
                IsInvokeShowWindow = toolbox.InternalName == "InvokeShowWindow";
                IsRobotEditArgument =
                    toolbox.InternalName == "StartBackgroundRobot" ||
                    toolbox.InternalName == "RDPRunScript";
                IsExpressionOnPause = toolbox.IsExpressionOnPause;
                IsCollapsedEnabled =
                    toolbox.InternalName == "CollapseContainer" ||
                    toolbox.InternalName == "TryCatchContainer";
                IsCollapsedBlock = toolbox.IsCollapsedBlock;
                IsSwapYesNoEnabled = CheckSwapYesNo(toolbox);
                // Goes through the Breakpoint setter, so SendBreakpoints runs once for each
                // toolbox-backed item created.
                Breakpoint = toolbox.Breakpoint;

                IsDescriptionEnabled = !IsDescriptionEnabledExclude.Contains(toolbox.InternalName);

                // Assigned again so IsDescription is recomputed now that IsDescriptionEnabled
                // reflects this block kind; the empty text keeps IsDescription false.
                Description = "";
            }
            // Runs for every item; SetThumbImage returns at once when Content is not toolbox
            // settings.
            SetThumbImage();
        }

        /// <summary>
        /// Returns true only when the connector settings include both a "Yes" and a "No" connector,
        /// in any order. For example, Yes, No, Error gives true and Yes, Next gives false. Any
        /// exception while enumerating gives false.
        /// </summary>
        private bool CheckSwapYesNo(ToolboxItemSettings toolbox)
        {
            try
            {
                bool is_no = false;
                bool is_yes = false;
                foreach (ConnectorSettings cs in toolbox.ConnectorsSettings)
                {
                    if (cs.Name == "No")
                    {
                        is_no = true;
                    }
                    if (cs.Name == "Yes")
                    {
                        is_yes = true;
                    }
                }
                if (is_no && is_yes) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Handler for BreakpointCommand. It ignores the command arguments and passes no value, so
        /// each execution flips the current breakpoint.
        /// </summary>
        private void SetBreakpoint(object sender, ExecutedRoutedEventArgs e)
        {
            SetBreakpoint();
        }

        /// <summary>
        /// ColorConverter accepts #AARRGGBB strings and named colours. If parsing throws for any
        /// reason, the brush falls back to black, but TextColor keeps the string it was given
        /// because it is assigned first.
        /// </summary>
        public void SetTextColor(string strColor)
        {
            try
            {
                TextColor = strColor;
                ForegroundColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(strColor));
            }
            catch
            {
                ForegroundColor = Brushes.Black;
            }
        }

        /// <summary>
        /// Only the first property named "ThumbImage" is examined, because the loop breaks after it
        /// even when parsing fails. A parsed Guid sets ThumbImageID and IsThumbImage; otherwise
        /// both keep their current values, so this method never turns IsThumbImage off.
        /// </summary>
        public void SetThumbImage()
        {
            ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
            if (toolbox == null) return;
            foreach (Property p in toolbox.Properties)
            {
                if (p.Name == "ThumbImage")
                {
                    try
                    {
                        ThumbImageID = Guid.Parse(p.Value);
                        IsThumbImage = true;
                    }
                    catch { }
                    break;
                }
            }
        }

        /// <summary>
        /// Focusable is switched on just long enough for Focus to succeed, since Focus does nothing
        /// on a non-focusable element, and is switched off again at the end. Taking focus raises
        /// lost-focus on the previously focused element, which can end its edit mode.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            try
            {
                Focusable = true;
                Focus();
                base.OnPreviewMouseDown(e);
                if (_designer == null) _designer = VisualTreeHelper.GetParent(this) as DesignerCanvas;

                // With Ctrl or Shift held, the click toggles this item's membership in the
                // selection. A plain click on an unselected item selects only this item and brings
                // it to the front. A plain click on an already selected item leaves the selection
                // as it is.
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
                    if (IsSelected)
                    {
                        _designer.SelectionService.RemoveFromSelection(this);
                    }
                    else
                    {
                        _designer.SelectionService.AddToSelection(this);
                    }
                else if (!IsSelected)
                {
                    _designer.SelectionService.SelectedBlocking = true;
                    _designer.SelectionService.SelectItem(this);
                    DesignerCanvasStatic.BringToFront.Execute(null, this);
                }
            }
            catch { }
            // Setting Handled to false lets the event keep routing down to the template parts,
            // such as the drag thumb.
            e.Handled = false;
            Focusable = false;
        }

        /// <summary>
        /// Subscribes to the toolbox's PropertyChanged so that later edits to its properties
        /// trigger verification.
        /// </summary>
        private void DesignerItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (Content != null)
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox != null)
                {
                    toolbox.PropertyChanged += Toolbox_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Public callers can set Toolbox_PropertyChangedBlock to suppress verification.
        /// DisplayName changes and properties of type Bool, Enum or EnumMulti are skipped as well;
        /// any other change runs App.PSVerified.Verify on this item.
        /// </summary>
        private void Toolbox_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Toolbox_PropertyChangedBlock) return;
            if (e.PropertyName == "DisplayName") return;
            if (IsPropertyFixed(e.PropertyName)) return;
            App.PSVerified.Verify(this);
        }

        /// <summary>
        /// A double click enters edit mode and marks the event handled only when the item was not
        /// already in edit mode; the base handler runs in both cases.
        /// </summary>
        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            if (!IsEditMode)
            {
                IsEditMode = true;
                e.Handled = true;
            }
            base.OnPreviewMouseDoubleClick(e);
        }

        protected override void OnPreviewLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Edit mode ends on focus loss only when the pointer is outside the item, so focus
            // moving between elements inside the block keeps it in edit mode.
            if (!IsMouseOver) IsEditMode = false;
            base.OnPreviewLostKeyboardFocus(e);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            try
            {
                // The canvas is notified of the selection change after every left-button release,
                // before the base handler runs. If the lookup or the notification throws, the base
                // handler is skipped as well.
                if (_designer == null) _designer = VisualTreeHelper.GetParent(this) as DesignerCanvas;
                _designer.OnSelectedItemChanged();
                base.OnPreviewMouseLeftButtonUp(e);
            }
            catch { }
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            if (IsEditMode)
            {
                // Escape, or Enter with exactly Ctrl held, leaves edit mode. Modifiers must equal
                // Control exactly, so Ctrl+Shift+Enter does not end it.
                if (e.Key == Key.Escape || (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control))
                {
                    IsEditMode = false;
                    e.Handled = true;
                }
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Only toolbox-backed blocks can be toggled. This flips the IsEnabled dependency property
        /// declared here and does not change the toolbox settings.
        /// </summary>
        public void ToggleEnabled()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                IsEnabled = !IsEnabled;
            }
            catch { }
        }

        /// <summary>
        /// These read the name from the toolbox settings when they are present. Otherwise they
        /// return the fallback stored by SetData, which is an empty string until SetData runs.
        /// </summary>
        public string InternalName { get { { ToolboxItemSettings toolbox = Content as ToolboxItemSettings; if (toolbox == null) return _InternalName; else return toolbox.InternalName; } } }
        public string DisplayName { get { { ToolboxItemSettings toolbox = Content as ToolboxItemSettings; if (toolbox == null) return _DisplayName; else return toolbox.DisplayName; } } }
        public string FriendlyName { get { { ToolboxItemSettings toolbox = Content as ToolboxItemSettings; if (toolbox == null) return _FriendlyName; else return toolbox.FriendlyName; } } }

        /// <summary>
        /// Appends the given selectors. A null or empty array is ignored, and duplicates are not
        /// filtered here.
        /// </summary>
        internal void SaveStorageSelector(StorageSelector[] storageSelectors)
        {
            if (storageSelectors == null || storageSelectors.Length == 0) return;
            StorageSelectors.AddRange(storageSelectors);
        }

        /// <summary>
        /// Replaces the item's identity, and with it what ID and ToString return.
        /// </summary>
        internal void SetNewID(Guid guid)
        {
            id = guid;
        }

        /// <summary>
        /// Returns null when Content is not toolbox settings, when the named dynamic property is
        /// not a Selector, or when any step throws. Otherwise it returns the stored selector that
        /// StorageSelectors.Find matches.
        /// </summary>
        internal StorageSelector GetCurStorage(string propertyName)
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return null;
                Selector selector = toolbox.DynamicProperties[propertyName] as Selector;
                if (selector == null) return null;
                return StorageSelectors.Find(selector);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For SwitchCase blocks, this sets the captions of connectors Yes1 to Yes5 from dynamic
        /// properties Condition1 to Condition5. Then, for every toolbox block, it updates IsOutput
        /// from ReportLevel. An exception in any step skips the rest, including the IsOutput
        /// update.
        /// </summary>
        internal void UpdateFields()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                if (toolbox.InternalName == "SwitchCase")
                {
                    Control connectorDecorator = Template.FindName("PART_ConnectorDecorator", this) as Control;
                    if (connectorDecorator != null)
                    {
                        // A fresh local list is built on each call, so the connectors are read
                        // again from the template instead of from the cached field.
                        List<Connector> Connectors = new List<Connector>();
                        DesignerItemExtension.GetConnectors(connectorDecorator, Connectors);
                        foreach (Connector connector in Connectors)
                        {
                            if (connector.Name == "Yes1")
                            {
                                // Interpolating a null value yields an empty string, which falls
                                // back to the index label. For example, an empty Condition3 makes
                                // the Yes3 caption "[3]".
                                var s = $"{toolbox.DynamicProperties["Condition1"]}";
                                if (s.Length == 0) s = "[1]";
                                connector.Caption = s;
                            }
                            if (connector.Name == "Yes2")
                            {
                                var s = $"{toolbox.DynamicProperties["Condition2"]}";
                                if (s.Length == 0) s = "[2]";
                                connector.Caption = s;
                            }
                            if (connector.Name == "Yes3")
                            {
                                var s = $"{toolbox.DynamicProperties["Condition3"]}";
                                if (s.Length == 0) s = "[3]";
                                connector.Caption = s;
                            }
                            if (connector.Name == "Yes4")
                            {
                                var s = $"{toolbox.DynamicProperties["Condition4"]}";
                                if (s.Length == 0) s = "[4]";
                                connector.Caption = s;
                            }
                            if (connector.Name == "Yes5")
                            {
                                var s = $"{toolbox.DynamicProperties["Condition5"]}";
                                if (s.Length == 0) s = "[5]";
                                connector.Caption = s;
                            }
                        }
                    }
                }
                // Only the exact text "Output" makes IsOutput true; any other level, or null,
                // gives false.
                IsOutput = $"{toolbox.DynamicProperties["ReportLevel"]}" == "Output";
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Flips ReportLevel between "Output" and "Default": any value other than "Output",
        /// including null, becomes "Output". IsOutput itself is not set here; the selected tab's
        /// refresh follows the change. If no tab content is selected, the refresh throws after the
        /// value has already changed, and the catch swallows it.
        /// </summary>
        internal void ToggleOutput()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                EnumType param = toolbox.DynamicProperties["ReportLevel"] as EnumType;
                if (param != null)
                {
                    var value = param.SelectedValue ?? "";
                    if (value == "Output")
                    {
                        param.SelectedValue = "Default";
                    }
                    else
                    {
                        param.SelectedValue = "Output";
                    }
                    TabItem t1 = App.DesignersTabControl.SelectedContent as TabItem;
                    t1.Content.UpdateSelectedDesignerItem();
                }
            }
            catch { }
        }

        /// <summary>
        /// Despite the name, this always clears the pause expression flag on both the toolbox and
        /// this item and never sets it. Only EditExpressionOnPause turns it on.
        /// </summary>
        internal void ToggleExpressionOnPause()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                toolbox.IsExpressionOnPause = false;
                IsExpressionOnPause = false;
                TabItem t1 = App.DesignersTabControl.SelectedContent as TabItem;
                t1.Content.UpdateSelectedDesignerItem();
            }
            catch { }
        }

        /// <summary>
        /// A null value toggles the current state. Point connectors and blocks without toolbox
        /// settings are ignored. The toolbox is updated before the property, whose setter then
        /// sends breakpoints, and the selected tab is refreshed last.
        /// </summary>
        internal void SetBreakpoint(bool? value = null)
        {
            try
            {
                if (IsPointConnector) return;
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                if (value == null)
                {
                    value = !Breakpoint;
                }
                toolbox.Breakpoint = value.Value;
                Breakpoint = value.Value;
                TabItem t1 = App.DesignersTabControl.SelectedContent as TabItem;
                t1.Content.UpdateSelectedDesignerItem();
            }
            catch { }
        }

        /// <summary>
        /// Copies the toolbox expression into ExpressionOnPause and binds the dialog's Value
        /// two-way to that property, then shows the dialog modally. Only when the dialog reports a
        /// result is the bound value written back to the toolbox: non-empty text turns the pause
        /// expression on and empty text turns it off.
        /// </summary>
        internal void EditExpressionOnPause()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                ExpressionOnPause = toolbox.ExpressionOnPause;
                Expression expression = new Expression(ExpressionOnPause);
                ExpressionWindow expressionWindow = new ExpressionWindow(expression);
                expressionWindow.Title = Languages.Properties.Resources.EditExpression;
                Binding binding = new Binding("ExpressionOnPause");
                binding.Source = this;
                binding.Mode = BindingMode.TwoWay;
                BindingOperations.SetBinding(expressionWindow, ExpressionWindow.ValueProperty, binding);
                expressionWindow.ShowDialog();
                if (!expressionWindow.IsDialogResult) return;
                toolbox.ExpressionOnPause = ExpressionOnPause;
                if (ExpressionOnPause.Length > 0)
                {
                    toolbox.IsExpressionOnPause = true;
                    IsExpressionOnPause = true;
                }
                else
                {
                    toolbox.IsExpressionOnPause = false;
                    IsExpressionOnPause = false;
                }
                TabItem t1 = App.DesignersTabControl.SelectedContent as TabItem;
                t1.Content.UpdateSelectedDesignerItem();
            }
            catch { }
        }

        /// <summary>
        /// Opens a non-modal window whose view model receives the toolbox settings, and returns at
        /// once without waiting for the window to close.
        /// </summary>
        internal void EditProcessBlockArgument()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                ProcessEditArgumentWindow window = new ProcessEditArgumentWindow();
                ProcessEditArgumentViewModel vm = new ProcessEditArgumentViewModel(toolbox);
                window.DataContext = vm;
                window.Show();
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as EditProcessBlockArgument, using the robot argument window and view
        /// model.
        /// </summary>
        internal void EditRobotBlockArgument()
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return;
                RobotEditArgumentWindow window = new RobotEditArgumentWindow();
                RobotEditArgumentViewModel vm = new RobotEditArgumentViewModel(toolbox);
                window.DataContext = vm;
                window.Show();
            }
            catch { }
        }

        /// <summary>
        /// True when any toolbox property with this name has type Bool, Enum or EnumMulti. Unknown
        /// names, other types, non-toolbox content and exceptions all give false.
        /// </summary>
        bool IsPropertyFixed(string propertyName)
        {
            try
            {
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox == null) return false;
                foreach (Property p in toolbox.Properties)
                {
                    if (p.Name == propertyName)
                    {
                        if (p.Type == "Bool") return true;
                        if (p.Type == "Enum") return true;
                        if (p.Type == "EnumMulti") return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Point is a struct, so adjusting the parameter does not affect the caller. Example:
        /// center (200,100) with ActualWidth 80 and ActualHeight 40 places the item at left 160,
        /// top 80. Before layout both sizes are 0, so the center point becomes the top-left corner.
        /// </summary>
        internal void SetPositionCenter(Point center)
        {
            center.X = center.X - ActualWidth / 2;
            center.Y = center.Y - ActualHeight / 2;

            DesignerItemExtension.SetLeft(this, center.X);
            DesignerItemExtension.SetTop(this, center.Y);
        }

        internal void SetPosition(Point point)
        {
            DesignerItemExtension.SetLeft(this, point.X);
            DesignerItemExtension.SetTop(this, point.Y);
        }

        internal void SetPosition(double left, double top)
        {
            DesignerItemExtension.SetLeft(this, left);
            DesignerItemExtension.SetTop(this, top);
        }

        /// <summary>
        /// The deltas are subtracted, so positive values move the item left and up. Example: at
        /// (100,100), Move(10,-5) moves it to (90,105).
        /// </summary>
        internal void Move(double deltaX, double deltaY)
        {
            DesignerItemExtension.SetLeft(this, DesignerItemExtension.GetLeft(this) - deltaX);
            DesignerItemExtension.SetTop(this, DesignerItemExtension.GetTop(this) - deltaY);
        }

        /// <summary>
        /// The template must be applied before the first call, because the decorator is looked up
        /// through Template. Once filled, the cached list is returned on every later call.
        /// </summary>
        internal List<Connector> GetConnectors()
        {
            if (Connectors == null)
            {
                Connectors = new List<Connector>();
                Control connectorDecorator = Template.FindName("PART_ConnectorDecorator", this) as Control;
                DesignerItemExtension.GetConnectors(connectorDecorator, Connectors);
            }
            return Connectors;
        }

        internal Connector GetConnector(string name)
        {
            var Connectors = GetConnectors();
            if (Connectors == null) return null;
            else if (name.IsEmpty() && Connectors.Count > 0) return Connectors[0];
            foreach (Connector connector in Connectors)
            {
                if (connector.Name == name) return connector;
            }
            return null;
        }

        /// <summary>
        /// Returns the first connector with the given orientation, or null when none has it.
        /// </summary>
        internal Connector GetConnector(ConnectorOrientation orientation)
        {
            var Connectors = GetConnectors();
            if (Connectors == null) return null;
            foreach (Connector connector in Connectors)
            {
                if (connector.Orientation == orientation) return connector;
            }
            return null;
        }

        /// <summary>
        /// Applies only to point connectors. It takes their first connector and counts that
        /// connector's connections in which it is the Source. IsOutPointConnector is true only when
        /// that count is zero; for example, two connections that both end here give true, and one
        /// that starts here gives false.
        /// </summary>
        internal void UpdatePointConnector()
        {
            try
            {
                if (!IsPointConnector) return;
                var Connectors = GetConnectors();
                var connector = Connectors.FirstOrDefault();
                int input = 0;
                foreach (Connection connection in connector.Connections)
                {
                    if (connection.Source == connector) input++;
                }
                bool output = input == 0;
                IsOutPointConnector = output;
            }
            catch { }
        }

        /// <summary>
        /// Copies the toolbox names into the fallback fields used when Content is not toolbox
        /// settings. A null argument throws inside the try, so the fields stay unchanged.
        /// </summary>
        internal void SetData(ToolboxItemSettings toolbox)
        {
            try
            {
                _InternalName = toolbox.InternalName;
                _DisplayName = toolbox.DisplayName;
                _FriendlyName = toolbox.FriendlyName;
            }
            catch
            {

            }
        }

        /// <summary>
        /// For each Image property other than ThumbImage that has a non-empty value, this copies
        /// Images/&lt;value&gt;.png in the project folder to a new Guid-named file and points the
        /// property and its dynamic property at the copy. The block then refers to its own image
        /// file. A failed copy skips only that property and leaves its value unchanged.
        /// </summary>
        internal void UpdateImageProperties()
        {
            try
            {
                string path = Path.Combine(App.MainModel.Project.ProjectFile.DirectoryName, "Images");
                ToolboxItemSettings toolbox = ToolboxItemSettings;
                foreach (Property p in toolbox.Properties)
                {
                    if (p.Type == "Image")
                    {
                        if (p.Name == "ThumbImage")
                        {
                            continue;
                        }
                        if (p.Value.IsNotEmpty())
                        {
                            try
                            {
                                string fromImage = Path.Combine(path, p.Value + ".png");
                                string newImageID = Guid.NewGuid().ToString();
                                string toImage = Path.Combine(path, newImageID + ".png");
                                File.Copy(fromImage, toImage);
                                p.Value = newImageID;
                                object prop = toolbox.SetPropertyValue(p, newImageID);
                                toolbox.DynamicProperties[p.Name] = prop;
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// True when a top-oriented connector's first connection reports IsNormal; connections
        /// after the first on that connector are not examined. Any exception gives false.
        /// </summary>
        internal bool IsConnectUp()
        {
            try
            {
                // Holding Alt makes both direction checks report false.
                if (Keyboard.Modifiers == ModifierKeys.Alt) return false;
                var Connectors = GetConnectors();
                foreach (Connector connector in Connectors)
                {
                    if (connector.Orientation == ConnectorOrientation.Top)
                    {
                        if (connector.Connections.Count > 0)
                        {
                            if (connector.Connections.First().IsNormal())
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same check as IsConnectUp, applied to left-oriented connectors.
        /// </summary>
        internal bool IsConnectLeft()
        {
            try
            {
                if (Keyboard.Modifiers == ModifierKeys.Alt) return false;
                var Connectors = GetConnectors();
                foreach (Connector connector in Connectors)
                {
                    if (connector.Orientation == ConnectorOrientation.Left)
                    {
                        if (connector.Connections.Count > 0)
                        {
                            if (connector.Connections.First().IsNormal())
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns false as soon as any connector is named "Error", even when a right-oriented
        /// connector was already seen. Otherwise it returns true only when at least one connector
        /// faces right. For example, Next (Right) plus Yes gives true, while Next (Right) plus
        /// Error gives false. Content that is not toolbox settings gives false.
        /// </summary>
        internal bool CheckAutoInsertBlock()
        {
            try
            {
                bool is_connectors_right = false;
                ToolboxItemSettings toolbox = Content as ToolboxItemSettings;
                if (toolbox != null)
                {
                    foreach (ConnectorSettings cs in toolbox.ConnectorsSettings)
                    {
                        if (cs.Name == "Error")
                        {
                            return false;
                        }
                        if (cs.Orientation == ConnectorOrientation.Right)
                        {
                            is_connectors_right = true;
                        }
                    }
                }

                if (!is_connectors_right) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
