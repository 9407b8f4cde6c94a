/*
 * A dialog for choosing one of the stored selectors of the block that is selected in the active
 * diagram tab, and for starting a capture session. The constructor records that block's ID,
 * internal name, InternalType property value and thumbnail, and fills the insert-variable panel.
 * Assigning a Selector to the two-way Value property schedules a refresh on the dispatcher. The
 * refresh lists the block's stored selectors and preselects the one whose hash matches the storage
 * for PropertyName, which is read only when the refresh runs. Capture sends a command through
 * TcpServerSelector once the publishing check passes, remote debug mode is off and the server
 * starts.
 */
using System;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner;
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using Server;

namespace ToolboxDesigner.Windows
{
    public partial class SelectorWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// The block that was selected when the window was built. Later refreshes read this block,
        /// not the current selection.
        /// </summary>
        DiagramDesigner.Functionality.DesignerItem ThisItem;

        public static readonly DependencyProperty ThumbImageIDProperty = DependencyProperty.Register("ThumbImageID", typeof(Guid), typeof(SelectorWindow));

        public Guid ThumbImageID
        {
            get { return (Guid)GetValue(ThumbImageIDProperty); }
            set { SetValue(ThumbImageIDProperty, value); }
        }

        /// <summary>
        /// A non-null Selector triggers UpdateData. Setting it to null refreshes nothing.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(ToolboxDesigner.Core.Selector), typeof(SelectorWindow),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

        public string PropertyName { get; set; } = "";

        /// <summary>
        /// ID, InternalName and InternalType are assigned only in the constructor. If ThisItem is
        /// null, reading its ID throws and all three stay "". InternalType becomes null when there
        /// is no InternalType property.
        /// </summary>
        public string ID { get; } = "";

        public string InternalName { get; } = "";

        public string InternalType { get; } = "";

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ToolboxDesigner.Core.Selector && d is SelectorWindow window)
            {
                window.UpdateData();
            }
        }

        /// <summary>
        /// This state and the two flags below start as null; the constructor sets all three to
        /// false.
        /// </summary>
        public static readonly DependencyProperty SelectorVerifyResultProperty =
            DependencyProperty.Register("SelectorVerifyResult", typeof(bool?), typeof(SelectorWindow),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? SelectorVerifyResult
        {
            get => (bool?)GetValue(SelectorVerifyResultProperty);
            set => SetValue(SelectorVerifyResultProperty, value);
        }

        public static readonly DependencyProperty DeleteRowEnabledProperty =
            DependencyProperty.Register("DeleteRowEnabled", typeof(bool?), typeof(SelectorWindow),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? DeleteRowEnabled
        {
            get => (bool?)GetValue(DeleteRowEnabledProperty);
            set => SetValue(DeleteRowEnabledProperty, value);
        }

        public static readonly DependencyProperty InsertWildcardEnabledProperty =
            DependencyProperty.Register("InsertWildcardEnabled", typeof(bool?), typeof(SelectorWindow),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? InsertWildcardEnabled
        {
            get => (bool?)GetValue(InsertWildcardEnabledProperty);
            set => SetValue(InsertWildcardEnabledProperty, value);
        }

        public static readonly DependencyProperty InsertVariableEnabledProperty =
            DependencyProperty.Register("InsertVariableEnabled", typeof(bool?), typeof(SelectorWindow),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool? InsertVariableEnabled
        {
            get => (bool?)GetValue(InsertVariableEnabledProperty);
            set => SetValue(InsertVariableEnabledProperty, value);
        }

        /// <summary>
        /// Any failure while reading the selected block, such as no open tab or no selection, is
        /// swallowed and leaves the defaults. The three flags are set to false in every case.
        /// </summary>
        public SelectorWindow()
        {
            InitializeComponent();

            try
            {
                ThisItem = App.MainModel.CurrentTabItem.Content.SelectedBlock;
                ID = ThisItem.ID.ToString();
                InternalName = (ThisItem?.Content as ToolboxDesigner.Core.ToolboxItemSettings)?.InternalName ?? "";
                InternalType = (ThisItem?.Content as ToolboxDesigner.Core.ToolboxItemSettings)?.Properties.FirstOrDefault(p => p.Name == "InternalType")?.Value;
                ThumbImageID = ThisItem.ThumbImageID;

                AddVariables();
            }
            catch { }

            InsertWildcardEnabled = false;
            InsertVariableEnabled = false;
            DeleteRowEnabled = false;
        }

        /// <summary>
        /// Makes a button only for project properties of type Number, Text or Expression, labelled
        /// with a "$" prefix: a property Count gives "$Count". If none qualify, one disabled button
        /// shows the not-found text.
        /// </summary>
        private void AddVariables()
        {
            try
            {
                panelInsertVariable.Children.Clear();

                var l = App.MainModel.GetAllProperties();

                foreach (var p in l)
                {
                    if (p.Type != "Number" && p.Type != "Text" && p.Type != "Expression") continue;

                    var s = "$" + p.Name;

                    Button b = new()
                    {
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        IsTabStop = false,
                        MinWidth = 80,
                        Content = s,
                        Margin = new Thickness(5, 0, 5, 0)
                    };
                    b.Click += btnInsertVariableItem;

                    panelInsertVariable.Children.Add(b);
                }

                if (panelInsertVariable.Children.Count == 0)
                {
                    Button b = new()
                    {
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        IsTabStop = false,
                        MinWidth = 80,
                        Content = Languages.Properties.Resources.InsertVariableNotFound,
                        Margin = new Thickness(5, 0, 5, 0),
                        IsEnabled = false
                    };

                    panelInsertVariable.Children.Add(b);
                }
            }
            catch { }
        }

        private void btnInsertVariableItem(object sender, RoutedEventArgs e)
        {
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns silently when the publishing check fails. Remote debug mode is refused
                // with a logged error, and a selector server that fails to start also stops the
                // capture.
                if (!App.MainModel.IsProjectPublished(false, Settings.Instance.ModeDebugRemote)) return;

                if (Settings.Instance.ModeDebugRemote)
                {
                    App.MainModel.AddLogError(Languages.Properties.Resources.DebugRemoteIncorrectMode);
                    return;
                }

                if (!TcpServerSelector.Instance.Start()) return;

                App.MinimizedMainWindow();

                // Set before the command is built, because the command's CurrentRunMode is read
                // from Variables.CurrentRunMode.
                Variables.CurrentRunMode = CurrentRunMode.CR_STARTCAPTURE;

                Command cmd = new()
                {
                    CurrentRunMode = Variables.CurrentRunMode.ToInt(),
                    BlockID = ID,
                    BlockInternalName = InternalName,
                    CommandString = App.MainModel.Project.ProjectRobot.DirectoryName,
                    PropertyName = PropertyName
                };

                TcpServerSelector.Instance.SendMessage(cmd);
            }
            catch { }
        }

        /// <summary>
        /// Posts the refresh with BeginInvoke, so it runs later on the UI thread instead of inside
        /// the dependency-property callback.
        /// </summary>
        private void UpdateData()
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => UpdateDataSync()));
            }
            catch { }
        }

        /// <summary>
        /// Resets the thumbnail, then takes it from the selector stored for PropertyName when one
        /// exists. The combo receives copies of the stored selectors. If several share the matching
        /// hash, the last one stays selected. A failing item is skipped without stopping the loop.
        /// </summary>
        private void UpdateDataSync()
        {
            try
            {
                ThumbImageID = Guid.Empty;

                combo_selectors.Items.Clear();

                StorageSelector curSelector = ThisItem.GetCurStorage(PropertyName);
                if (curSelector != null)
                {
                    ThumbImageID = curSelector.ThumbImageID.ToGuid();
                }

                foreach (var selector in ThisItem.StorageSelectors)
                {
                    try
                    {
                        combo_selectors.Items.Add(selector.Copy());
                        if (curSelector != null)
                        {
                            if (selector.Hash == curSelector.Hash)
                            {
                                combo_selectors.SelectedIndex = combo_selectors.Items.Count - 1;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Ok and Cancel both only close the window; neither sets a DialogResult.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void combo_selectors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FillData();
        }

        private void FillData()
        {
            try
            {
                if (combo_selectors.SelectedItem is not StorageSelector ss) return;
            }
            catch { }
        }

        /// <summary>
        /// Fixes the size at 1024 by 450 and centres the window over the main window, clamping Left
        /// and Top at 0. Example: a main window with Left 100 and Width 800 gives 100 + 400 − 512 =
        /// −12, which is clamped to 0.
        /// </summary>
        private void selectorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var rect = App.GetMainWindowRect();

                Width = 1024;
                Height = 450;

                Left = rect.Left + (rect.Width / 2 - Width / 2);
                Top = rect.Top + (rect.Height / 2 - Height / 2);

                if (Left < 0) Left = 0;
                if (Top < 0) Top = 0;
            }
            catch { }
        }
    }
}
