/*
 * Code-behind for a chat-style panel that passes user actions to an AutoDesignerViewModel. The
 * view model is read from DataContext once, on the first Loaded event, and stored in ThisModel, so
 * every other handler depends on that load having run. Files reach the upload list by
 * drag-and-drop or a picker. Sends, resends and cuts first check that a project is open and .NET
 * is installed, and otherwise post a system message. Attachments and images open or save through
 * their first file, a history panel groups chats by update day with search and deletion, and most
 * handlers swallow exceptions in empty catch blocks, so a failure just leaves the UI as it was.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DiagramDesigner.ViewModels;
using DiagramDesigner.AutoDesigner;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiagramDesigner.Views
{
    public partial class AutoDesignerView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Guards UserControl_Loaded so its setup runs only once; WPF can raise Loaded again when
        /// the control re-enters the visual tree.
        /// </summary>
        private bool IsFirstLoaded = true;
        /// <summary>
        /// Cached view model taken from DataContext on first load; the handlers below use this
        /// field, not DataContext, so a later DataContext change is not picked up.
        /// </summary>
        private AutoDesignerViewModel ThisModel = null;

        public AutoDesignerView()
        {
            InitializeComponent();
            // A new chat message scrolls into view.
            new Functionality.BringNewItemIntoViewBehavior().Attach(MessagesItemsCtrl);
        }

        /// <summary>
        /// Left press on a message image: which image and when, so image_MessageImage_MouseUp can
        /// tell a quick click on the same image from a drag or a long press.
        /// </summary>
        private DateTime downTime;
        private object downSender;
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once; only the first call loads history and collapses the
            // panels.
            if (!IsFirstLoaded) return;

            try
            {
                // If DataContext is not an AutoDesignerViewModel this yields null, the next call
                // throws, and the catch skips the panel collapsing below.
                ThisModel = this.DataContext as AutoDesignerViewModel;

                ThisModel.LoadHistory();

                // 패널창 닫기
                panelHistory.Visibility = Visibility.Collapsed;
                // Search results start hidden; textChatsSearch_TextChanged switches between these
                // results and scrollHistory.
                scrollChatsSearch.Visibility = Visibility.Collapsed;
                panelSetting.Visibility = Visibility.Collapsed;
            }
            catch
            {

            }

            // Set outside the try, so a failed first load is not retried on later Loaded events.
            IsFirstLoaded = false;
        }

        private void MessagesItemsCtrl_PreviewDragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Raised on enter and cleared on drop or leave; these drag handlers assume ThisModel
            // was set during load.
            ThisModel.IsShowDragDrop = true;
        }

        private void MessagesItemsCtrl_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Defaults to None so drags without file data show the no-drop cursor; only FileDrop
            // data is offered as Copy, and Handled stops further DragOver processing.
            e.Effects = System.Windows.DragDropEffects.None;
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void MessagesItemsCtrl_PreviewDrop(object sender, DragEventArgs e)
        {
            try
            {
                // A failed cast or AddFiles error is swallowed, and the drag flag is still cleared
                // below because that line is outside the try.
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                ThisModel.AddFiles(files);
            }
            catch
            {

            }
            ThisModel.IsShowDragDrop = false;
        }

        private void MessagesItemsCtrl_PreviewDragLeave(object sender, DragEventArgs e)
        {
            ThisModel.IsShowDragDrop = false;
        }

        private void AttachFileOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ThisButton = sender as System.Windows.Controls.Button;
                if (ThisButton == null) return;

                // The button sits in a message template, so its DataContext is the message the
                // button belongs to.
                var message = ThisButton.DataContext as MessageItem;
                if (message == null) return;

                if (!message.IsAttachFile) return;

                // Only the first attached file is opened; an empty Files list throws and the catch
                // ignores it.
                var fileName = message.Files[0].FullName;
                System.Diagnostics.Process.Start(fileName);
            }
            catch
            {

            }
        }

        private void AttachFileSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ThisButton = sender as System.Windows.Controls.Button;
                if (ThisButton == null) return;

                var message = ThisButton.DataContext as MessageItem;
                if (message == null) return;
                if (!message.IsAttachFile) return;

                // The dialog is preset to an .xlsx name and filter, though the copy below writes
                // whatever the attached file contains.
                var odlg = new Microsoft.Win32.SaveFileDialog();

                odlg.FileName = "file.xlsx";
                odlg.DefaultExt = ".xlsx";
                odlg.Filter = "Excel Files (.xlsx)|*.xlsx";

                if (odlg.ShowDialog() == true)
                {
                    var fileName = odlg.FileName;
                    try
                    {
                        // Overwrites an existing target file; copy errors are shown in a message
                        // box owned by the main window, unlike other errors here, which are
                        // silently ignored.
                        System.IO.File.Copy(message.Files[0].FullName, fileName, true);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(App.ThisMainWindow, ex.Message);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 실행버튼 클릭
        /// </summary>
        private void MessageButton1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ThisButton = sender as System.Windows.Controls.Button;
                if (ThisButton == null) return;

                var message = ThisButton.DataContext as MessageItem;
                if (message == null) return;

                // The action is chosen by comparing the button caption with the localized resource
                // text, so the caption must come from the same resource in the current language.
                if (message.Button1 == Languages.Properties.Resources.SherpaAutoDesignerExecute)
                {
                    ThisModel.Execute();
                    return;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        ///  중지, 취소
        /// </summary>
        private void MessageButton2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ThisButton = sender as System.Windows.Controls.Button;
                if (ThisButton == null) return;

                var message = ThisButton.DataContext as MessageItem;
                if (message == null) return;

                // While a run is in progress, the second button on a user message does nothing.
                if (message.IsUser && ThisModel.IsProgress) return;

                // Abort and Cancel are also chosen by caption text; any other caption falls
                // through with no action.
                if (message.Button2 == Languages.Properties.Resources.SherpaAutoDesignerAbort)
                {
                    ThisModel.Abort();
                    return;
                }
                else if (message.Button2 == Languages.Properties.Resources.SherpaAutoDesignerCancel)
                {
                    ThisModel.Cancel();
                    return;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 미리보기 삭제
        /// </summary>
        private void MenuItemDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selected index is used directly on UploadFiles, so this relies on
                // ListUploadFiles showing UploadFiles in the same order.
                if (ListUploadFiles.SelectedIndex == -1) return;

                ThisModel.UploadFiles.RemoveAt(ListUploadFiles.SelectedIndex);
            }
            catch
            {

            }
        }

        private void MenuItemDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ThisModel.UploadFiles.Clear();
            }
            catch
            {

            }
        }

        private void MenuItemOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ThisMenu = sender as System.Windows.Controls.MenuItem;
                if (ThisMenu == null) return;

                // A context menu's items have the ContextMenu as Parent, and its PlacementTarget
                // is the control the menu was opened on, here the file list box.
                var ThisContextMenu = ThisMenu.Parent as System.Windows.Controls.ContextMenu;
                if (ThisContextMenu == null) return;

                var listbox = ThisContextMenu.PlacementTarget as System.Windows.Controls.ListBox;
                if (listbox == null) return;

                if (listbox.SelectedItems.Count == 0) return;

                // Only the first selected file is opened, even when several are selected.
                var fileItem = listbox.SelectedItems[0] as FileItem;
                if (fileItem == null) return;

                System.Diagnostics.Process.Start(fileItem.FullName);
            }
            catch
            {

            }
        }

        private void MessageTxtBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Return sends; a plain Return is left unhandled and reaches the text box.
            if (e.Key == Key.Return && KeyboardHelpers.IsKeyPushedDown(System.Windows.Forms.Keys.ControlKey))
            {
                // Null arguments are passed because SendButton_Click does not read sender or e.
                SendButton_Click(null, null);

                e.Handled = true;
            }
        }

        private void menu_SendAndCutHere_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This empty-project check and the .NET check below are the same guards used by
                // SendButton_Click and menu_CutHere_Click.
                if (App.MainModel.Project.IsEmptyProject)
                {
                    ThisModel.AddSystemMessage(Languages.Properties.Resources.AutoDesignerEmptyProject);
                    return;
                }
                if (!ClassSystem.CheckDotNetInstalled())
                {
                    ThisModel.AddSystemMessage(Languages.Properties.Resources.NeedInstallDotNet8);
                    return;
                }

                var menuItem = sender as System.Windows.Controls.MenuItem;
                if (menuItem != null)
                {
                    var message = menuItem.DataContext as MessageItem;
                    if (message != null)
                    {
                        SendAndCutHere(message);
                    }
                }
            }
            catch
            {

            }
        }

        private void SendAndCutHere(MessageItem message)
        {
            try
            {
                // Truncating while a run is in progress or when no chat is open is silently
                // skipped.
                if (ThisModel.ThisChat == null) return;
                if (ThisModel.IsProgress) return;

                // The AutoDesigner log is reset before the conversation is resent.
                App.MainModel.AutoDesigner.InitializeLog();

                var uniqueId = message.UniqueId;
                // Walks backward, removing every message after the chosen one and keeping the
                // chosen one; going backward keeps RemoveAt from shifting unvisited indices. For
                // A,B,C,D cut at B, i=3 removes D, i=2 removes C, and i=1 matches B and stops,
                // leaving A,B. If no UniqueId matches, every message is removed.
                for (var i = ThisModel.ThisChat.Messages.Count - 1; i >= 0; i--)
                {
                    if (ThisModel.ThisChat.Messages[i].UniqueId == uniqueId) break;
                    ThisModel.ThisChat.Messages.RemoveAt(i);
                }
                // Resends using the truncated conversation; no new user message is added here.
                ThisModel.SendMessage();
            }
            catch
            {

            }
        }

        private void menu_CutHere_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.MainModel.Project.IsEmptyProject)
                {
                    ThisModel.AddSystemMessage(Languages.Properties.Resources.AutoDesignerEmptyProject);
                    return;
                }
                if (!ClassSystem.CheckDotNetInstalled())
                {
                    ThisModel.AddSystemMessage(Languages.Properties.Resources.NeedInstallDotNet8);
                    return;
                }

                var menuItem = sender as System.Windows.Controls.MenuItem;
                if (menuItem != null)
                {
                    var message = menuItem.DataContext as MessageItem;
                    if (message != null)
                    {
                        CutHere(message);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Same backward truncation as SendAndCutHere, but without resetting the log or sending.
        /// </summary>
        private void CutHere(MessageItem message)
        {
            try
            {
                if (ThisModel.ThisChat == null) return;
                if (ThisModel.IsProgress) return;

                var uniqueId = message.UniqueId;
                for (var i = ThisModel.ThisChat.Messages.Count - 1; i >= 0; i--)
                {
                    if (ThisModel.ThisChat.Messages[i].UniqueId == uniqueId) break;
                    ThisModel.ThisChat.Messages.RemoveAt(i);
                }
            }
            catch
            {

            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.MainModel.Project.IsEmptyProject)
                {
                    ThisModel.AddSystemMessage(Languages.Properties.Resources.AutoDesignerEmptyProject);
                    return;
                }
                if (!ClassSystem.CheckDotNetInstalled())
                {
                    ThisModel.AddSystemMessage(Languages.Properties.Resources.NeedInstallDotNet8);
                    return;
                }

                // A chat is created if none is open, even when the progress check below then
                // returns.
                if (ThisModel.ThisChat == null)
                {
                    ThisModel.NewChat();
                }

                if (ThisModel.IsProgress) return;
                // The user message uses the trimmed text box text plus a snapshot array of the
                // current upload files, and SendMessage then sends the conversation.
                var message = ThisModel.AddUserMessage(ThisModel.TextMessage.Trim(), null, null, ThisModel.UploadFiles.ToArray());
                ThisModel.SendMessage();
            }
            catch
            {

            }
        }

        private void PreviewDataImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var image = sender as System.Windows.Controls.Image;
                var message = image.DataContext as MessageItem;
                if (message != null)
                {
                    // Opens a modal preview owned by the window that hosts this control, filled
                    // with the message's two preview values.
                    var window = new WindowPreviewData();
                    window.Owner = this.GetWindow();
                    window.PreviewData1 = message.PreviewData1;
                    window.PreviewData2 = message.PreviewData2;
                    window.ShowDialog();
                }
            }
            catch
            {

            }
        }

        private void butFilePicker_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ThisButton = sender as System.Windows.Controls.Button;
                if (ThisButton == null) return;

                var formField = ThisButton.DataContext as FormField;
                if (formField == null) return;

                // Uses the WinForms file dialog; the chosen path reaches FormField.SetValue only
                // when the user confirms with OK.
                System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
                System.Windows.Forms.DialogResult dr = ofd.ShowDialog();
                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    formField.SetValue(ofd.FileName);
                }
            }
            catch
            {

            }
        }

        private void image_MessageImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Only left presses are recorded; the matching MouseUp compares sender and
                    // elapsed time against these values.
                    downSender = sender;
                    downTime = DateTime.Now;
                }
            }
            catch
            {

            }
        }

        private void image_MessageImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Released && sender == downSender)
                {
                    // A release on the same image within the system double-click time counts as a
                    // click. With a 500 ms setting, a release 300 ms after the press opens the
                    // full-screen view, and a release after 700 ms does not.
                    if ((DateTime.Now - downTime).TotalMilliseconds < System.Windows.Forms.SystemInformation.DoubleClickTime)
                    {
                        var image = sender as System.Windows.Controls.Image;
                        var message = image.DataContext as MessageItem;
                        if (message != null)
                        {
                            // The full-screen window has no Owner set, unlike the preview window
                            // above.
                            var window = new WindowImageFullScreen();
                            window.MessageImage = message.MessageImage;
                            window.ShowDialog();
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void menu_OpenImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menuItem = sender as System.Windows.Controls.MenuItem;
                if (menuItem != null)
                {
                    var message = menuItem.DataContext as MessageItem;
                    if (message != null)
                    {
                        // Opens the message's first file; messages with no files throw, and the
                        // catch ignores it.
                        System.Diagnostics.Process.Start(message.Files[0].FullName);
                    }
                }
            }
            catch
            {

            }
        }

        private void menu_SaveImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menuItem = sender as System.Windows.Controls.MenuItem;
                if (menuItem != null)
                {
                    var message = menuItem.DataContext as MessageItem;
                    if (message != null)
                    {
                        var odlg = new Microsoft.Win32.SaveFileDialog();

                        // Preset to a .png name and filter; the copy overwrites an existing file,
                        // and errors are swallowed without a message.
                        odlg.FileName = "image.png";
                        odlg.DefaultExt = ".png";
                        odlg.Filter = "Image (.png)|*.png";

                        if (odlg.ShowDialog() == true)
                        {
                            var fileName = odlg.FileName;
                            System.IO.File.Copy(message.Files[0].FullName, fileName, true);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void butAttachFiles_Click(object sender, RoutedEventArgs e)
        {
            // Multi-select picker owned by the main window; a cancelled dialog returns early, and
            // this handler has no try/catch.
            var dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            dialog.Multiselect = true;
            if (dialog.ShowDialog(App.ThisMainWindow) != Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok) return;

            ThisModel.AddFiles(dialog.FileNames.ToArray());
        }

        private void textChatsSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // An empty or whitespace keyword clears the results and shows the normal history
                // list again.
                var keyword = textChatsSearch.Text.Trim();
                if (keyword.Length == 0)
                {
                    ThisModel.ChatsSearch.Clear();
                    scrollHistory.Visibility = Visibility.Visible;
                    scrollChatsSearch.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ThisModel.ChatsSearch.Clear();
                    scrollHistory.Visibility = Visibility.Collapsed;
                    scrollChatsSearch.Visibility = Visibility.Visible;

                    // Each chat is added at most once: the inner loop stops at the first message
                    // that contains the keyword, ignoring case, so "pump" matches "Pump size".
                    foreach (var chat in ThisModel.Chats)
                    {
                        foreach (var message in chat.Messages)
                        {
                            if (message.Message.IndexOf(keyword, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                ThisModel.ChatsSearch.Add(chat);
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Replaces default wheel scrolling: the offset moves by the raw wheel delta in the
            // viewer's offset units, so one 120-unit notch down moves the offset 120 further.
            // Handled stops inner controls from scrolling as well.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void listHistory_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Double-clicking a history entry makes it the current chat and closes the history
                // panel.
                var ThisListBox = (ListBox)sender;
                var chatItemSelected = ThisListBox.SelectedItem as ChatItem;
                if (chatItemSelected == null) return;

                ThisModel.ThisChat = chatItemSelected;

                panelHistory.Visibility = Visibility.Collapsed;
            }
            catch
            {

            }
        }

        private void listHistoryToday_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The three day lists act as one selection; clearing the other two raises their
            // SelectionChanged with a null item, which returns at the first line, so the handlers
            // do not loop.
            if (listHistoryToday.SelectedItem == null) return;
            listHistoryYesterday.SelectedItem = null;
            listHistoryEarlier.SelectedItem = null;
        }

        private void listHistoryYesterday_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listHistoryYesterday.SelectedItem == null) return;
            listHistoryToday.SelectedItem = null;
            listHistoryEarlier.SelectedItem = null;
        }

        private void listHistoryEarlier_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listHistoryEarlier.SelectedItem == null) return;
            listHistoryToday.SelectedItem = null;
            listHistoryYesterday.SelectedItem = null;
        }

        private void butShowHistory_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the panel; opening always goes through ShowHistory so the day groups are
            // rebuilt first.
            if (panelHistory.Visibility == Visibility.Collapsed)
            {
                ShowHistory();
            }
            else panelHistory.Visibility = Visibility.Collapsed;
        }

        private void ShowHistory()
        {
            try
            {
                // While a run is in progress the groups are not rebuilt and the panel stays
                // closed.
                if (ThisModel.IsProgress) return;

                var chatItemSelected = ThisModel.ThisChat;

                // The buckets are cleared and refilled from Chats each time the panel opens, so
                // they reflect the latest UpdateDate values.
                ThisModel.ChatsToday.Clear();
                ThisModel.ChatsYesterday.Clear();
                ThisModel.ChatsEarlier.Clear();

                foreach (var chat in ThisModel.Chats)
                {
                    // Grouping uses calendar days against the current date: a chat updated on day
                    // N is Today, on day N-1 it is Yesterday, and any other day, including a
                    // future one, goes to Earlier.
                    if (chat.UpdateDate.Date == DateTime.Now.Date)
                    {
                        ThisModel.ChatsToday.Add(chat);
                    }
                    else if (chat.UpdateDate.Date == DateTime.Now.Date.AddDays((double)-1))
                    {
                        ThisModel.ChatsYesterday.Add(chat);
                    }
                    else
                    {
                        ThisModel.ChatsEarlier.Add(chat);
                    }
                }

                panelHistory.Visibility = Visibility.Visible;

                // Selection is deferred to Background priority so the now-visible lists can
                // generate their items first; the current chat is captured beforehand.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { SelectListHistory(chatItemSelected); }), DispatcherPriority.Background);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Finds the chat by UniqueId instead of by reference, selects it in the first bucket that
        /// holds it, and clears all three selections when there is no current chat.
        /// </summary>
        private void SelectListHistory(ChatItem chatItemSelected)
        {
            try
            {
                if (chatItemSelected == null)
                {
                    listHistoryToday.SelectedItem = null;
                    listHistoryYesterday.SelectedItem = null;
                    listHistoryEarlier.SelectedItem = null;
                    return;
                }

                foreach (var chat in ThisModel.ChatsToday)
                {
                    if (chat.UniqueId == chatItemSelected.UniqueId)
                    {
                        listHistoryToday.SelectedItem = chat;
                        return;
                    }
                }
                foreach (var chat in ThisModel.ChatsYesterday)
                {
                    if (chat.UniqueId == chatItemSelected.UniqueId)
                    {
                        listHistoryYesterday.SelectedItem = chat;
                        return;
                    }
                }
                foreach (var chat in ThisModel.ChatsEarlier)
                {
                    if (chat.UniqueId == chatItemSelected.UniqueId)
                    {
                        listHistoryEarlier.SelectedItem = chat;
                        return;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 미리보기의 아무곳이나 클릭하면 창 닫음
        /// </summary>
        private void MessagesItemsCtrl_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any mouse-up over the message area closes whichever of the two panels is open.
            if (panelHistory.Visibility == Visibility.Visible)
            {
                panelHistory.Visibility = Visibility.Collapsed;
            }
            if (panelSetting.Visibility == Visibility.Visible)
            {
                panelSetting.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 챗 닫기
        /// </summary>
        private void ButtonChatClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    var button = (System.Windows.Controls.Button)sender;
                    var chatItem = button.DataContext as ChatItem;

                    // Asks for confirmation before deleting; any answer other than Yes leaves the
                    // chats as they are.
                    var result = ClassSystem.MessageQuestion(App.ThisMainWindow, Languages.Properties.Resources.SherpaAutoDesignerAskDeleteChat);
                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        var index = ThisModel.Chats.IndexOf(chatItem);
                        ThisModel.Chats.RemoveAt(index);
                        // When the last chat is deleted, history is saved and a fresh chat is
                        // started.
                        if (ThisModel.Chats.Count == 0)
                        {
                            ThisModel.SaveHistory();

                            ThisModel.NewChat();
                            return;
                        }
                        // After deleting, the previous neighbour becomes current, clamped to the
                        // list. With A,B,C, deleting B (index 1) selects A; deleting A (index 0)
                        // gives -1, clamped to 0, which selects B.
                        index--;
                        if (index < 0) index = 0;
                        if (index >= ThisModel.Chats.Count) index = ThisModel.Chats.Count - 1;
                        ThisModel.ThisChat = ThisModel.Chats[index];
                        ThisModel.SaveHistory();
                    }
                }
                catch
                {

                }
            }
            finally
            {
                // Runs in finally, so the history groups are rebuilt and the panel shown again
                // after a delete, a refusal or a swallowed error.
                ShowHistory();
            }
        }

        private void butNewChat_Click(object sender, RoutedEventArgs e)
        {
            // A new chat also closes the history panel.
            ThisModel.NewChat();
            panelHistory.Visibility = Visibility.Collapsed;
        }

        private void ListFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var listBox = sender as System.Windows.Controls.ListBox;
                if (listBox == null) return;

                if (listBox.SelectedItems.Count == 0) return;

                // Double-click opens only the first selected file, by its full path.
                var fileItem = listBox.SelectedItems[0] as FileItem;
                if (fileItem == null) return;

                System.Diagnostics.Process.Start(fileItem.FullName);
            }
            catch
            {

            }
        }

        private void butShowSetting_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the settings panel; it is also closed by a mouse-up over the message area.
            if (panelSetting.Visibility == Visibility.Collapsed)
            {
                ShowSetting();
            }
            else panelSetting.Visibility = Visibility.Collapsed;
        }

        private void ShowSetting()
        {
            panelSetting.Visibility = Visibility.Visible;
        }
    }
}
