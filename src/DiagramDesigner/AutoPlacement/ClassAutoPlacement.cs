/*
 * Lays out a flow diagram on a grid and reroutes its back-edges. Start copies the blocks reachable
 * from the enabled "Start" block into a tree of BlockItem and ConnectionItem nodes, assigns grid
 * coordinates to those nodes recursively, and then writes the coordinates back to the diagram
 * items. StartDragon instead reroutes many incoming links from lower blocks through connector
 * points placed to the left of their target. Both entry points switch off the auto-connect,
 * auto-positioning and auto-glue settings while they edit the diagram, swallow any exception, and
 * restore the saved settings in finally.
 */
using DiagramDesigner.Functionality;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.ViewModels;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System;
using ToolboxDesigner.Core;

namespace DiagramDesigner.AutoPlacement
{
    /// <summary>
    /// Holds the grid layout state for one diagram; Blocks is rebuilt on each Start call and is
    /// shared by the capture, placement and shifting helpers.
    /// </summary>
    class ClassAutoPlacement
    {
        /// <summary>
        /// Grid pitch is ItemWidth + ItemStep = 230 horizontally and ItemHeight + ItemStep = 170
        /// vertically; every placed coordinate is a multiple of these steps.
        /// </summary>
        const int ItemWidth = 210;
        const int ItemHeight = 150;
        const int ItemStep = 20;

        DiagramViewModel Diagram = null;
        /// <summary>
        /// Layout nodes in capture order; each node's Index is its 1-based position here.
        /// </summary>
        List<BlockItem> Blocks = new List<BlockItem>();

        public ClassAutoPlacement(DiagramViewModel diagramViewModel)
        {
            Diagram = diagramViewModel;
        }

        /// <summary>
        /// Order matters here: point connectors are removed, the tree is captured from Start,
        /// placed from its root, and only then are positions applied, so the diagram items move
        /// once at the end.
        /// </summary>
        internal void Start()
        { 

                    // The three settings are saved so that finally can restore them however the
                    // try block exits, including an early return.
                    var settingAutoConnectBlock = Settings.Instance.SettingAutoConnectBlock;
            var settingAutoPositioningBlock = Settings.Instance.SettingAutoPositioningBlock;
            var settingAutoGlueBlocks = Settings.Instance.SettingAutoGlueBlocks;

            try 
            { 
                Settings.Instance.SettingAutoConnectBlock   = false;
                Settings.Instance.SettingAutoPositioningBlock = false;
                Settings.Instance.SettingAutoGlueBlocks = false;

                Blocks.Clear();

                // Works on a copy because RemoveItem changes Diagram.Blocks while the loop runs.
                var arrayForDelete = Diagram.Blocks.ToList();

                foreach (var item in arrayForDelete)
                {
                    if (item.IsPointConnector)
                    {
                        Diagram.DesignerCanvas.RemoveItem(item, false);
                    }
                }

                var blocks = Diagram.Blocks.ToList();
                // Without an enabled "Start" block nothing is laid out and the diagram is left as
                // it was, apart from the removed point connectors.
                var start = blocks.Where(x => x.InternalName == "Start" &&
                                          x.IsEnabled).FirstOrDefault();
                if (start == null) return;

                // The root has no parent and stays at grid (0,0); children are placed relative to
                // it.
                CaptureBlock(null, start);



                if (Blocks.Count == 0) return;
                PlacementBlock(Blocks.First());
                

                int newX = 700;
                int newY = 700;

                // Only items captured in the tree move; blocks not reachable from Start keep their
                // positions.
                foreach (var item in Diagram.Blocks)
                {
                    var findBlock = GetExistsBlock(item.ID);
                    if (findBlock == null) continue;
                    // Grid coordinates are top-left corners, so half the item size is added to get
                    // a center, then the fixed 700 offset; for example grid (230,170) becomes
                    // center (1035,945).
                    Point newPoint = new Point(findBlock.X + ItemWidth/2, findBlock.Y + ItemHeight/2);
                    newPoint.X += newX;
                    newPoint.Y += newY;
                    item.SetPositionCenter(newPoint);
                }
            }
            catch { }
            finally
            {
                Settings.Instance.SettingAutoConnectBlock = settingAutoConnectBlock;
                Settings.Instance.SettingAutoPositioningBlock = settingAutoPositioningBlock;
                Settings.Instance.SettingAutoGlueBlocks = settingAutoGlueBlocks;
            }
        }

        /// <summary>
        /// Depth-first placement: each unplaced sink gets a cell relative to blockItem and is then
        /// placed recursively. Bottom links are captured first, so a block's vertical chain is
        /// placed before its side branches.
        /// </summary>
        private void PlacementBlock(BlockItem blockItem)
        {
            foreach (var connection in blockItem.Connections)
            {
                var newX = 0;
                var newY = 0;

                // A sink that already has a nonzero coordinate was reached by an earlier path and
                // keeps its cell; this also stops the walk from looping.
                if (connection.Sink.IsProcessed) continue;

                // Bottom links go one row down in the same column. A sink with any orientation
                // other than Bottom or Right keeps newX = newY = 0, so it stays at the origin.
                if (connection.Orientation == ConnectorOrientation.Bottom)
                {
                    newX = blockItem.X;
                    newY = blockItem.Y + ItemHeight + ItemStep;
                    BlockItem existsBlock = GetExistsBlock(newX, newY);
                    if (existsBlock != null)
                    {
                        // When the cell below is taken, the whole column that blockItem heads is
                        // moved past the right-most placed column. The target is then recomputed
                        // because blockItem itself has moved.
                        MoveFullRightHead(blockItem.GetHeadBlock());
                        newX = blockItem.X;
                        newY = blockItem.Y + ItemHeight + ItemStep;
                    }
                }
                else if (connection.Orientation == ConnectorOrientation.Right)
                {
                    // Right links go one column to the right. Named branch connectors also drop
                    // down by their number of rows; for example "Yes2" from (0,0) gives (230,340).
                    newX = blockItem.X + ItemWidth + ItemStep;
                    newY = blockItem.Y;
                    if( connection.Name == "Out" &&
                        blockItem.InternalName == "TryCatchContainer")
                    {
                        newY += ItemHeight + ItemStep;
                    }else
                    if (connection.Name == "Yes1")
                    {
                        newY += ItemHeight + ItemStep;
                    }else
                    if (connection.Name == "Yes2")
                    {
                        newY += 2*(ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Yes3")
                    {
                        newY += 3 * (ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Yes4")
                    {
                        newY += 4 * (ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Yes5")
                    {
                        newY += 5 * (ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Select1")
                    {
                        newY += ItemHeight + ItemStep;
                    }
                    else
                    if (connection.Name == "Select2")
                    {
                        newY += 2 * (ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Select3")
                    {
                        newY += 3 * (ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Select4")
                    {
                        newY += 4 * (ItemHeight + ItemStep);
                    }
                    else
                    if (connection.Name == "Select5")
                    {
                        newY += 5 * (ItemHeight + ItemStep);
                    }

                    // An occupant of the target cell is pushed right together with its column and
                    // descendants, so the new sink can take that cell.
                    BlockItem existsBlock = GetExistsBlock(newX, newY);
                    if (existsBlock != null)
                    {
                        MoveRightHead(existsBlock.GetHeadBlock()); 
                    }
                }
                // These assignments mark the sink as placed before the recursion, so cycles back
                // to it are skipped.
                connection.Sink.X = newX;
                connection.Sink.Y = newY;
                PlacementBlock(connection.Sink);
            }
        }

        /// <summary>
        /// Moves thisBlock and its placed descendants so that their left-most member lands one
        /// column to the right of the right-most placed block. For example, with maxX 460 and a
        /// subtree minX of 230, a block at 230 moves to 690 and one at 460 moves to 920.
        /// </summary>
        private void MoveFullRightHead(BlockItem thisBlock)
        {
            List<BlockItem> childs = new List<BlockItem>() { thisBlock };
            GetChildBlocks(thisBlock, ref childs);

            int minX = int.MaxValue;
            int maxX = 0;

            // maxX starts at 0, so even when every block sits at X = 0 the subtree moves to at
            // least X = 230.
            foreach (var item in Blocks)
            {
                if (item.X > maxX)
                {
                    maxX = item.X;
                }
            }

            foreach (var item in childs)
            {
                if (item.X < minX)
                {
                    minX = item.X;
                }
            }
            // 230 is one grid column, ItemWidth + ItemStep.
            maxX += 230;

            foreach (var item in childs)
            {
                // Subtracting minX before adding maxX keeps the relative spacing inside the
                // subtree.
                item.X -= minX;
                item.X += maxX;
            }
        }

        /// <summary>
        /// Shifts thisBlock and every placed descendant one column right, block by block.
        /// </summary>
        private void MoveRightHead(BlockItem thisBlock)
        {
            List<BlockItem> childs = new List<BlockItem>() { thisBlock };
            GetChildBlocks(thisBlock, ref childs);

            foreach (var item in childs)
            {
                var newX = item.X + ItemWidth + ItemStep;
                var newY = item.Y;

                // Any block already in the destination cell is pushed right first, together with
                // its own column, which can cascade through several columns.
                BlockItem existsBlock = GetExistsBlock(newX, newY);
                if (existsBlock != null)
                {
                    MoveRightHead(existsBlock.GetHeadBlock());
                }
                item.X = newX;
                item.Y = newY;
            }
        }
   
        /// <summary>
        /// Collects placed sinks reachable from mainBlock depth-first into blocks.
        /// </summary>
        private void GetChildBlocks(BlockItem mainBlock, ref List<BlockItem> blocks)
        {
            foreach (var item in mainBlock.Connections)
            {
                if (item.Sink.IsProcessed)
                {
                    // Only sinks captured after mainBlock (a higher Index) are followed, so links
                    // back to ancestors are not walked. Contains matches by ID through
                    // BlockItem.Equals, so a shared sink is added only once.
                    if (mainBlock.Index < item.Sink.Index && !blocks.Contains(item.Sink))
                    {
                        blocks.Add(item.Sink);
                        GetChildBlocks(item.Sink, ref blocks); 
                    }
                }
            }
        }

        /// <summary>
        /// Moves thisBlock one column right, first recursively moving any occupant of the target
        /// cell together with its top block and sinks.
        /// </summary>
        private void MoveRight(BlockItem thisBlock, bool moveTop, bool moveConnected)
        {
            var newX = thisBlock.X + ItemWidth + ItemStep;
            var newY = thisBlock.Y;
            App.cLog.Log($"MoveRight: {thisBlock.ID}; newX: {newX}; newY: {newY}");  
            BlockItem existsBlock = GetExistsBlock(newX, newY);
            if (existsBlock != null)
            {
                MoveRight(existsBlock, true, true);
            }
            thisBlock.X = newX;
            thisBlock.Y = newY;
            // moveTop also moves the block directly above, if it is placed; that block is moved
            // with moveConnected false so it does not walk back down this block's branch.
            if (moveTop)
            {
                var topBlock = thisBlock.GetTopBlock();
                if (topBlock != null)
                {
                    if (topBlock.IsProcessed)
                    {
                        MoveRight(topBlock, true, false); 
                    }
                }
            }
            if (moveConnected)
            {
                foreach (var item in thisBlock.Connections)
                {
                    if (item.Sink.IsProcessed)
                    {
                        MoveRight(item.Sink, false, true); 
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first captured block whose grid cell is exactly (newX,newY), or null; the
        /// check is a linear scan with no tolerance.
        /// </summary>
        private BlockItem GetExistsBlock(int newX, int newY)
        {
            foreach (var item in Blocks)
            {
                if (item.X == newX && item.Y == newY) return item;
            }
            return null;
        }

        private BlockItem GetExistsBlock(Guid ID)
        {
            foreach (var item in Blocks)
            {
                if (item.ID == ID) return item;
            }
            return null;
        }

        /// <summary>
        /// Builds the layout tree depth-first from thisBlock. A designer item already captured is
        /// reused through its ID rather than captured again, so each item gets exactly one
        /// BlockItem, and its parent is whichever block reached it first.
        /// </summary>
        private BlockItem CaptureBlock(BlockItem parentBlock, DesignerItem thisBlock)
        {
            BlockItem block = new BlockItem(parentBlock, thisBlock);
            Blocks.Add(block);
            // Index is set after Add, so the first captured block gets 1.
            block.Index = Blocks.Count;

            // Items without toolbox settings or without outgoing links become leaves.
            if (thisBlock.ToolboxItemSettings == null) return block;
            var connections = Diagram.DesignerCanvas.GetOutConnections(thisBlock, "");
            if (connections == null || connections.Length == 0) return block;

            // Bottom connectors are handled in a first pass and all others in a second, so
            // Connections lists the bottom children first, in ConnectorsSettings order;
            // PlacementBlock relies on that order.
            foreach (ConnectorSettings conset in thisBlock.ToolboxItemSettings.ConnectorsSettings)
            {
                if (conset.Orientation != ConnectorOrientation.Bottom) continue;
                // Only the first outgoing link from a connector with this name is used; further
                // links from the same connector are not captured.
                DiagramDesigner.Functionality.Connection conn = connections.Where(x => x.Source.Name == conset.Name).FirstOrDefault();
                if (conn == null) 
                {
                    continue;
                }
                DesignerItem designerItem = conn.Sink.DataContext as DesignerItem;
                BlockItem sinkBlock = GetExistsBlock(designerItem.ID);
                // The recursion runs before the connection is recorded, so a child's whole subtree
                // is captured before its later siblings.
                if (sinkBlock == null) sinkBlock = CaptureBlock(block, designerItem);

                ConnectionItem item2 = new ConnectionItem();
                item2.Orientation = conn.Source.Orientation;
                item2.Name = conn.Source.Name;
                item2.Source = block;
                item2.Sink = sinkBlock;
                block.Connections.Add(item2);

            }
            foreach (ConnectorSettings conset in thisBlock.ToolboxItemSettings.ConnectorsSettings)
            {
                if (conset.Orientation == ConnectorOrientation.Bottom) continue;
                DiagramDesigner.Functionality.Connection conn = connections.Where(x=>x.Source.Name == conset.Name).FirstOrDefault();
                if (conn == null) 
                {
                    continue;
                }
                DesignerItem designerItem = conn.Sink.DataContext as DesignerItem;
                BlockItem sinkBlock = GetExistsBlock(designerItem.ID);
                if (sinkBlock == null) sinkBlock = CaptureBlock(block, designerItem);

                ConnectionItem item = new ConnectionItem();
                item.Orientation = conn.Source.Orientation;
                item.Name = conn.Source.Name;
                item.Source = block;
                item.Sink = sinkBlock;
                block.Connections.Add(item);
            }
            return block;
        }

        /// <summary>
        /// Finds the block with the most incoming links whose sources lie completely below it.
        /// Those links are rerouted: each source goes to a point on a shared row below the lowest
        /// block, across to a corner point left of the target, and into the target's left input.
        /// </summary>
        internal void StartDragon()
        {
            bool settingAutoConnectBlock = Settings.Instance.SettingAutoConnectBlock;
            bool settingAutoPositioningBlock = Settings.Instance.SettingAutoPositioningBlock;
            bool settingAutoGlueBlocks = Settings.Instance.SettingAutoGlueBlocks;

            try
            {
                Settings.Instance.SettingAutoConnectBlock = false;
                Settings.Instance.SettingAutoPositioningBlock = false;
                Settings.Instance.SettingAutoGlueBlocks = false;

                var blocks = Diagram.Blocks;

                DesignerItem rightCenterBlock = null;

                List<DesignerItem> connectionsLeft = new List<DesignerItem>();
                int maxValue = 0;
                // For each block with more than two incoming links, counts the sources whose top
                // edge is below the block's bottom edge. The block with the highest strictly
                // greater count wins, so a tie keeps the earlier block.
                foreach (var item in blocks)
                {
                    var inconnections = Diagram.DesignerCanvas.GetInConnections(item, "");

                    if (inconnections.Length > 2)
                    {
                        var r = item.GetRect( 0);

                        var leftConnected = 0;

                        var tempList = new List<DesignerItem>();

                        foreach (var inputconnectionItem in inconnections)
                        {
                            var input =
                                inputconnectionItem
                                .Source
                                .ParentDesignerItem;

                            var rInput = 
                                input
                                .GetRect(
                                    0);

                            if (rInput.Top> r.Bottom )
                            {
                                leftConnected++;
                                tempList.Add(inputconnectionItem.Source.ParentDesignerItem);
                            }
                        }

                        if (leftConnected > maxValue)
                        {
                            maxValue = leftConnected;

                            rightCenterBlock = item;

                            connectionsLeft.Clear();

                            connectionsLeft.AddRange(tempList);
                        }
                    }
                }

                if (rightCenterBlock == null) return;

                // Prefers an "InputLeft" connector and falls back to "Input"; without either,
                // nothing is changed.
                var rightConnector = rightCenterBlock.GetConnector("InputLeft");
                if (rightConnector == null)
                    rightConnector = rightCenterBlock.GetConnector("Input");
                if (rightConnector == null) return;
                Point centerPoint = new Point(0, 0);

                centerPoint= rightCenterBlock.GetCenter();
                // The corner column is 1.5 block widths left of the target's center, clamped at 0;
                // for a 200-wide block centered at X = 500 this gives 200.
                centerPoint.X -= rightCenterBlock.Width + (rightCenterBlock.Width / 2);
                if (centerPoint.X < 0) centerPoint.X = 0;

                // Aborts if any block starts left of that column and reaches below the target's
                // center, so the reroute is only drawn in free space.
                foreach (var item in blocks)
                {
                    var r =  item.GetRect(0);
                        
                    if (r.X < centerPoint.X && r.Bottom > centerPoint.Y)
                    {
                        return;
                    }
                }

                // The base block is the one with the lowest bottom edge in the whole diagram.
                DesignerItem baseBlock = null;
                double maxPos = 0;
                foreach(var item in blocks)
                {
                    var r = item.GetRect(0);
                    if( r.Bottom> maxPos)
                    {
                        baseBlock = item;
                        maxPos = r.Bottom;
                    }
                }
                if (baseBlock == null) return;

                Dictionary<Point, DesignerItem> otherItems 
                    = new Dictionary<Point, DesignerItem>();

                // If no rerouted source lies to the right of and above the base block's center,
                // the base becomes the lowest source instead.
                bool rightFind = false;
                var baseCenter = baseBlock.GetCenter();
                foreach(var item in connectionsLeft)
                {
                    var center = item.GetCenter();

                    if (center.X > baseCenter.X &&
                        center.Y < baseCenter.Y)
                    {
                        rightFind = true;
                        break;
                    }
                }
                if (!rightFind)
                {
                    maxPos = 0;
                    foreach (var item in connectionsLeft)
                    {
                        var r = item.GetRect(0);

                        if (r.Bottom > maxPos)
                        {
                            baseBlock = item;
                            maxPos = r.Bottom;
                        }
                    }
                }

                DesignerItem findConnector = null;

                // The routing row lies 1.5 block heights below the base block's center; the corner
                // point is created or reused at (corner column, routing row).
                centerPoint.Y = baseBlock.GetCenter().Y + (baseBlock.Height + (baseBlock.Height / 2));
                findConnector = GetConnector(ref otherItems, centerPoint);
                if (findConnector == null) return;
                var leftConnector = findConnector.GetConnector("InOut");

                if (leftConnector == null) return;

                foreach (var item in connectionsLeft)
                {
                    // point1 lies on the routing row straight below the source's center.
                    var itemCenter = item.GetCenter();
                    var point1 = itemCenter;
                    var point2 = itemCenter;
                    point2.X = centerPoint.X;
                    point2.Y = point2.Y + item.Width;
                    point1.Y = centerPoint.Y;
                    var resLength1 = Point.Subtract(point1, itemCenter).Length;
                    var resLength2 = Point.Subtract(point2, itemCenter).Length;
                    resLength2 = double.MaxValue;
                    if (resLength1 < resLength2)
                    {
                        // The point under each source is fetched or created through the same
                        // cache, so sources whose centers are within 20 units of each other
                        // horizontally share one point.
                        var find1 = GetConnector(ref otherItems, point1);
                        var leftConnector1 = find1.GetConnector("InOut");


                        // The source's links that end at the target are redirected to end at the
                        // point under the source.
                        var outconnections = Diagram.DesignerCanvas.GetConnections(item, rightCenterBlock);
                        foreach (var connect in outconnections)
                        {
                            connect.Sink = leftConnector1;
                        }


                        // The point under the source is then linked to the corner point, which
                        // carries the rerouted path on to the target.
                        var newConnecton = new DiagramDesigner.Functionality.Connection(leftConnector1, leftConnector);
                        Diagram.DesignerCanvas.Children.Add(newConnecton);
                    }
                    else
                    {
                        var find1 = GetConnector(ref otherItems, point2);
                        var leftConnector1 = find1.GetConnector("InOut");


                        var outconnections = Diagram.DesignerCanvas.GetConnections(item, rightCenterBlock);
                        foreach (var connect in outconnections)
                        {
                            connect.Sink = leftConnector1;
                        }


                        var newConnecton = new DiagramDesigner.Functionality.Connection(leftConnector1, rightConnector);
                        Diagram.DesignerCanvas.Children.Add(newConnecton);
                    }
                }

                // A single link from the corner point into the target's left input closes all the
                // rerouted paths.
                var leftout = findConnector.GetConnector("InOut");
                var c = new DiagramDesigner.Functionality.Connection(leftout, rightConnector);
                Diagram.DesignerCanvas.Children.Add(c);
            }
            catch { }
            finally
            {
                Settings.Instance.SettingAutoConnectBlock = settingAutoConnectBlock;
                Settings.Instance.SettingAutoPositioningBlock = settingAutoPositioningBlock;
                Settings.Instance.SettingAutoGlueBlocks = settingAutoGlueBlocks;
            }

        }
        /// <summary>
        /// Returns a cached connector point whose key lies within 20 units of point on both axes,
        /// otherwise creates one at point and caches it. For example, a request at (110,515) reuses
        /// a point cached at (100,500). The cache is created fresh in each StartDragon call.
        /// </summary>
        DesignerItem GetConnector(
            ref Dictionary<Point, DesignerItem> connectors , 
            Point point)
        {
            foreach (var item in connectors)
            {
                var p = item.Key;
                // The dictionary is scanned in order, and the first entry within 20 units on both
                // axes wins.
                if (Math.Abs(p.X - point.X) < 20 &&
                    Math.Abs(p.Y - point.Y) < 20)
                {
                    return item.Value;
                }
            }

            var result = Diagram.AddConnectorPoint(point);
            connectors[point] = result;

            return result;
        }
    }

    /// <summary>
    /// A node of the layout tree. X and Y are grid coordinates of its top-left corner, and Parent
    /// is the block that first captured it.
    /// </summary>
    class BlockItem
    {
        public Guid ID { set; get; }
        public int Index { set; get; }
        public string InternalName { set; get; }  
        /// <summary>
        /// A block still at the origin counts as unplaced; this includes the root, which stays at
        /// (0,0).
        /// </summary>
        public bool IsProcessed { get => X != 0 || Y != 0; }
        public int X { set; get; } = 0;
        public int Y { set; get; } = 0;

        public List<ConnectionItem> Connections = new List<ConnectionItem>();

        public BlockItem Parent = null;
        public BlockItem(BlockItem parent, DesignerItem desItem)
        {
            Parent = parent;
            ID = desItem.ID;
            InternalName = desItem.InternalName;
        }

        /// <summary>
        /// Walks up through placed parents that share this block's X and returns the top of that
        /// vertical run. For example, a block at (230,340) under a parent at (230,170) continues
        /// upward, while a parent at (0,170) ends the walk.
        /// </summary>
        internal BlockItem GetHeadBlock()
        { 
            if (Parent == null) return this;

            if (Parent.IsProcessed)
            {
                if (Parent.X == X)
                {
                    return Parent.GetHeadBlock();
                }
            }
            return this;
        }

        /// <summary>
        /// Returns Parent only when this block hangs from one of the parent's Bottom connections;
        /// otherwise returns null.
        /// </summary>
        internal BlockItem GetTopBlock()
        {
            foreach (var item in Parent.Connections)
            {
                if (item.Orientation == ConnectorOrientation.Bottom && item.Sink == this) return Parent;
            }
            return null;
        }

        /// <summary>
        /// Two nodes are equal when their designer item IDs match; List.Contains in GetChildBlocks
        /// depends on this comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is BlockItem item)) return false;
            return item.ID == ID;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return $"{ID} => {X} ; {Y}";
        }
    }

    /// <summary>
    /// A captured outgoing link. Name is the source connector's name, which PlacementBlock uses to
    /// choose the row offset.
    /// </summary>
    class ConnectionItem
    {
        public ConnectorOrientation Orientation { set; get; } = ConnectorOrientation.None;
        public string Name { set; get; } = "";        

        public BlockItem Source { set; get; } = null;
        public BlockItem Sink { set; get; } = null;
    }
}
