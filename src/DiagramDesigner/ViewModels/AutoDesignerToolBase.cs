/*
 * Runs the tools that session data asks for. The static factory matches the tool name, ignoring
 * case, and builds the matching derived tool. It returns null when no name matches. A caller
 * checks CanExecute and then calls Execute, which runs the virtual ExecuteThreadProcessed on a
 * background thread. IsProcess stays true until that method clears ExecuteThread in its finally
 * block. The output is left in ExecuteResult, ExecuteResultMessage and IsExecuteError for the
 * caller to read after IsProcess turns false.
 */
using Newtonsoft.Json;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Policy;
using System.Threading;
using System.Windows;

namespace DiagramDesigner.ViewModels
{
    public class AutoDesignerToolBase
    {
        /// <summary>
        /// Defaults to false; each derived tool's constructor decides whether it may run, for
        /// example from user settings.
        /// </summary>
        public bool CanExecute { get; set; } = false;   // Признак возможности выполнения на основе настроек
        public string ExpanderTitle { get; set; } = ""; // Заголовок expandera
        public string ExpanderMessage { get; set; } = ""; // Сообщение expandera
        public AutoDesigner.MessageSessionData SessionData { get; set; } = null; // внешние данные вызова

        /// <summary>
        /// This is non-null from the moment Execute assigns it until the override's finally block
        /// resets it, and IsProcess is derived from it, so every override must clear it or the tool
        /// will appear to run forever.
        /// </summary>
        internal Thread ExecuteThread = null; // выполняющийся поток
        /// <summary>
        /// Execute resets this and Abort sets it, but nothing here stops the thread, so only an
        /// override that polls the flag can react to it.
        /// </summary>
        internal bool ExecuteThreadAbort = false; // прервать выполнение

        public string ExecuteResult { get; set; } = ""; // результат выполнения
        public string ExecuteResultMessage { get; set; } = ""; // результат выполнения (для отображения в expander)
        public bool IsExecuteError { get; set; } = false; // было исключение при выполнении

        /// <summary>
        /// Derived tools switch this on; execute_command sets it to true.
        /// </summary>
        public bool AfterExecuteSendMessage { get; set; } = false; // дополнительное сообщение после выполнения (results:...)

        /// <summary>
        /// This is true even before the new thread actually starts, because Execute assigns the
        /// field before calling Start.
        /// </summary>
        public bool IsProcess
        {
            get => ExecuteThread != null;
        }

        public void Execute()
        {
            ExecuteThreadAbort = false;
            // The abort flag is cleared before the new thread is created, so an Abort from an
            // earlier run cannot cancel this one.
            ExecuteThread = new Thread(ExecuteThreadProcessed);
            // A background thread does not keep the process alive when the application exits.
            ExecuteThread.IsBackground = true;
            ExecuteThread.Start();
        }
        public void Abort()
        {
            ExecuteThreadAbort = true;
        }
        /// <summary>
        /// The base version produces no result and only clears ExecuteThread; overrides repeat this
        /// try/catch/finally shape and fill in the result fields.
        /// </summary>
        public virtual void ExecuteThreadProcessed()
        {
            try
            {
            }
            catch (Exception e)
            {
            }
            finally
            {
                ExecuteThread = null;
            }
        }

        public AutoDesignerToolBase()
        {
        }

        /// <summary>
        /// Each comparison uses the invariant culture and ignores case, so a ToolName of
        /// "Read_File" yields the read_file tool; the session data is handed to the chosen tool's
        /// constructor, which reads its own arguments.
        /// </summary>
        internal static AutoDesignerToolBase Create(AutoDesigner.MessageSessionData data)
        {
            // Выполнение команд в powershell
            if (data.ToolName.Equals("execute_command", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_execute_command(data);
            }
            // Чтение файла
            else if (data.ToolName.Equals("read_file", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_read_file(data);
            }
            // Запись в файл
            else if (data.ToolName.Equals("write_to_file", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_write_to_file(data);
            }
            // содержимое папки
            else if (data.ToolName.Equals("list_files", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_list_files(data);
            }
            // получение списка диаграмм проекта (имя блока, узел проекта)
            else if (data.ToolName.Equals("list_project_diagrams", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_list_project_diagrams(data);
            }
            // Получение полного определения функций
            else if (data.ToolName.Equals("get_used_functions_full_definitions", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_get_used_functions_full_definitions(data);
            }
            // Создание диаграммы
            else if (data.ToolName.Equals("create_diagram", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_create_diagram(data);
            }
            // выполнить созданную диаграмную
            else if (data.ToolName.Equals("execute_diagram", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_execute_diagram(data);
            }
            // Удаление диаграммы
            else if (data.ToolName.Equals("delete_diagram", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_delete_diagram(data);
            }
            // корректировка селектора
            else if (data.ToolName.Equals("correct_selector", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_correct_selector(data);
            }
            // вопрос пользователю
            else if (data.ToolName.Equals("ask_followup_question", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_ask_followup_question(data);
            }
            // Попытка завершить задачу
            else if (data.ToolName.Equals("attempt_completion", StringComparison.InvariantCultureIgnoreCase))
            {
                return new AutoDesignerTool_attempt_completion(data);
            }

            // For an unrecognised tool name there is no tool object, so callers must handle null.
            return null;
        }
    }
}
