// Stand-in for the LumenWorks.Framework.IO library (CSV reader): only the members this program uses.
using System;

namespace LumenWorks.Framework.IO.Csv
{
  public enum MissingFieldAction
  {
    ParseError = 0,
    ReplaceByEmpty = 1,
    ReplaceByNull = 2,
  }

  public enum ParseErrorAction
  {
    RaiseEvent = 0,
    AdvanceToNextLine = 1,
    ThrowException = 2,
  }

  /// <summary>
  /// All is UnquotedOnly | QuotedOnly, so testing either single flag also matches All.
  /// </summary>
  [Flags]
  public enum ValueTrimmingOptions
  {
    None = 0,
    UnquotedOnly = 1,
    QuotedOnly = 2,
    All = 3,
  }
}
