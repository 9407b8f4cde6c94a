/*
 * Wraps a JSON array of category, message and tag items from a script utility run in a result
 * object, and answers questions about those items. Create parses the text into Items. Empty text
 * or the JSON literal null becomes an empty list, and any failure becomes a single Critical item,
 * so callers get a non-null Items list. The flag properties rescan Items case-insensitively on
 * every read, matching a substring of either the category or the message. Message joins the
 * non-empty messages one per line, and GetExcludeTags joins the distinct tags with semicolons.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace DiagramDesigner
{
    internal class ClassPowerShellCnv
    {
        public class ResultItem
        {
            public string Category { get; set; } = "";
            public string Message { get; set; } = "";
            public string Tag { get; set; } = "";
        }

        public class CallScriptUtilResult
        {
            public List<ResultItem> Items { get; set; } = new List<ResultItem>();
            public string SessionData { get; set; } = "";
            public bool IsCritical { get => ContainsCategory("Critical"); }
            /// <summary>
            /// Each spelling is counted on its own and needs at least three matching items, so two
            /// items of one spelling and one of the other give false.
            /// </summary>
            public bool IsWarning3 { get => ContainsCategory("Warrning", 3) || ContainsCategory("Warning", 3); }
            public bool IsNeedInstallDotNet8 { get => ContainsMessage("ScriptUtil\\ScriptUtil.exe"); }
            public bool IsServerError { get => ContainsMessage("The server had an error while processing your request"); }
            /// <summary>
            /// The fixed text appears only when there are no items; items whose messages are all
            /// empty give an empty string instead.
            /// </summary>
            public string Message { get => Items.Count > 0 ? GetMessage() : "Response empty"; }

            private string GetMessage()
            {
                StringBuilder sb = new StringBuilder();
                foreach (ResultItem x in Items)
                {
                    string ss = x.Message ?? "";
                    if (ss.Length > 0)
                    {
                        sb.AppendLine(ss);
                    }
                }
                return sb.ToString();
            }

            /// <summary>
            /// With the default minCount of 0, the first match already meets count &gt;= minCount,
            /// so the check is a plain "contains". Matching is by substring, so "Critical" also
            /// matches a category such as "NonCritical".
            /// </summary>
            private bool ContainsCategory(string text, int minCount = 0)
            {
                int count = 0;
                text = text.ToLower();
                foreach (ResultItem x in Items)
                {
                    if (x.Category.ToLower().Contains(text))
                    {
                        count++;
                        if (count >= minCount) return true;
                    }
                }
                return false;
            }

            private bool ContainsMessage(string text)
            {
                text = text.ToLower();
                foreach (ResultItem x in Items)
                {
                    // A null Message is treated as empty, as in GetMessage.
                    if ((x.Message ?? "").ToLower().Contains(text))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A null value throws on Length and comes back as a Critical result carrying the
            /// exception message, just like invalid JSON.
            /// </summary>
            internal static CallScriptUtilResult Create(string value)
            {
                try
                {
                    CallScriptUtilResult n = new CallScriptUtilResult()
                    {
                        Items = value.Length > 0 ? JsonConvert.DeserializeObject<List<ResultItem>>(value) : null
                    };
                    if (n.Items == null) n.Items = new List<ResultItem>();
                    return n;
                }
                catch (Exception ex)
                {
                    return Critical(ex);
                }
            }

            internal static CallScriptUtilResult Critical(string value)
            {
                CallScriptUtilResult n = new CallScriptUtilResult();
                n.Items.Add(new ResultItem() { Category = "Critical", Message = value });
                return n;
            }

            internal static CallScriptUtilResult Critical(Exception ex)
            {
                return Critical(ex.Message);
            }

            /// <summary>
            /// Tags are trimmed and compared case-sensitively, so the tags " a", "a", "A" and "b"
            /// give "a;A;b".
            /// </summary>
            internal string GetExcludeTags()
            {
                List<string> result = new List<string>();
                foreach (ResultItem x in Items)
                {
                    string n = (x.Tag ?? "").Trim();
                    if (n.IsNotEmpty())
                    {
                        if (!result.Contains(n))
                        {
                            result.Add(n);
                        }
                    }
                }
                return string.Join(";", result);
            }
        }
    }
}
