using DiagramDesigner.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace DiagramDesigner
{
    /// <summary>
    /// Chat completions with the AI chat server for the auto designer
    /// </summary>
    public class ClassAIHelpers
    {
        /// <summary>
        /// The model choice that sends the request to the model set for the AI server.
        /// </summary>
        const string ModelAIServer = "Sherpa AI Server";

        readonly ClassOpenAI cOpenAI = new ClassOpenAI();

        /// <summary>
        /// Sends the chat (rows of role, content, tool_call_id, name; see
        /// AutoDesignerHelpers.CreateTableChats) and the tools the assistant may call (rows of name,
        /// description, parameters as JSON; see CreateTableTools). The reply text comes in Result2,
        /// the whole reply (JsonResponse.ChatMessage, with its tool calls) in RawResult2. The null
        /// string arguments are not sent. With attachFiles, the files named after "|||" in a
        /// message are sent with it as images.
        /// </summary>
        public PSResult ChatCompletions(string sessionName, DataTable chats, DataTable tools, string toolChoice, string responseFormat, string user,
            string model, string reasoningEffort, double temperature, int maxTokens, bool attachFiles, int timeout)
        {
            try
            {
                var parameters = new Dictionary<string, string>();
                parameters["Session"] = sessionName ?? "";
                parameters["Messages"] = CreateMessages(chats, attachFiles).ToString(Formatting.None);
                if (tools != null && tools.Rows.Count > 0)
                    parameters["Tools"] = CreateTools(tools).ToString(Formatting.None);
                if (toolChoice != null) parameters["ToolChoice"] = toolChoice;
                if (responseFormat != null) parameters["ResponseFormat"] = responseFormat;
                if (user != null) parameters["User"] = user;
                if (reasoningEffort != null) parameters["ReasoningEffort"] = reasoningEffort;

                // "Default" leaves the choice of the model to the server.
                if (model == ModelAIServer) model = Settings.Instance.ModelZenratoAIServer;
                if (model.IsNotEmpty() && model != "Default") parameters["Model"] = model;

                parameters["MaxTokens"] = maxTokens.ToString();
                parameters["Temperature"] = temperature.ToString(System.Globalization.CultureInfo.InvariantCulture);

                var reply = cOpenAI.SendChatRequest(parameters, timeout);
                var message = reply?.choices?.FirstOrDefault()?.message;
                if (message == null)
                    return PSResult.Error("The AI server sent no reply");

                return new PSResult()
                {
                    Result2 = message.content ?? "",
                    RawResult2 = message
                };
            }
            catch (Exception ex)
            {
                return PSResult.Error(ex);
            }
        }

        /// <summary>
        /// An assistant row with a tool_call_id is a tool call, its content the arguments; a tool
        /// row is the result of the call with that id.
        /// </summary>
        static JArray CreateMessages(DataTable chats, bool attachFiles)
        {
            var messages = new JArray();
            foreach (DataRow row in chats.Rows)
            {
                string role = $"{row["role"]}";
                string content = $"{row["content"]}";
                string toolCallId = $"{row["tool_call_id"]}";
                string name = $"{row["name"]}";

                if (role == "tool")
                {
                    messages.Add(new JObject { ["role"] = role, ["tool_call_id"] = toolCallId, ["name"] = name, ["content"] = content });
                }
                else if (role == "assistant" && toolCallId.IsNotEmpty())
                {
                    var call = new JObject
                    {
                        ["id"] = toolCallId,
                        ["type"] = "function",
                        ["function"] = new JObject { ["name"] = name, ["arguments"] = content }
                    };
                    messages.Add(new JObject { ["role"] = role, ["content"] = null, ["tool_calls"] = new JArray(call) });
                }
                else
                {
                    string[] parts = content.Split(new[] { "|||" }, StringSplitOptions.None);
                    if (!attachFiles || parts.Length == 1)
                    {
                        messages.Add(new JObject { ["role"] = role, ["content"] = parts[0] });
                        continue;
                    }
                    var items = new JArray(new JObject { ["type"] = "text", ["text"] = parts[0] });
                    foreach (string file in parts.Skip(1).Where(File.Exists))
                    {
                        string url = "data:" + GetImageType(file) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file));
                        items.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = url } });
                    }
                    messages.Add(new JObject { ["role"] = role, ["content"] = items });
                }
            }
            return messages;
        }

        static JArray CreateTools(DataTable tools)
        {
            var result = new JArray();
            foreach (DataRow row in tools.Rows)
            {
                var function = new JObject
                {
                    ["name"] = $"{row["name"]}",
                    ["description"] = $"{row["description"]}",
                    ["parameters"] = JObject.Parse($"{row["parameters"]}")
                };
                result.Add(new JObject { ["type"] = "function", ["function"] = function });
            }
            return result;
        }

        static string GetImageType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                default: return "image/png";
            }
        }
    }
}
