using DiagramDesigner.Infrastructure;
using Newtonsoft.Json;
using Rest;
using System;
using System.Threading.Tasks;

namespace DiagramDesigner
{
    /// <summary>
    /// Communication with open AI
    /// </summary>
    public class ClassOpenAI
    {
        /// <summary>
        /// Send an expression request
        /// </summary>
        public async Task<string> SendExpressionRequest(string prompt, int Timeout)
        {
            string result = "";

            await Task.Run(() =>
            {
                try
                {
                    // Change prompt so just one line is returned
                    prompt = $"Asnwer this question for PowerShell in a single line without comments: {prompt}";

                    using (HttpRequest request = new HttpRequest())
                    {
                        // The HTTP timeout is 10 s longer than the timeout sent to the server,
                        // e.g. 30 becomes 40000 ms, so the server side gives up first.
                        request.Timeout = (Timeout + 10) * 1000;

                        request.AddParam("Prompt", prompt);
                        request.AddParam("MaxTokens", "2000"); // This is the max tokens
                        request.AddParam("Timeout", Timeout.ToString());

                        string httpResult = request.Post(Settings.Instance.AIServer).ToString();
                        var responseFromServer = JsonConvert.DeserializeObject<JsonResponse.Root>(httpResult);
                        // Any failure leaves the result as an empty string.
                        result = responseFromServer.GetAnswer();
                    }
                }
                catch
                {
                }
            });

            return result;
        }

        /// <summary>
        /// Send a request and only returns one line
        /// </summary>
        public async Task<string> SendRequestOneLine(string prompt, string maxTokens, string Temperature, int Timeout)
        {
            string result = "";

            await Task.Run(() =>
            {
                try
                {
                    result = SendRequest(prompt, maxTokens, Temperature, Timeout);

                    // Just return the longest line
                    string[] allStrings = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // An empty answer makes this index throw; the catch then leaves result as the
                    // full text returned by SendRequest.
                    result = allStrings[0];
                    for (int i = 1; i < allStrings.Length; i++)
                    {
                        // Ties keep the earlier line.
                        if (allStrings[i].Length > result.Length) result = allStrings[i];
                    }
                }
                catch
                {
                }
            });

            return result;
        }

        /// <summary>
        /// Send a request and returns the whole text
        /// </summary>
        public async Task<string> SendRequestFullText(string prompt, string maxTokens, string Temperature, int Timeout)
        {
            string result = "";

            await Task.Run(() =>
            {
                try
                {
                    result = SendRequest(prompt, maxTokens, Temperature, Timeout);
                }
                catch
                {
                }
            });

            return result;
        }


        /// <summary>
        /// Send a request
        /// </summary>
        public string SendRequest(string prompt, string maxTokens, string Temperature, int Timeout)
        {
            var result = "";

            try
            {
                using (HttpRequest request = new HttpRequest())
                {
                    // The HTTP timeout is 10 s longer than the timeout sent to the server.
                    request.Timeout = (Timeout + 10) * 1000;

                    request.AddParam("Prompt", prompt);
                    request.AddParam("MaxTokens", maxTokens);
                    request.AddParam("Temperature", Temperature);
                    request.AddParam("Timeout", Timeout.ToString());

                    string httpResult = request.Post(Settings.Instance.AIServer).ToString();
                    var responseFromServer = JsonConvert.DeserializeObject<JsonResponse.Root>(httpResult);
                    result = responseFromServer.GetAnswer();
                }
            }
            catch
            {
            }

            // Network and parse errors yield an empty string rather than an exception.
            return result;
        }

        /// <summary>
        /// Send a chat request: the parameters as the chat server takes them (messages and tools
        /// as JSON). Network and server errors are thrown, with the server's reply in the message.
        /// </summary>
        public JsonResponse.Root SendChatRequest(System.Collections.Generic.Dictionary<string, string> parameters, int Timeout)
        {
            using (HttpRequest request = new HttpRequest())
            {
                // As above, the HTTP timeout is 10 s longer than the timeout sent to the server.
                request.Timeout = (Timeout + 10) * 1000;

                foreach (var parameter in parameters)
                    request.AddParam(parameter.Key, parameter.Value);
                request.AddParam("Timeout", Timeout.ToString());

                string httpResult = request.Post(Settings.Instance.AIServer).ToString();
                return JsonConvert.DeserializeObject<JsonResponse.Root>(httpResult);
            }
        }
    }

    // Json response server
    public class JsonResponse
    {
        public class Choice
        {
            public string text { get; set; }
            public int index { get; set; }
            public object logprobs { get; set; }
            public string finish_reason { get; set; }
            public ChatMessage message { get; set; }
        }

        /// <summary>
        /// The reply of a chat request: its text, and the tools the assistant calls.
        /// </summary>
        public class ChatMessage
        {
            public string role { get; set; }
            public string content { get; set; }
            public System.Collections.Generic.List<ToolCall> tool_calls { get; set; }
        }

        public class ToolCall
        {
            public string id { get; set; }
            public string type { get; set; }
            public ToolFunction function { get; set; }
        }

        /// <summary>
        /// The arguments are a JSON object in a string.
        /// </summary>
        public class ToolFunction
        {
            public string name { get; set; }
            public string arguments { get; set; }
        }

        public class Root
        {
            public string id { get; set; }
            public string @object { get; set; }
            public int created { get; set; }
            public string model { get; set; }
            public System.Collections.Generic.List<Choice> choices { get; set; }
            public Usage usage { get; set; }

            internal string GetAnswer()
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();

                if (choices == null) return result.ToString();

                foreach (var c in choices)
                {
                    // Leading question marks and surrounding whitespace are stripped from each
                    // choice, and the choices are joined one per line.
                    result.AppendLine($"{c.text.TrimStart(new char[] {'?'}).Trim()}");
                }

                return result.ToString().Trim();
            }
        }

        public class Usage
        {
            public int prompt_tokens { get; set; }
            public int completion_tokens { get; set; }
            public int total_tokens { get; set; }
        }
    }
}
