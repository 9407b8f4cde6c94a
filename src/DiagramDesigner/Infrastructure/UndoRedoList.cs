/*
 * Bounded snapshot history built on List<T>. Push asks the serialize delegate for a snapshot,
 * discards any entries after UndoIndex, appends the new one, and drops the oldest entry once the
 * count exceeds the maximum. Undo and Redo move UndoIndex and return the stored snapshot. Pushes
 * can be suspended by the global setting or by DisablePush and EnablePush.
 */
using System;
using System.Collections.Generic;
using DiagramDesigner.Models;

namespace DiagramDesigner.Infrastructure
{
    internal class UndoRedoList<T> : List<T>
    {
        private readonly int _maxSize;
        private bool disabled;
        private Func<T> Serialize;

        public int UndoIndex { get; private set; }
        /// <summary>
        /// Counts the entries after UndoIndex. For example, Count 5 with UndoIndex 2 gives 2.
        /// </summary>
        public int RedoIndex { get => Count - UndoIndex - 1; }

        CurrentRunMode[] runModes = new CurrentRunMode[] { CurrentRunMode.CR_RUN, CurrentRunMode.CR_RUNDEBUG, CurrentRunMode.CR_RUNSTEPINTO, CurrentRunMode.CR_RUNSTEPOVER, CurrentRunMode.CR_PAUSED };

        public UndoRedoList(int maxSize, Func<T> serialize)
            : base(maxSize + 1)
        {
            _maxSize = maxSize;
            Serialize = serialize;
        }



        public void Push()
        {
            if (Settings.Instance.SettingDisableUndoRedo)
                return;

            if (disabled)
                return;

            // Удаляем все записи если были релоады
            if (UndoIndex < Count - 1)
                RemoveRange(++UndoIndex, Count - UndoIndex);

            Add(Serialize());
            // With maxSize 10, the push that makes Count 11 removes index 0, so the list never
            // keeps more than maxSize entries.
            if (Count > _maxSize)
                RemoveAt(0);
            UndoIndex = Count - 1;
        }

        public T Undo()
        {
            // Has no bounds check. The caller must ensure UndoIndex > 0 (and, for Redo, RedoIndex
            // > 0), or indexing throws ArgumentOutOfRangeException.
            return this[--UndoIndex];
        }

        public T Redo()
        {
            return this[++UndoIndex];
        }

        public void DisablePush() => disabled = true;
        public void EnablePush() => disabled = false;
        public bool IsDisabled => disabled;

    }
}
