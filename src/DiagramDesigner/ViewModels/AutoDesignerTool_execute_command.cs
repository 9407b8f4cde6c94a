/*
 * Builds a tool that runs a PowerShell command given in the session's tool arguments. Whether it
 * may run without asking the user depends on a settings flag and the requires_approval argument.
 * On the worker thread it runs the command through the PowerShell helper and joins the command's
 * output and error text into one result.
 */
using Newtonsoft.Json;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Policy;
using System.Windows;

namespace DiagramDesigner.ViewModels
{
    internal class AutoDesignerTool_execute_command : AutoDesignerToolBase
    {
        public string command { get; set; } = "";
        public string requires_approval { get; set; } = "";

        /// <summary>
        /// This overload leaves command and requires_approval at their empty defaults before
        /// Initialize runs.
        /// </summary>
        public AutoDesignerTool_execute_command(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }

        public AutoDesignerTool_execute_command(AutoDesigner.MessageSessionData data)
        {
            SessionData = data;


            // 1) Обязательный параметр
            command = data.ToolArguments.TryGetValue("command", out var v3) ? v3 : "";
            // Missing arguments become empty strings rather than null, so Initialize and the
            // expander text can concatenate them directly.
            requires_approval = data.ToolArguments.TryGetValue("requires_approval", out var v5) ? v5 : "";

            Initialize();
        }

        void Initialize()
        {
            // Настройка, дополнительное одобрение не нужно
            CanExecute = Infrastructure.Settings.Instance.AutoDesignerAccessExecutePS;

            // When ClassSystem.ToBoolean reads requires_approval as true, the settings permission
            // is overridden and the command waits for approval.
            if (ClassSystem.ToBoolean(requires_approval))
                CanExecute = false;

            AfterExecuteSendMessage = true;

            ExpanderTitle = "Выполнение команды PowerShell";
            ExpanderMessage = $"Входные данные:" + Environment.NewLine;
            ExpanderMessage += "command: " + command + Environment.NewLine;
        }
        public override void ExecuteThreadProcessed()
        {
            try
            {
                string errorMessage;

                var res = AutoDesigner.AutoDesignerHelpers.ExecutePowerShellCommand(command, out errorMessage);
                // If the output is "ok" and the error text is "denied", the result is "ok", a
                // newline, then "denied"; if the output is empty, it is just "denied". Error text
                // from the helper does not set IsExecuteError.
                if (errorMessage.Length > 0)
                {
                    if (res.Length > 0)
                        res += Environment.NewLine;
                    res += errorMessage;
                }
                ExecuteResult = res;
                ExecuteResultMessage = ExecuteResult;
            }
            catch (Exception e)
            {
                // Only an exception marks the run as failed; ExecuteResultMessage keeps its
                // previous value here.
                ExecuteResult = e.Message;
                IsExecuteError = true;
            }
            finally
            {
                // Clearing the field makes IsProcess false, so callers can read the results.
                ExecuteThread = null;
            }
        }
    }
}
