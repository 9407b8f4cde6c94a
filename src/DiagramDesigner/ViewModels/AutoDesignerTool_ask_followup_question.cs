/*
 * Handles a follow-up question from a tool call. The question text is read from the call's
 * arguments, and running the tool simply hands that text back as the result message.
 * AfterExecuteSendMessage stays false, so nothing is sent on automatically.
 */
using DiagramDesigner.AutoDesigner;
using DiagramDesigner.Services;
using Newtonsoft.Json;
using System;
using System.Web.UI.WebControls;
using static System.Net.Mime.MediaTypeNames;

namespace DiagramDesigner.ViewModels
{
    internal class AutoDesignerTool_ask_followup_question : AutoDesignerToolBase
    {
        public string question { get; set; } = "";

        public AutoDesignerTool_ask_followup_question(AutoDesignerToolBase toolBase)
        {
            Initialize();
        }

        public AutoDesignerTool_ask_followup_question(MessageSessionData data)
        {
            SessionData = data;
            // A missing "question" argument leaves the text empty, so execution then reports an
            // empty message rather than failing.
            question = data.ToolArguments.TryGetValue("question", out var _q) ? _q : "";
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
                ExecuteResultMessage = question;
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
