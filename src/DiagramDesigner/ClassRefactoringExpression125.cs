/*
 * Prepares script text for a class context. First, operator and function rewriting runs on the
 * text outside quotes. Then each line has its variable references qualified with a class-scoped
 * prefix, both in code and inside double-quoted strings, and $$ escapes are collapsed. Processed
 * drives these steps; the variable list comes from App.MainModel.GetAllVariables(true), and its
 * CurrentClassName supplies the prefix. The two parser fields are shared state that each pass
 * resets per line.
 */
using DiagramDesigner.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DiagramDesigner
{
    public class ClassRefactoringExpression125
    {
        ExpressionParser Parser = new ExpressionParser();
        ExpressionParserTwoQuote ParserTwoQuote = new ExpressionParserTwoQuote();
        ClassExpressionConsts ExpressionConsts = null;
        /// <summary>
        /// Returns the input untouched if any step throws. Lines are trimmed at the start and
        /// rejoined with Environment.NewLine, so processed lines lose their indentation and every
        /// line break takes that form. Lines in a stopped region keep their indentation.
        /// </summary>
        internal string Processed(string value)
        {
            try
            {
                if (ExpressionConsts == null) ExpressionConsts = new ClassExpressionConsts();
                var variables = App.MainModel.GetAllVariables(true);
                bool IsRefactoring = true ;
                value = RefactoringExpression(value);
                // Blank lines are kept, as they may belong to a string that spans lines.
                string[] arraySt = value.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

                for (int j = 0; j < arraySt.Length; j++)
                {
                    string line = arraySt[j].TrimStart();
                    // A #stoprefactoring line turns processing off from that line on, itself
                    // included. #startrefactoring turns it back on and is itself processed like
                    // any other line. Both markers are matched ignoring case and surrounding
                    // spaces.
                    if (line.ToLower().Trim() == "#stoprefactoring") IsRefactoring = false;
                    if (line.ToLower().Trim() == "#startrefactoring") IsRefactoring = true;
                    if (!IsRefactoring) continue;
                    // Code-level references are handled first, then references inside
                    // double-quoted strings; each pass ends with ReplaceDoubleDollar.
                    line = RefactoringVariables(line, variables);
                    line = RefactoringVariablesTwoQuote(line, variables);

                    arraySt[j] = line;
                }
                value = string.Join(Environment.NewLine, arraySt);
                return value;
            }
            catch
            {
                return value;
            }
        }
        /// <summary>
        /// Walks the tokens that ParserTwoQuote finds inside double-quoted strings. Each $name of a
        /// known, non-ignored, non-global variable is rewritten in place as
        /// $($script:clsClass.name). Global variables are written back unchanged. On any exception
        /// the line is returned as given.
        /// </summary>
        private string RefactoringVariablesTwoQuote(string value, VariableItemCollection variables)
        {
            try
            {
                string expression;
                ParserTwoQuote.Reset(value);
                while (true)
                {
                    if (!ParserTwoQuote.Next(out expression))
                    {
                        break;
                    }
                    if (string.IsNullOrEmpty(expression))
                    { continue; }
                    if (expression[0] == '$')
                    {
                        // All leading $ are stripped for the lookup, so "$$x" is looked up as x.
                        var variable = expression.TrimStart(new char[] { '$' });
                        // These tests compare in lower case and leave several names alone: empty
                        // names, the literals false, true and null, $_ and $matches, names already
                        // scoped with script: or global:, and names starting with cls or __. A
                        // name already qualified as clsA.x is therefore not qualified again.
                        if (variable.Length == 0)
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "false")
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "true")
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "null")
                        {
                            continue;
                        }

                        else if (variable.ToLower() == "_")
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "matches")
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("script:"))
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("global:"))
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("cls"))
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("__"))
                        {
                            continue;
                        }
                        // A null lookup result or an entry marked IsIgnore leaves the token as
                        // written.
                        var item = variables.GetVariable(variable);
                        if (item == null)
                        {
                            continue;
                        }

                        if (item.IsIgnore)
                        {
                            continue;
                        }

                        if (!item.IsGlobal)
                        {
                            expression = expression.Insert(1, $"($script:cls{variables.CurrentClassName}.");
                            // The closing parenthesis goes after the "$", the prefix and the name.
                            // Example: class "A", "$x" becomes "$($script:clsA.x)", with ")"
                            // inserted at 1 + 14 + 1 = 16, the 14 being the prefix "($script:clsA.".
                            expression = expression.Insert($"($script:cls{variables.CurrentClassName}.".Length + variable.Length+1, ")");

                        }
                        // Writes the token back even when it is unchanged; the parser then resumes
                        // after the new text.
                        ParserTwoQuote.Replace(expression);
                    }
                }
                return ReplaceDoubleDollar(ParserTwoQuote.ToString());
            }
            catch
            {
            }

            return value;
        }
        /// <summary>
        /// Same filtering as the string pass, applied to tokens outside quotes: for class A a
        /// non-global $x becomes $clsA.x. Tokens that do not start with $, such as quoted runs or
        /// plain words returned by NextVariable, are skipped.
        /// </summary>
        private string RefactoringVariables(string value, VariableItemCollection variables)
        {
            try
            {
                string expression;
                Parser.Reset(value);
                while (true)
                {
                    if (!Parser.NextVariable(out expression))
                    {
                        break;
                    }
                    if (string.IsNullOrEmpty(expression))
                    { continue; }
                    if (expression[0] == '$')
                    {
                        var variable = expression.TrimStart(new char[] { '$' });
                        if (variable.Length == 0)
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "false")
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "true")
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "null")
                        {
                            continue;
                        }

                        else if (variable.ToLower() == "_")
                        {
                            continue;
                        }
                        else if (variable.ToLower() == "matches")
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("script:"))
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("global:"))
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("cls"))
                        {
                            continue;
                        }
                        else if (variable.ToLower().StartsWith("__"))
                        {
                            continue;
                        }
                        var item = variables.GetVariable(variable);
                        if (item == null)
                        {
                            continue;
                        }

                        if (item.IsIgnore)
                        {
                            continue;
                        }

                        if (!item.IsGlobal)
                        {
                            expression = expression.Insert(1, $"cls{variables.CurrentClassName}.");
                        }
                        Parser.Replace(expression);
                    }
                }
                return ReplaceDoubleDollar(Parser.ToString());
            }
            catch
            {
            }

            return value;
        }
        /// <summary>
        /// Turns each $$ into $, except inside single-quoted strings and single-quoted
        /// here-strings, which are copied verbatim. The scan tracks code, line comments, block
        /// comments, double-quoted strings and expandable here-strings only so that a quote inside
        /// them is not taken as the start of a literal. Text in those regions is collapsed like
        /// code. A $( inside a string opens a code block where single-quoted literals are again
        /// kept verbatim. Text without $$ returns at once.
        /// </summary>
        public static string ReplaceDoubleDollar(string value)
        {
            if (!value.Contains("$$"))
                return value;

            string text = value;
            // The scan reads a copy with these code points mapped to ' and ", one char for one, so
            // indexes stay aligned while all output is taken from value.
            foreach (var code in new[] { 8216, 8217, 8218, 8219 })
                text = text.Replace((char)code, '\'');
            foreach (var code in new[] { 8220, 8221, 8222 })
                text = text.Replace((char)code, '"');

            var builder = new StringBuilder(value.Length);
            // Стек открытых блоков вида $( внутри строк expandable и здесь-строк
            var parens = new Stack<int>();

            // Глубина вложенности простых скобок
            int depth = 0;
            // Индекс, до которого исходный текст уже записан в выходной буфер
            int copied = 0;
            // ' ' - код, # - комментарий, < - комментарий <# ... #>, " - строка с expandable, @ - здесь-строка
            char env = ' ';

            for (int i = 0; i < text.Length; ++i) {
                char ch = text[i];
                // '\0' stands in for the character past the end, so the lookahead tests need no
                // bounds check.
                char ch2 = i + 1 < text.Length ? text[i + 1] : '\0';
                int end = -1;
                // A line comment ends only at a newline and a block comment only at #>. Nothing
                // inside either is interpreted, so a quote in a comment never opens a literal.
                if (env == '#') {
                    if (ch == '\n') env = ' ';
                    continue;
                }
                if (env == '<') {
                    if (ch == '#' && ch2 == '>') env = ' ';
                    continue;
                }

                // A backtick escapes the next character, and $$ is stepped over as a pair. So
                // neither the escaped character nor the second $ can start a string, block or
                // literal; for example, "$$(" inside a string does not open a block.
                if (ch == '`' || ch == '$' && ch2 == '$') { ++i; continue; }

                if (env == '"' || env == '@') {
                    // The pushed pair, depth then env, is popped in reverse at the matching ) in
                    // code. depth restarts at 0, so parentheses inside the block are counted on
                    // their own.
                    if (ch == '$' && ch2 == '(') { // Вложенный "простой" блок
                        parens.Push(depth);
                        parens.Push(env);
                        depth = 0;
                        env = ' ';
                        ++i;
                        continue;
                    }
                    if (env == '"' && ch == '"') {
                        // Два подряд « "» внутри «"...», те же эффекты, что и `"
                        if (ch2 == '"') ++i;
                        // Конец строки expandable
                        else env = ' ';
                        continue;
                    }
                    // A here-string ends only at "@ placed right after a newline.
                    if (env == '@' && ch == '\n' && ch2 == '"' && i + 2 < text.Length && text[i + 2] == '@') {
                        // Конец здесь-строки
                        env = ' ';
                        i += 2;
                        continue;
                    }
                    continue;
                }

                // @" opens a here-string only when IsHereString sees nothing but spaces, tabs or
                // CR before the next newline.
                if (ch == '@' &&  ch2 == '"' && IsHereString(text, i)) { env = '@'; ++i; continue; }
                // A single-quoted here-string runs to the first \n'@, and end is set just past it.
                // When no terminator exists, end is text.Length + 1, which stops the scan below.
                if (ch == '@' &&  ch2 == '\'' && IsHereString(text, i)) {
                    end = text.IndexOf("\n'@", i, StringComparison.Ordinal);
                    end = end < 0 ? text.Length + 1 : end + 3;
                }
                // A doubled '' inside the literal is an escaped quote and is skipped two at a
                // time. Example: for 'a''b' at index 0, end finishes at 6, so all six characters
                // are copied verbatim. Without a closing quote, end becomes text.Length + 1.
                if (ch == '\'') {
                    // Конец после закрывающей кавычки (или конца)
                    end = i + 1;
                    while (end < text.Length && (text[end] != '\'' || end+1 < text.Length && text[end+1] == '\'')) {
                        end += text[end] == '\'' ? 2 : 1;
                    }
                    ++end;
                }
                if (ch == '"') { env = '"'; continue; }
                // # opens a line comment only at the start of the text or after a character that
                // is not a letter, digit or _, so a # inside a name such as a#b stays plain code.
                if (ch == '#' && (i == 0 || (!char.IsLetterOrDigit(text[i-1]) && text[i-1] != '_' ))) { env = '#'; continue; }
                if (ch == '<' && ch2 == '#') { env = '<'; continue; }

                if (ch == '('){ ++depth; continue; }
                if (ch == ')' && depth > 0){ --depth; continue; }

                // A ) with no open ( at this level closes the innermost $( block and restores the
                // string kind and depth saved for it.
                if (ch == ')' && parens.Count > 0) {
                    env = (char)parens.Pop();
                    depth = parens.Pop();
                    continue;
                }
                // An unterminated literal or here-string stops the scan; the remainder from copied
                // is then appended with $$ collapsed.
                if (end > text.Length) {
                    break;
                }
                // Flushes the collapsed code before the literal, then the literal unchanged.
                // Setting i = end - 1 makes the loop's ++i land on the first character after it.
                if (end > i) {
                    builder.Append(value.Substring(copied, i-copied).Replace("$$", "$"));
                    builder.Append(value, i, end-i); // От i до end, не включая end
                    copied = end;
                    i = end - 1;
                }
            }
            // Скопировать то, что осталось после последнего copied
            builder.Append(value.Substring(copied).Replace("$$", "$"));
            return builder.ToString();
        }

        /// <summary>
        /// Looks at the characters after the two-char opener. Returns true if only spaces, tabs or
        /// CR come before a newline, and false on any other character or at the end of the text.
        /// </summary>
        private static bool IsHereString(string text, int index)
            {
                for (int i = index + 2; i < text.Length; ++i) {
                    if (text[i] == '\n') return true;
                    if (text[i] != ' ' && text[i] != '\t' && text[i] != '\r') return false;
                }
                return false;
            }

        /// <summary>
        /// Same quote-aware split as ClassRefactoringExpression100: runs outside quotes go through
        /// ExpressionConsts.Processed and quoted text is copied as is. Processed creates
        /// ExpressionConsts before this runs.
        /// </summary>
        private string RefactoringExpression(string value)
        {
            string result = "";
            try
            {
                string pText = "";

                int doubleQuote = 0;//Счетчик двойных кавычек
                int oneQoute = 0;//Счетчик одинарных кавычек
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] == '\"' && oneQoute == 0)
                    {
                        if (doubleQuote == 0)
                        {
                            doubleQuote++;
                            if (pText.Length > 0)
                            {
                                result += ExpressionConsts.Processed(pText);
                            }
                            result += value[i].ToString();
                            pText = "";
                        }
                        else
                        {
                            doubleQuote--;
                            result += value[i].ToString();
                        }
                    }
                    else if (value[i] == '\'' && doubleQuote == 0)
                    {
                        if (oneQoute == 0)
                        {
                            oneQoute++;
                            if (pText.Length > 0)
                            {
                                result += ExpressionConsts.Processed(pText);

                            }
                            result += value[i].ToString();
                            pText = "";
                        }
                        else
                        {
                            oneQoute--;
                            result += value[i].ToString();
                        }
                    }
                    else
                    {
                        if (doubleQuote == 0 && oneQoute == 0)
                        {
                            pText += value[i].ToString();
                        }
                        else result += value[i].ToString();
                    }
                }
                if (pText.Length > 0)
                {
                    result += ExpressionConsts.Processed(pText);
                }
            }
            catch
            {
                return value;
            }

            return result;
        }
    }
}
