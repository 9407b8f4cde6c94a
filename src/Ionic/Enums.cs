/*
 * Comparison operators, logical conjunctions and time kinds. Each operator keeps its symbol in a
 * Description attribute, so text such as ">=" can be matched to a member through reflection.
 */
using System.ComponentModel;

namespace Ionic
{
  internal enum ComparisonOperator
  {
    [Description(">")]
    GreaterThan = 0,
    [Description(">=")]
    GreaterThanOrEqualTo = 1,
    [Description("<")]
    LesserThan = 2,
    [Description("<=")]
    LesserThanOrEqualTo = 3,
    [Description("=")]
    EqualTo = 4,
    [Description("!=")]
    NotEqualTo = 5,
  }

  internal enum LogicalConjunction
  {
    NONE = 0,
    AND = 1,
    OR = 2,
    XOR = 3,
  }

  internal enum WhichTime
  {
    atime = 0,
    mtime = 1,
    ctime = 2,
  }
}
