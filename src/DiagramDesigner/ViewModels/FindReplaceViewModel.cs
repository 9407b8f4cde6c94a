/*
 * Holds the state of a find/replace panel and turns its four commands into searches over the
 * diagram through a ClassFindReplaceControl that is built in the constructor and given this view
 * model. The option flags and the two recent-text lists start from the shared Settings instance
 * and are written back only when SaveSetting is called. Each command checks FindText, may clear
 * the log, records its text in a history list, then asks the control for matches.
 * LastFindReplaceItem carries the current match from one call to the next, so Replace and
 * ReplaceAll act on whatever FindNext last found. CorrectText and GetReplaceText apply the
 * FindMatchCase option to text. The command handlers swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base = MVVM_Framework;
using Models = DiagramDesigner.Models;
using System.Windows.Input;
using Infrastructure= DiagramDesigner.Infrastructure;
using System.Collections.ObjectModel;
using controls = DiagramDesigner.ClassFindReplaceControl;
using System.Windows;
using System.Windows.Media;


namespace DiagramDesigner.ViewModels
{
    public class FindReplaceViewModel : MVVM_Framework.BindableBase
    {
        public enum InitialShowEnum
        {
            None,
            Find,
            Replace
        }

        public FindReplaceViewModel.InitialShowEnum InitialShow { set; get; } = FindReplaceViewModel.InitialShowEnum.None;

        /// <summary>
        /// The current match. OnFindNext, GetFindAll and OnFindAll set it. Null means there is no
        /// current match, so Replace and ReplaceAll run a search before replacing anything.
        /// </summary>
        ClassFindReplaceControl.FindReplaceItem LastFindReplaceItem = null;


        /// <summary>
        /// Recent search texts, most recent first, capped at 10 entries by AddListFindTexts. A null
        /// list in the settings starts as an empty collection.
        /// </summary>
        public ObservableCollection<string> ListFindTexts { private set; get; } = new ObservableCollection<string>(Infrastructure.Settings.Instance.ListFindTexts ?? new string[0]);

        private string _FindText = "";
        public string FindText
        {
            get => _FindText;
            set
            {
                SetProperty(ref _FindText, value);
            }
        }

        public ObservableCollection<string> ListReplaceTexts { private set; get; } = new ObservableCollection<string>(Infrastructure.Settings.Instance.ListReplaceTexts ?? new string[0]);
        private string _ReplaceText = "";
        public string ReplaceText
        {
            get => _ReplaceText;
            set
            {
                SetProperty(ref _ReplaceText, value);
            }
        }

        private bool _FindAreaBlockName = Infrastructure.Settings.Instance.FindAreaBlockName;
        public bool FindAreaBlockName
        {
            get => _FindAreaBlockName;
            set
            {
                SetProperty(ref _FindAreaBlockName, value);
            }
        }

        private bool _FindAreaVariable = Infrastructure.Settings.Instance.FindAreaVariable;
        public bool FindAreaVariable
        {
            get => _FindAreaVariable;
            set
            {
                SetProperty(ref _FindAreaVariable, value);
            }
        }
        private bool _FindAreaBlockProperty = Infrastructure.Settings.Instance.FindAreaBlockProperty;
        public bool FindAreaBlockProperty
        {
            get => _FindAreaBlockProperty;
            set
            {
                SetProperty(ref _FindAreaBlockProperty, value);
            }
        }
        private bool _FindAreaValueDefault = Infrastructure.Settings.Instance.FindAreaValueDefault;
        public bool FindAreaValueDefault
        {
            get => _FindAreaValueDefault;
            set
            {
                SetProperty(ref _FindAreaValueDefault, value);
            }
        }
        private bool _FindAreaSelector = Infrastructure.Settings.Instance.FindAreaSelector;
        public bool FindAreaSelector
        {
            get => _FindAreaSelector;
            set
            {
                SetProperty(ref _FindAreaSelector, value);
            }
        }

        private bool _FindAreaDisplayName = Infrastructure.Settings.Instance.FindAreaDisplayName;
        public bool FindAreaDisplayName
        {
            get => _FindAreaDisplayName;
            set
            {
                SetProperty(ref _FindAreaDisplayName, value);
            }
        }
        private bool _FindWhoCurrent = Infrastructure.Settings.Instance.FindWhoCurrent;
        public bool FindWhoCurrent
        {
            get => _FindWhoCurrent;
            set
            {
                SetProperty(ref _FindWhoCurrent, value);
                // Setting either FindWho flag to true clears the other one, but setting it to
                // false leaves the other unchanged, so both can end up false.
                if (value) FindWhoAll = false;
            }
        }
        private bool _FindWhoAll = Infrastructure.Settings.Instance.FindWhoAll;
        public bool FindWhoAll
        {
            get => _FindWhoAll;
            set
            {
                SetProperty(ref _FindWhoAll, value);
                if (value) FindWhoCurrent = false;
            }
        }
        private bool _FindMatchCase = Infrastructure.Settings.Instance.FindMatchCase;
        public bool FindMatchCase
        {
            get => _FindMatchCase;
            set
            {
                SetProperty(ref _FindMatchCase, value);
            }
        }
        private bool _FindMatchWholeWord = Infrastructure.Settings.Instance.FindMatchWholeWord;
        public bool FindMatchWholeWord
        {
            get => _FindMatchWholeWord;
            set
            {
                SetProperty(ref _FindMatchWholeWord, value);
            }
        }
        /// <summary>
        /// When true, OnFindClearLog empties the log panel at the start of every command, including
        /// each OnFindNext inside ReplaceAll.
        /// </summary>
        private bool _FindClearLog = Infrastructure.Settings.Instance.FindClearLog;
        public bool FindClearLog
        {
            get => _FindClearLog;
            set
            {
                SetProperty(ref _FindClearLog, value);
            }
        }

        public ICommand FindAllCommand { get; }
        public ICommand FindNextCommand { get; }
        public ICommand ReplaceAllCommand { get; }
        public ICommand ReplaceCommand { get; }

        ClassFindReplaceControl FindReplaceControl = null;

        public FindReplaceViewModel()
        {
            FindReplaceControl = new ClassFindReplaceControl(this);
            FindAllCommand = new Base.DelegateCommand(OnFindAll);
            FindNextCommand = new Base.DelegateCommand(OnFindNext);
            ReplaceAllCommand = new Base.DelegateCommand(OnReplaceAll);
            ReplaceCommand = new Base.DelegateCommand(OnReplace);
        }


        /// <summary>
        /// Only copies values into Settings.Instance. The arrays are snapshots of the lists, so
        /// later list edits do not reach the settings until this is called again.
        /// </summary>
        internal void SaveSetting()
        {
            Infrastructure.Settings.Instance.ListFindTexts = ListFindTexts.ToArray();
            Infrastructure.Settings.Instance.ListReplaceTexts = ListReplaceTexts.ToArray();

            Infrastructure.Settings.Instance.FindAreaBlockName = FindAreaBlockName;
            Infrastructure.Settings.Instance.FindAreaVariable = FindAreaVariable;
            Infrastructure.Settings.Instance.FindAreaBlockProperty = FindAreaBlockProperty;
            Infrastructure.Settings.Instance.FindAreaValueDefault = FindAreaValueDefault;
            Infrastructure.Settings.Instance.FindAreaSelector = FindAreaSelector;
            Infrastructure.Settings.Instance.FindAreaDisplayName = FindAreaDisplayName;
            Infrastructure.Settings.Instance.FindWhoCurrent = FindWhoCurrent;
            Infrastructure.Settings.Instance.FindWhoAll = FindWhoAll;
            Infrastructure.Settings.Instance.FindMatchCase = FindMatchCase;
            Infrastructure.Settings.Instance.FindMatchWholeWord = FindMatchWholeWord;
        }
        /******************* Find Next ***************************/
        public void OnFindNext()
        {
            try
            {
                // An empty search returns before the log is cleared or the history list is
                // touched.
                if (FindText.Length == 0) return;

                OnFindClearLog();

                AddListFindTexts(FindText);

                // Stores the result so that a following Replace acts on this match. A null result
                // logs a black "not found" line instead of showing an item.
                LastFindReplaceItem = FindReplaceControl.FindNext(false);
                if (LastFindReplaceItem == null)
                {
                    Models.LogItem li = new Models.LogItem();
                    li.Text = Languages.Properties.Resources.FindNotFound;
                    li.ForegroundColor = Colors.Black;
                    App.MainModel.AddLogMessage(li);
                }
                else
                    App.MainModel.ShowFindReplaceItem(LastFindReplaceItem, false);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Moves findText to the front of the history. For example, [a, b, c] with "c" becomes [c,
        /// a, b]. A text already at index 0 returns early and leaves the list unchanged. A new text
        /// that pushes the count to 11 drops the oldest entry.
        /// </summary>
        private void AddListFindTexts(string findText)
        {
            try
            {
                int index = ListFindTexts.IndexOf(findText);
                if (index == 0) return;

                ListFindTexts.Remove(findText);
                ListFindTexts.Insert(0, findText);
                //Limit to 10 entries
                while (ListFindTexts.Count > 10)
                    ListFindTexts.RemoveAt(ListFindTexts.Count - 1);
                FindText = findText;
            }
            catch
            {

            }
        }

        /******************** FindAll ***********************/
        public List<controls.FindReplaceItem> GetFindAll(string searchText)
        {
            // Collects every match for searchText without logging or changing the history. It
            // overwrites FindText, resets the control and calls FindNext(true) until it returns
            // null, so LastFindReplaceItem ends as null. Null or empty input gives an empty list.
            // An exception returns the matches gathered so far.
            List<controls.FindReplaceItem> ListRet = new List<controls.FindReplaceItem>();

            try
            {
                if (String.IsNullOrEmpty(searchText)) return ListRet;

                FindText = searchText;
                FindReplaceControl.ResetItems();

                LastFindReplaceItem = FindReplaceControl.FindNext(true);
                while (LastFindReplaceItem != null)
                {
                    ListRet.Add(LastFindReplaceItem);
                    LastFindReplaceItem = FindReplaceControl.FindNext(true);
                }
            }
            catch
            {

            }
            return ListRet;
        }
        public void OnFindAll()
        {
            try
            {
                if (FindText.Length == 0) return;

                OnFindClearLog();

                AddListFindTexts(FindText);

                Models.LogItem msg = new Models.LogItem();
                msg.Text = Languages.Properties.Resources.FindAllStart;
                msg.ForegroundColor = Colors.Gray;
                App.MainModel.AddLogMessage(msg);

                // The reset comes before the loop so the scan starts from a fresh state. Once the
                // loop ends, LastFindReplaceItem is null, so a following Replace starts a new
                // search.
                FindReplaceControl.ResetItems();
                LastFindReplaceItem = FindReplaceControl.FindNext(true);
                while (LastFindReplaceItem != null)
                {
                    App.MainModel.ShowFindReplaceItem(LastFindReplaceItem, false);
                    LastFindReplaceItem = FindReplaceControl.FindNext(true);
                }
                // This completion line is skipped if anything in the loop throws, because the
                // catch block jumps past it.
                msg = new Models.LogItem();
                msg.Text = Languages.Properties.Resources.FindAllCompleted;
                msg.ForegroundColor = Colors.Gray;
                App.MainModel.AddLogMessage(msg);
            }
            catch
            {
            }
        }

        /******** ReplaceAll ***********/
        public void OnReplaceAll()
        {
            try
            {
                if (FindText.Length == 0) return;
                OnFindClearLog();

                // Only the replace text is recorded here. The find text is recorded by the
                // OnFindNext calls below.
                AddListReplaceTexts(ReplaceText);
                // The Yes/No confirmation appears only when the search covers everything. Any
                // answer other than Yes stops before any replacement.
                if (FindWhoAll)
                {
                    var result = MessageBox.Show(Languages.Properties.Resources.FindReplaceAllQuestion, Infrastructure.Settings.Instance.DesignerName, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes) return;
                }

                // An existing current match is replaced first. Otherwise one search locates the
                // first match.
                if (LastFindReplaceItem == null) OnFindNext();
                // Each pass replaces the current match, clears the control's replaced state, then
                // searches again. For example, with three matches there are three Replace calls,
                // and the fourth search logs "not found" before the completion message is logged.
                while (LastFindReplaceItem != null)
                {
                    LastFindReplaceItem.Replace();
                    FindReplaceControl.ClearReplaced();

                    OnFindNext();
                }
                Models.LogItem msg = new Models.LogItem();
                msg.Text = Languages.Properties.Resources.FindReplaceAllCompleted;
                msg.ForegroundColor = Colors.Gray;
                App.MainModel.AddLogMessage(msg);
            }
            catch
            {
            }
        }

        /********** Replace **********/
        public void OnReplace()
        {
            try
            {
                if (FindText.Length == 0) return;
                OnFindClearLog();

                AddListReplaceTexts(ReplaceText);

                // With no current match, one Replace both finds a match and replaces it. It
                // returns quietly if nothing is found.
                if (LastFindReplaceItem == null) OnFindNext();
                if (LastFindReplaceItem == null) return;

                LastFindReplaceItem.Replace();
                FindReplaceControl.ClearReplaced();

                // Moves to the next match right away, so a repeated Replace acts on that match.
                OnFindNext();

            }
            catch
            {
            }
        }

        private void OnFindClearLog()
        {
            try
            {
                if(FindClearLog)
                {
                    App.MainModel.LogViewModel.OnButPanelViewClear();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the find history, an empty replace text is never recorded. Otherwise it follows
        /// the same move-to-front rule and the same 10-entry cap.
        /// </summary>
        private void AddListReplaceTexts(string replaceText)
        {
            try
            {
                if (replaceText.Length == 0) return;
                int index = ListReplaceTexts.IndexOf(replaceText);
                if (index == 0) return;

                ListReplaceTexts.Remove(replaceText);
                ListReplaceTexts.Insert(0, replaceText);
                //Limit to 10 entries
                while (ListReplaceTexts.Count > 10)
                    ListReplaceTexts.RemoveAt(ListReplaceTexts.Count - 1);
                ReplaceText = replaceText;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Null becomes "". When FindMatchCase is off the text is lowered with the current culture,
        /// so "AbC" becomes "abc", which lets two texts compare without regard to case.
        /// </summary>
        internal string CorrectText(string text)
        {
            text = text ?? "";
            if (!FindMatchCase) text = text.ToLower();
            return text;
        }
        internal bool CanOnFindNext()
        {
            return FindReplaceControl.CanOnFindNext;
        }
        /// <summary>
        /// Replaces FindText with ReplaceText in value, using Ordinal comparison when FindMatchCase
        /// is on and OrdinalIgnoreCase when it is off. A null value is treated as "".
        /// </summary>
        internal string GetReplaceText(string value)
        {
            value = value ?? "";
            string sRet;
            if (FindMatchCase)
            {
                sRet = ClassSystem.Replace(value, FindText, ReplaceText, StringComparison.Ordinal);
            }
            else
            {
                sRet = ClassSystem.Replace(value, FindText, ReplaceText, StringComparison.OrdinalIgnoreCase);

            }
            return sRet;
        }
    }
}
