using System.Collections.Generic;
using DiagramDesigner.Infrastructure;
using Xunit;

namespace DiagramDesigner.Tests
{
    public class UndoRedoTests
    {
        // The diagram's state as the snapshot source sees it; DiagramViewModel serializes its
        // blocks the same way, one snapshot per change.
        private string diagram = "";

        private UndoRedoList<string> NewList(int maxSize, params string[] changes)
        {
            var list = new UndoRedoList<string>(maxSize, () => diagram);
            foreach (var change in changes)
            {
                diagram = change;
                list.Push();
            }
            return list;
        }

        [Fact]
        public void UndoAndRedo_StepBackAndForthThroughTheChanges()
        {
            var list = NewList(50, "empty", "one block", "two blocks");

            Assert.Equal(2, list.UndoIndex);
            Assert.Equal("one block", list.Undo());
            Assert.Equal("empty", list.Undo());
            Assert.Equal(0, list.UndoIndex);
            Assert.Equal(2, list.RedoIndex);
            Assert.Equal("one block", list.Redo());
            Assert.Equal(1, list.RedoIndex);
        }

        [Fact]
        public void Change_AfterUndo_DropsTheStatesThatCouldBeRedone()
        {
            var list = NewList(50, "empty", "one block", "two blocks");
            list.Undo();

            diagram = "moved block";
            list.Push();

            Assert.Equal(new List<string> { "empty", "one block", "moved block" }, list);
            Assert.Equal(0, list.RedoIndex);
            Assert.Equal("one block", list.Undo());
        }

        [Fact]
        public void Change_PastTheLimit_DropsTheOldestAndUndoStillGoesOneBack()
        {
            var list = NewList(3, "a", "b", "c", "d");

            Assert.Equal(new List<string> { "b", "c", "d" }, list);
            Assert.Equal(0, list.RedoIndex);
            Assert.Equal("c", list.Undo());
        }

        [Fact]
        public void Change_IsNotRecordedWhenTheSettingTurnsUndoOffOrWhileABulkEditRuns()
        {
            var list = NewList(50, "empty");

            Settings.Instance.SettingDisableUndoRedo = true;
            try
            {
                diagram = "one block";
                list.Push();
            }
            finally
            {
                Settings.Instance.SettingDisableUndoRedo = false;
            }

            list.DisablePush();
            diagram = "pasted blocks";
            list.Push();
            list.EnablePush();

            Assert.Equal(new List<string> { "empty" }, list);
        }
    }
}
