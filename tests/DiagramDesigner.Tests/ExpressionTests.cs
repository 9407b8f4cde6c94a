using System.Collections.Generic;
using DiagramDesigner;
using Xunit;

namespace DiagramDesigner.Tests
{
    public class ExpressionTests
    {
        private static List<string> Tokens(string text)
        {
            var parser = new ExpressionParser();
            parser.Reset(text);
            var list = new List<string>();
            while (parser.NextExpression(out string token)) list.Add(token);
            return list;
        }

        [Fact]
        public void Tokenizer_SplitsOnSeparatorsButKeepsQuotedTextWhole()
        {
            Assert.Equal(new[] { "$a", "Max($b)", "\"x + y\"" }, Tokens("$a + Max($b) * \"x + y\""));
            // a doubled quote is an escaped quote and does not close the string
            Assert.Equal(new[] { "'it''s me'", "$c" }, Tokens("'it''s me' - $c"));
        }

        [Fact]
        public void Tokenizer_ReplaceGoesOnAfterTheInsertedText()
        {
            var parser = new ExpressionParser();
            parser.Reset("$a + $b");
            Assert.True(parser.NextExpression(out string first));
            parser.Replace("$longer_name");
            Assert.True(parser.NextExpression(out string second));
            Assert.Equal("$b", second);
            Assert.Equal("$longer_name + $b", parser.ToString());
        }

        [Fact]
        public void TwoQuoteParser_FindsTokensOnlyInsideDoubleQuotes()
        {
            var parser = new ExpressionParserTwoQuote();
            parser.Reset("$x + 'no $here' + \"Hello $name\"");
            var list = new List<string>();
            while (parser.Next(out string token)) list.Add(token);
            Assert.Equal(new[] { "Hello", "$name" }, list);

            // a closing quote ends a token but not the string state, so the next string is found too
            parser.Reset("\"$a\" + $b + \"$c\"");
            list.Clear();
            while (parser.Next(out string token)) list.Add(token);
            Assert.Equal(new[] { "$a", "$c" }, list);
        }

        [Fact]
        public void Refactoring_TurnsWordsAndSymbolsIntoPowerShellOperators()
        {
            var refactoring = new ClassRefactoringExpression();
            Assert.Equal("$a  -eq  1  -and  $b  -gt  2", refactoring.Refactoring("$a == 1 AND $b > 2"));
            Assert.Equal("[Math]::Abs($x)", refactoring.Refactoring("Abs($x)"));
        }

        [Fact]
        public void Refactoring_LeavesNamesAndConvertedTextAlone()
        {
            var refactoring = new ClassRefactoringExpression();
            // "OR" inside a name, and an operator that is already PowerShell, stay as they are
            Assert.Equal("$ORDER -or $b", refactoring.Refactoring("$ORDER -or $b"));
            Assert.Equal("[Math]::Abs($x)", refactoring.Refactoring("[Math]::Abs($x)"));
        }

        [Fact]
        public void Refactoring100_ConvertsTheTextOutsideQuotesOnly()
        {
            var refactoring = new ClassRefactoringExpression100();
            Assert.Equal("$a  -ge  1  -and  \"x AND y\" -eq 'a OR b'  -or  [Math]::Max($c, 2)",
                refactoring.Processed("$a >= 1 and \"x AND y\" -eq 'a OR b' OR Max($c, 2)"));
            // a quote of the other kind inside a literal neither opens nor closes one
            Assert.Equal("\"it's\"  -and  'say \"hi'  -or  $b  -gt  2",
                refactoring.Processed("\"it's\" and 'say \"hi' or $b > 2"));
        }

        [Fact]
        public void Consts_LongerOperatorsWinOverTheirParts()
        {
            var consts = new ClassExpressionConsts();
            Assert.Equal("$a  -notlike  'x*'", consts.Processed("$a NOT LIKE 'x*'"));
        }

        [Fact]
        public void Consts_LeaveNamesMembersAndConvertedOperatorsAlone()
        {
            var consts = new ClassExpressionConsts();
            Assert.Equal("$BAND + $ANDY + $x.Max($y) + $OR_1", consts.Processed("$BAND + $ANDY + $x.Max($y) + $OR_1"));
            Assert.Equal("$a -and $b -or [Math]::Abs($c)", consts.Processed("$a -and $b -or [Math]::Abs($c)"));
        }
    }
}
