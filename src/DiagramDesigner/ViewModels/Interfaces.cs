/*
 * Console message levels, auto-designer status codes, and command contracts for two log views. One
 * view saves and exports its full text and handles key navigation. The other filters by text,
 * lists its current items and finds the last item for a block message.
 */
using System.Collections.Generic;
using System.Windows.Input;
using DiagramDesigner.Models;

namespace DiagramDesigner.ViewModels
{
  public enum AddConsoleType
  {
    Command = 0,
    Info = 1,
    Error = 2,
    CriticalError = 3,
  }

  public interface ILogViewCommand
  {
    void AddLog(LogItem item);
    bool IsLogExists();
    void LogClear();
    void CopyToClipboard();
    void LogSave();
    LogItem GetSelectedItem();
    /// <summary>
    /// The implementation sets iserror alongside the returned text, so callers read both after one
    /// call.
    /// </summary>
    string GetFullLog(out bool iserror);
    bool ContinueNavigation(Key key);
  }

  public interface IVariableViewCommand
  {
    void AddLog(LogItem item);
    bool IsLogExists();
    void LogClear();
    void CopyToClipboard();
    LogItem GetSelectedItem();
    void SetFilter(string text);
    List<LogItem> GetCurrentItems();
    LogItem FindLastItem(string messageBlock);
  }

  public enum SherpaAutoDesignerStatusEnum
  {
    Start = 0,
    End = 1,
    Error = 2,
    Info = 3,
    FreezeInfo = 4,
    Abort = 5,
    UseTool = 6,
    ResultTool = 7,
    ProgressComment = 8,
    NeedPython = 9,
    FillArgsRobotTools = 10,
    CallRobotResult = 11,
    ShowMessageBox = 12,
    ShowInputBox = 13,
    ShowSelectValueBox = 14,
    GenerateProcessStart = 15,
    GenerateProcessResult = 16,
    AttachFile = 17,
  }
}
