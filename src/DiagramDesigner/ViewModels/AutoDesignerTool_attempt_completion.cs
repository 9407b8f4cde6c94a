/*
 * Handles a completion tool call whose "result" argument carries the final answer. Execution
 * normally passes that text back as the result message. When
 * AutoDesignerHelpers.CollectBlockPrototypesStep3 returns any blocks for it, the tool instead
 * turns on an automatic follow-up send whose result tells the model to rewrite the message without
 * definitions. It also shows a waiting title and text and clears the visible message.
 */
using DiagramDesigner.AutoDesigner;
using DiagramDesigner.Services;
using Newtonsoft.Json;
using System;
using System.Web.UI.WebControls;
using static System.Net.Mime.MediaTypeNames;

namespace DiagramDesigner.ViewModels
{
    internal class AutoDesignerTool_attempt_completion : AutoDesignerToolBase
    {
        public string result { get; set; } = "";

        public AutoDesignerTool_attempt_completion(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }

        public AutoDesignerTool_attempt_completion(MessageSessionData data)
        {
            SessionData = data;
            result = data.ToolArguments.TryGetValue("result", out var _q) ? _q : "";
            Initialize();
        }

        private void Initialize()
        {
            CanExecute = true;
            AfterExecuteSendMessage = false;
        }


        public override void ExecuteThreadProcessed()
        {
            try
            {
                // Initialize sets AfterExecuteSendMessage to false, so this branch is the only
                // place the tool asks for its result to be sent back.
                var blocks = AutoDesignerHelpers.CollectBlockPrototypesStep3(result);
                if (blocks.Count > 0)
                {
                    AfterExecuteSendMessage = true;
                    ExpanderTitle = "Обработка...";
                    ExpanderMessage = "Пожалуйста подождите. Идет обработка запроса...";
                    ExecuteResult = "You can't write function definitions in messages. Write a message to the user without definitions.";
                    ExecuteResultMessage = "";
                }
                else
                {
                    ExecuteResultMessage = result;
                }
            }
            catch (Exception ex)
            {
                ExecuteResultMessage = ex.Message;
                IsExecuteError = true;
            }
            finally
            {
                ExecuteThread = null;
            }
        }
    }
}
