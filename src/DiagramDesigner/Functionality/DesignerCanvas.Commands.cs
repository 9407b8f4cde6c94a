using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml.Linq;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Windows;
using ToolboxDesigner.Core;

namespace DiagramDesigner.Functionality
{
    /// <summary>
    /// The canvas's commands: editing the selected blocks, the clipboard, saving and loading the
    /// diagram as XML, and printing.
    /// </summary>
    public partial class DesignerCanvas
    {
        #region selected blocks

        private IEnumerable<DesignerItem> SelectedBlocks => SelectionService.CurrentSelection.OfType<DesignerItem>().ToList();

        private DesignerItem SelectedBlock => SelectionService.GetSelectedDesignItem();

        /// <summary>
        /// Gives the selected blocks the size their toolbox item defines.
        /// </summary>
        internal void DefaultSizeSelection()
        {
            foreach (DesignerItem item in SelectedBlocks)
            {
                if (!(item.Content is ToolboxItemSettings itemSettings)) continue;
                item.Width = itemSettings.Width;
                item.Height = itemSettings.Height;
            }
            OnChildrenChanged();
        }

        internal void EnabledSelection()
        {
            foreach (DesignerItem item in SelectedBlocks) item.ToggleEnabled();
            OnChildrenChanged();
        }

        internal void ToggleOutputSelection()
        {
            foreach (DesignerItem item in SelectedBlocks) item.ToggleOutput();
        }

        /// <summary>
        /// Asks for the selected block's description; a cancelled dialog keeps the old one.
        /// </summary>
        internal void EditDescriptionSelection()
        {
            DesignerItem item = SelectedBlock;
            if (item == null) return;
            InputBoxWindow dialog = new InputBoxWindow
            {
                FormCaption = Settings.Instance.DesignerName,
                LabelCaption = item.DisplayName,
                DefaultValue = item.Description ?? "",
                Owner = Application.Current.MainWindow
            };
            if (!dialog.ShowDialog().GetValueOrDefault()) return;
            item.Description = dialog.InputValue;
            OnChildrenChanged();
        }

        internal void ToggleExpressionOnPause()
        {
            SelectedBlock?.ToggleExpressionOnPause();
        }

        internal void EditExpressionOnPause()
        {
            SelectedBlock?.EditExpressionOnPause();
        }

        internal void SetBreakpoint()
        {
            SelectedBlock?.SetBreakpoint();
        }

        /// <summary>
        /// Opens the diagram that the selected process block runs.
        /// </summary>
        internal void ProcessBlockOpen()
        {
            DesignerItem item = SelectedBlock;
            if (item == null || !item.IsProcessBlock || !(item.Content is ToolboxItemSettings itemSettings)) return;
            App.MainModel.OnOpenNestedDiagram(itemSettings);
        }

        internal void ProcessBlockArgument()
        {
            SelectedBlock?.EditProcessBlockArgument();
        }

        internal void RobotBlockArgument()
        {
            SelectedBlock?.EditRobotBlockArgument();
        }

        internal void InvokeCSharpCode()
        {
            EditSelectedBlock(item => App.MainModel.OnOpenInvokeCSharpCode(item));
        }

        internal void InvokePythonCode()
        {
            EditSelectedBlock(item => App.MainModel.OnOpenInvokePythonCode(item));
        }

        internal void InvokeVBCode()
        {
            EditSelectedBlock(item => App.MainModel.OnOpenInvokeVBCode(item));
        }

        internal void InvokeJavaCode()
        {
            EditSelectedBlock(item => App.MainModel.OnOpenInvokeJavaCode(item));
        }

        internal void InvokeJavaScriptCode()
        {
            EditSelectedBlock(item => App.MainModel.OnOpenInvokeJavaScriptCode(item));
        }

        internal void InvokeShowWindow()
        {
            EditSelectedBlock(item => App.MainModel.OnOpenInvokeShowWindow(item));
        }

        /// <summary>
        /// The extended button of a block opens that block's own editor.
        /// </summary>
        internal void ExtendedButton()
        {
            DesignerItem item = SelectedBlock;
            if (item == null) return;
            if (item.IsProcessBlock) ProcessBlockOpen();
            else if (item.IsInvokeCSharpCode) InvokeCSharpCode();
            else if (item.IsInvokePythonCode) InvokePythonCode();
            else if (item.IsInvokeVBCode) InvokeVBCode();
            else if (item.IsInvokeJavaCode) InvokeJavaCode();
            else if (item.IsInvokeJavaScriptCode) InvokeJavaScriptCode();
            else if (item.IsInvokeShowWindow) InvokeShowWindow();
            else if (item.IsRobotEditArgument) RobotBlockArgument();
        }

        private void EditSelectedBlock(Action<DesignerItem> edit)
        {
            DesignerItem item = SelectedBlock;
            if (item == null) return;
            edit(item);
            OnChildrenChanged();
        }

        #endregion

        #region selected link

        internal void OnConnectionSource()
        {
            ShowBlock(SelectionService.GetSelectedConnection()?.Source?.ParentDesignerItem);
        }

        internal void OnConnectionSink()
        {
            ShowBlock(SelectionService.GetSelectedConnection()?.Sink?.ParentDesignerItem);
        }

        /// <summary>
        /// Jumps to the end of the selected link that is farther from the middle of the view, so
        /// repeated jumps go back and forth along a long link.
        /// </summary>
        internal void OnConnectionJump()
        {
            Connection connection = SelectionService.GetSelectedConnection();
            if (connection?.Source == null || connection.Sink == null) return;
            ScrollViewer scrollViewer = this.FindParent<ScrollViewer>();
            Point middle = scrollViewer == null ? new Point() : scrollViewer.TranslatePoint(new Point(scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2), this);
            bool sinkFarther = (connection.Sink.Position - middle).Length >= (connection.Source.Position - middle).Length;
            DesignerItem block = sinkFarther ? connection.Sink.ParentDesignerItem : connection.Source.ParentDesignerItem;
            BlockCenter(block, true);
        }

        private void ShowBlock(DesignerItem block)
        {
            if (block == null) return;
            SelectionService.SelectItem(block);
            BlockCenter(block, true);
        }

        #endregion

        #region clipboard

        internal void CopyCurrentSelection()
        {
            Clipboard.Clear();
            Clipboard.SetData(DataFormats.Xaml, CopyTemplate().ToString());
        }

        /// <summary>
        /// Copies the IDs of the selected blocks as text, one a line.
        /// </summary>
        internal void CopyIDCurrentSelection()
        {
            string ids = string.Join(Environment.NewLine, SelectedBlocks.Select(b => b.ID.ToString()));
            if (ids.Length > 0) Clipboard.SetText(ids);
        }

        internal void Cut()
        {
            CopyCurrentSelection();
            DeleteCurrentSelection();
        }

        /// <summary>
        /// Pastes the copied blocks 20 units right of and below where they were copied from.
        /// </summary>
        internal void Paste()
        {
            try
            {
                string xaml = Clipboard.GetData(DataFormats.Xaml) as string;
                if (string.IsNullOrEmpty(xaml)) return;
                XElement root = XElement.Parse(xaml);
                IEnumerable<XElement> items = root.Element("DesignerItems")?.Elements("DesignerItem");
                if (items == null || !items.Any()) return;
                Point origin = GetOrigin(items);
                PasteTemplate(root, new Point(origin.X + 20, origin.Y + 20));
                OnChildrenChanged();
            }
            catch (System.Xml.XmlException)
            {
            }
        }

        /// <summary>
        /// The selected blocks, and the links among them, as a Root element of DesignerItems and
        /// Connections.
        /// </summary>
        internal XElement CopyTemplate()
        {
            List<DesignerItem> items = SelectedBlocks.ToList();
            IEnumerable<Connection> connections = Connections.Where(c => items.Contains(c.Source?.ParentDesignerItem) && items.Contains(c.Sink?.ParentDesignerItem));
            return new XElement("Root", SerializeDesignerItems(items), SerializeConnections(connections));
        }

        /// <summary>
        /// Adds the blocks and links of a Root element as new blocks with new IDs, their top left
        /// corner at the position, selects them and returns them in the element's order. Returns
        /// null when the element holds no blocks.
        /// </summary>
        internal List<DesignerItem> PasteTemplate(XElement root, Point position)
        {
            List<XElement> items = root?.Element("DesignerItems")?.Elements("DesignerItem").ToList();
            if (items == null || items.Count == 0) return null;
            Point origin = GetOrigin(items);
            Dictionary<Guid, Guid> newIds = new Dictionary<Guid, Guid>();
            List<DesignerItem> pasted = new List<DesignerItem>();
            foreach (XElement itemXml in items)
            {
                Guid oldId = new Guid(itemXml.Element("ID").Value);
                Guid newId = Guid.NewGuid();
                DesignerItem item = ClassSystem.DeserializeDesignerItem(itemXml, newId, position.X - origin.X, position.Y - origin.Y, false);
                if (item == null) continue;
                newIds[oldId] = newId;
                // A pasted block is a copy, so its image files are copied too.
                item.UpdateImageProperties();
                AddBlock(item);
                pasted.Add(item);
            }
            foreach (DesignerItem item in pasted)
            {
                if (newIds.TryGetValue(item.ParentID, out Guid parentId)) item.ParentID = parentId;
            }
            RestoreConnections(root, newIds, out int countErrors);

            SelectionService.ClearSelection();
            foreach (DesignerItem item in pasted) SelectionService.AddToSelection(item);
            InvalidateMeasure();
            return pasted;
        }

        private static Point GetOrigin(IEnumerable<XElement> items)
        {
            double left = items.Min(x => double.Parse(x.Element("Left").Value, CultureInfo.InvariantCulture));
            double top = items.Min(x => double.Parse(x.Element("Top").Value, CultureInfo.InvariantCulture));
            return new Point(left, top);
        }

        #endregion

        #region saving and loading

        internal XElement SerializeDesignerItems()
        {
            return SerializeDesignerItems(Blocks);
        }

        internal XElement SerializeConnections()
        {
            return SerializeConnections(Connections);
        }

        /// <summary>
        /// One DesignerItem element a block, in the form ClassSystem.DeserializeDesignerItem
        /// reads: position and size in invariant culture, the toolbox settings as XAML.
        /// </summary>
        private static XElement SerializeDesignerItems(IEnumerable<DesignerItem> items)
        {
            return new XElement("DesignerItems",
                items.Select(item => new XElement("DesignerItem",
                    new XElement("Left", item.GetLeft().ToString(CultureInfo.InvariantCulture)),
                    new XElement("Top", item.GetTop().ToString(CultureInfo.InvariantCulture)),
                    new XElement("Width", GetSize(item.Width, item.ActualWidth).ToString(CultureInfo.InvariantCulture)),
                    new XElement("Height", GetSize(item.Height, item.ActualHeight).ToString(CultureInfo.InvariantCulture)),
                    new XElement("ID", item.ID),
                    new XElement("zIndex", Panel.GetZIndex(item)),
                    new XElement("IsGroup", item.IsGroup),
                    new XElement("ParentID", item.ParentID),
                    new XElement("IsEnabled", item.IsEnabled),
                    new XElement("IsPSVerified", item.IsPSVerified),
                    new XElement("Description", item.Description ?? ""),
                    new XElement("StorageSelectors", item.StorageSelectors.Serialize()),
                    new XElement("Content", XamlWriter.Save(item.Content)))));
        }

        private static double GetSize(double size, double actualSize)
        {
            return double.IsNaN(size) ? actualSize : size;
        }

        private static XElement SerializeConnections(IEnumerable<Connection> connections)
        {
            return new XElement("Connections",
                connections.Where(c => c.Source?.ParentDesignerItem != null && c.Sink?.ParentDesignerItem != null)
                .Select(c => new XElement("Connection",
                    new XElement("SourceID", c.Source.ParentDesignerItem.ID),
                    new XElement("SinkID", c.Sink.ParentDesignerItem.ID),
                    new XElement("SourceConnectorName", c.Source.Name),
                    new XElement("SinkConnectorName", c.Sink.Name),
                    new XElement("SourceArrowSymbol", c.SourceArrowSymbol),
                    new XElement("SinkArrowSymbol", c.SinkArrowSymbol),
                    new XElement("zIndex", Panel.GetZIndex(c)))));
        }

        /// <summary>
        /// Replaces the whole diagram by the blocks and links of a Root element. With
        /// generateNewId the blocks get new IDs. countErrors counts the blocks and links that
        /// could not be restored; the rest is restored all the same.
        /// </summary>
        internal void RestoreDiagramFromXElement(XElement root, bool generateNewId, out int countErrors)
        {
            countErrors = 0;
            SelectionService.ClearSelection();
            foreach (Connection connection in Connections.ToList()) connection.Dispose();
            Children.Clear();
            if (root == null) return;

            Dictionary<Guid, Guid> newIds = new Dictionary<Guid, Guid>();
            List<DesignerItem> restored = new List<DesignerItem>();
            foreach (XElement itemXml in root.Element("DesignerItems")?.Elements("DesignerItem") ?? Enumerable.Empty<XElement>())
            {
                if (!Guid.TryParse(itemXml.Element("ID")?.Value, out Guid id))
                {
                    countErrors++;
                    continue;
                }
                Guid newId = generateNewId ? Guid.NewGuid() : id;
                DesignerItem item = ClassSystem.DeserializeDesignerItem(itemXml, newId, 0, 0, IsFastLoad);
                if (item == null)
                {
                    countErrors++;
                    continue;
                }
                newIds[id] = newId;
                AddBlock(item);
                restored.Add(item);
            }
            if (generateNewId)
            {
                foreach (DesignerItem item in restored)
                {
                    if (newIds.TryGetValue(item.ParentID, out Guid parentId)) item.ParentID = parentId;
                }
            }
            RestoreConnections(root, newIds, out int connectionErrors);
            countErrors += connectionErrors;
            InvalidateMeasure();
        }

        /// <summary>
        /// Adds the links of a Root element between the blocks that the ID map names; a link whose
        /// block or connector is missing counts as an error.
        /// </summary>
        private void RestoreConnections(XElement root, Dictionary<Guid, Guid> newIds, out int countErrors)
        {
            countErrors = 0;
            foreach (XElement connectionXml in root.Element("Connections")?.Elements("Connection") ?? Enumerable.Empty<XElement>())
            {
                Connector source = null;
                Connector sink = null;
                if (Guid.TryParse(connectionXml.Element("SourceID")?.Value, out Guid sourceId) && newIds.TryGetValue(sourceId, out Guid newSourceId)
                    && Guid.TryParse(connectionXml.Element("SinkID")?.Value, out Guid sinkId) && newIds.TryGetValue(sinkId, out Guid newSinkId))
                {
                    source = GetConnector(newSourceId, connectionXml.Element("SourceConnectorName")?.Value ?? "");
                    sink = GetConnector(newSinkId, connectionXml.Element("SinkConnectorName")?.Value ?? "");
                }
                if (source == null || sink == null)
                {
                    countErrors++;
                    continue;
                }
                Connection connection = new Connection(source, sink);
                if (Enum.TryParse(connectionXml.Element("SourceArrowSymbol")?.Value, out ArrowSymbol sourceArrow)) connection.SourceArrowSymbol = sourceArrow;
                if (Enum.TryParse(connectionXml.Element("SinkArrowSymbol")?.Value, out ArrowSymbol sinkArrow)) connection.SinkArrowSymbol = sinkArrow;
                if (int.TryParse(connectionXml.Element("zIndex")?.Value, out int zIndex)) Panel.SetZIndex(connection, zIndex);
                Children.Add(connection);
            }
        }

        #endregion

        internal void Print_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                SelectionService.ClearSelection();
                printDialog.PrintVisual(this, Settings.Instance.DesignerName);
            }
        }
    }
}
