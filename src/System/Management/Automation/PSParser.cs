using System.Collections.ObjectModel;
using System.Management.Automation.Language;

namespace System.Management.Automation
{
    /// <summary>
    /// Tokenizer in the form the expression checks call it; PowerShellStandard.Library holds only the
    /// language parser, so the work is handed on to Parser.ParseInput and its tokens and errors are
    /// converted. Internal, so that scripts in the designer's runspace still find the engine's own
    /// PSParser under this name.
    /// </summary>
    internal static class PSParser
    {
        public static Collection<PSToken> Tokenize(string script, out Collection<PSParseError> errors)
        {
            Parser.ParseInput(script ?? "", out Token[] tokens, out ParseError[] parseErrors);
            var result = new Collection<PSToken>();
            foreach (Token token in tokens)
            {
                // The end of input is a marker of the parser, not a token of the text.
                if (token.Kind == TokenKind.EndOfInput) continue;
                result.Add(new PSToken(token.Extent));
            }
            errors = new Collection<PSParseError>();
            foreach (ParseError error in parseErrors)
            {
                errors.Add(new PSParseError(new PSToken(error.Extent), error.Message));
            }
            return result;
        }
    }

    /// <summary>
    /// A piece of the parsed text: its offset and length in the text.
    /// </summary>
    internal sealed class PSToken
    {
        internal PSToken(IScriptExtent extent)
        {
            Start = extent.StartOffset;
            Length = extent.EndOffset - extent.StartOffset;
        }

        public int Start { get; }

        public int Length { get; }
    }

    /// <summary>
    /// A parse error: the piece of text where it stands and the parser's message.
    /// </summary>
    internal sealed class PSParseError
    {
        internal PSParseError(PSToken token, string message)
        {
            Token = token;
            Message = message;
        }

        public PSToken Token { get; }

        public string Message { get; }
    }
}
