using DiagramDesigner.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace DiagramDesigner.AutoDesigner
{
    /// <summary>
    /// The exchange of one chat with the AI chat server. Send posts the chat on a background
    /// thread and reports back through the view model's OnAddLog: Start, then End with the reply
    /// text and the tool call (MessageSessionData), Error, or Abort.
    /// </summary>
    public class SherpaAutoDesignerSession
    {
        readonly AutoDesignerViewModel ViewModel;
        public ChatItem Chat { get; }

        /// <summary>
        /// The token of the request in flight; an aborted request is forgotten and its reply
        /// dropped when it comes.
        /// </summary>
        volatile object CurrentRequest = null;

        public bool IsBusy => CurrentRequest != null;

        const string SystemMessage = "You are the assistant of an RPA designer, in which robots are diagrams of blocks. " +
            "Carry out the user's task step by step with the tools given: look at the project's diagrams, files and blocks, " +
            "create, run, correct and delete diagrams, run PowerShell commands. Call exactly one tool in each reply and wait " +
            "for its result. Ask the user with ask_followup_question when something is missing, and end with attempt_completion.";

        public SherpaAutoDesignerSession(AutoDesignerViewModel viewModel, ChatItem chat)
        {
            ViewModel = viewModel;
            Chat = chat;
        }

        /// <summary>
        /// Sends the chat as it stands. The chat is read here, on the caller's (UI) thread.
        /// </summary>
        public void Send()
        {
            if (IsBusy) return;
            DataTable chats = CreateChats();
            object request = new object();
            CurrentRequest = request;
            ViewModel.OnAddLog(SherpaAutoDesignerStatusEnum.Start, "", null);

            var thread = new Thread(() => Request(request, chats));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Abort()
        {
            if (!IsBusy) return;
            CurrentRequest = null;
            ViewModel.OnAddLog(SherpaAutoDesignerStatusEnum.Abort, "", null);
        }

        void Request(object request, DataTable chats)
        {
            PSResult result;
            try
            {
                result = ViewModel.cChat.ChatCompletions(Chat.UniqueId, chats, CreateTools(), "required", null, null,
                    ViewModel.ModelAutoDesigner, null, 0, 10000, true, 300);
            }
            catch (Exception ex)
            {
                result = PSResult.Error(ex);
            }

            if (CurrentRequest != request) return;
            CurrentRequest = null;

            if (result.IsError)
            {
                ViewModel.OnAddLog(SherpaAutoDesignerStatusEnum.Error, result.ErrorMessage, result.ErrorMessage);
                return;
            }

            // A reply without a tool call has no tool name, so the view model reports that it
            // could not be processed.
            var data = new MessageSessionData() { AssistantContent = result.Result2, ToolName = "" };
            var call = (result.RawResult2 as JsonResponse.ChatMessage)?.tool_calls?.FirstOrDefault();
            if (call?.function != null)
            {
                data.ToolId = call.id;
                data.ToolName = call.function.name ?? "";
                try
                {
                    data.ToolArguments = ParseArguments(call.function.arguments);
                }
                catch (Exception ex)
                {
                    // Arguments that are not a JSON object are reported as that tool's error.
                    string error = PSResult.Error(ex, data.ToolName).ErrorMessage;
                    ViewModel.OnAddLog(SherpaAutoDesignerStatusEnum.Error, error, error);
                    return;
                }
            }
            ViewModel.OnAddLog(SherpaAutoDesignerStatusEnum.End, result.Result2, data);
        }

        /// <summary>
        /// String values as they are, others as their JSON text.
        /// </summary>
        static Dictionary<string, string> ParseArguments(string arguments)
        {
            var result = new Dictionary<string, string>();
            if (arguments.IsEmpty()) return result;
            foreach (var property in JObject.Parse(arguments).Properties())
            {
                result[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
            }
            return result;
        }

        /// <summary>
        /// The chat as the server reads it. The view's own system messages stay out; a tool call
        /// kept with its message goes with its result.
        /// </summary>
        DataTable CreateChats()
        {
            DataTable chats = AutoDesignerHelpers.CreateTableChats();
            chats.Rows.Add("system", SystemMessage, null, null, null);
            foreach (MessageItem message in Chat.Messages)
            {
                if (message.IsSystem || message.IgnoreAI || message.IsForm || message.IsDialogBox) continue;
                if (message.IsUser)
                {
                    chats.Rows.Add("user", GetUserContent(message), null, null, message.UniqueId);
                    continue;
                }
                if (!message.IsAssistant) continue;

                MessageSessionData data = message.SessionData;
                if (data != null && data.IsTool)
                {
                    string arguments = JsonConvert.SerializeObject(data.ToolArguments ?? new Dictionary<string, string>());
                    chats.Rows.Add("assistant", arguments, data.ToolId, data.ToolName, message.UniqueId);
                    chats.Rows.Add("tool", data.ToolResult ?? "", data.ToolId, data.ToolName, message.UniqueId);
                }
                else if (message.Message.IsNotEmpty())
                {
                    chats.Rows.Add("assistant", message.Message, null, null, message.UniqueId);
                }
            }
            return chats;
        }

        /// <summary>
        /// Attached images go after "|||" to be sent with the message; other files are named, for
        /// the assistant to read with read_file.
        /// </summary>
        static string GetUserContent(MessageItem message)
        {
            string text = message.Message ?? "";
            string images = "";
            foreach (FileItem file in message.Files)
            {
                if (file.FullName.IsEmpty()) continue;
                string extension = System.IO.Path.GetExtension(file.FullName).ToLowerInvariant();
                if (extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".gif" || extension == ".bmp")
                    images += "|||" + file.FullName;
                else
                    text += Environment.NewLine + "Attached file: " + file.FullName;
            }
            return text + images;
        }

        /// <summary>
        /// The tools that AutoDesignerToolBase.Create runs, with the arguments each reads.
        /// </summary>
        static DataTable CreateTools()
        {
            DataTable tools = AutoDesignerHelpers.CreateTableTools();
            AddTool(tools, "execute_command", "Run a PowerShell command on the user's computer and get its output.",
                "command", "The PowerShell command", "requires_approval", "\"true\" if the user must approve the command first");
            AddTool(tools, "read_file", "Read a file (text, Excel or Word).", "path", "The file path");
            AddTool(tools, "write_to_file", "Write a text file, replacing it if it exists.", "path", "The file path", "content", "The text to write");
            AddTool(tools, "list_files", "List the files of a folder.", "path", "The folder path", "recursive", "\"true\" to list the subfolders too");
            AddTool(tools, "list_project_diagrams", "List the diagrams in a folder of the open project.", "path", "The folder, relative to the project folder");
            AddTool(tools, "get_used_functions_full_definitions", "Get the full definitions of the blocks that a diagram's prototype code uses.",
                "diagram_name", "The diagram name", "diagram_prototype_code", "The prototype code of the diagram");
            AddTool(tools, "create_diagram", "Create a diagram in the open project from its code.",
                "diagram_name", "The diagram name", "diagram_description", "What the diagram does", "diagram_code", "The code of the diagram",
                "input_arguments", "Its input arguments", "output_arguments", "Its output arguments");
            AddTool(tools, "execute_diagram", "Run a diagram of the open project.", "diagram_name", "The diagram name", "arguments", "Its input arguments");
            AddTool(tools, "delete_diagram", "Delete a diagram of the open project.", "diagram_name", "The diagram name");
            AddTool(tools, "correct_selector", "Give the corrected selector for the block whose selector failed.", "value", "The new selector");
            AddTool(tools, "ask_followup_question", "Ask the user a question.", "question", "The question");
            AddTool(tools, "attempt_completion", "Report the result of the task to the user.", "result", "The result");
            return tools;
        }

        /// <summary>
        /// Name and description pairs of string arguments, all required.
        /// </summary>
        static void AddTool(DataTable tools, string name, string description, params string[] arguments)
        {
            var properties = new JObject();
            var required = new JArray();
            for (int i = 0; i + 1 < arguments.Length; i += 2)
            {
                properties[arguments[i]] = new JObject { ["type"] = "string", ["description"] = arguments[i + 1] };
                required.Add(arguments[i]);
            }
            var parameters = new JObject { ["type"] = "object", ["properties"] = properties, ["required"] = required };
            tools.Rows.Add(name, description, parameters.ToString(Formatting.None));
        }
    }
}
