// This module defines logic for selecting files or entries for inclusion in
// a zip file, based on a variety of criteria.


using System;
using System.IO;
using System.Diagnostics;

namespace Ionic
{
    /// <summary>
    /// Base for criteria that test either a file path on disk or a zip entry, so every subclass
    /// must answer both forms.
    /// </summary>
    abstract internal class SelectionCriterion
    {
        internal abstract bool Evaluate(String filename);
        internal abstract bool Evaluate(Ionic.Zip.ZipEntry entry);

        /// <summary>
        /// Calls to this method are dropped at compile time unless SelectorTrace is defined where
        /// the call is made, so the empty body costs nothing in normal builds.
        /// </summary>
        [System.Diagnostics.Conditional("SelectorTrace")]
        protected static void CriterionTrace(string format, params object[] args)
        {
        }

        internal virtual bool Verbose
        {
            get;
            set;
        }
    }


    /// <summary>
    /// Matches by byte length: a file uses its length on disk and an entry uses its uncompressed
    /// size, compared with Size through Operator.
    /// </summary>
    internal class SizeCriterion : SelectionCriterion
    {
        internal ComparisonOperator Operator;
        internal Int64 Size;

        public override String ToString()
        {
            var sb = new System.Text.StringBuilder();
            // Produces "size ", then the operator's description, then a space and the number.
            sb.Append("size ").Append(EnumUtil.GetDescription(Operator)).Append(" ").Append(Size.ToString());
            return sb.ToString();
        }

        internal override bool Evaluate(String filename)
        {
            // FileInfo.Length throws for a missing file instead of returning false.
            FileInfo fi = new FileInfo(filename);
            return _Evaluate(fi.Length);
        }

        /// <summary>
        /// Length is always on the left and Size on the right. With GreaterThan and Size 1024, a
        /// 2000-byte length passes and a 1024-byte one fails. Any operator other than the six
        /// handled values throws ArgumentException.
        /// </summary>
        private bool _Evaluate(Int64 Length)
        {
            bool result = false;
            switch (Operator)
            {
                case ComparisonOperator.GreaterThanOrEqualTo:
                    result = Length >= Size;
                    break;
                case ComparisonOperator.GreaterThan:
                    result = Length > Size;
                    break;
                case ComparisonOperator.LesserThanOrEqualTo:
                    result = Length <= Size;
                    break;
                case ComparisonOperator.LesserThan:
                    result = Length < Size;
                    break;
                case ComparisonOperator.EqualTo:
                    result = (Length == Size);
                    break;
                case ComparisonOperator.NotEqualTo:
                    result = (Length != Size);
                    break;
                default:
                    throw new ArgumentException("Operator");
            }

            return result;
        }



        internal override bool Evaluate(Ionic.Zip.ZipEntry entry)
        {
            // Uses the uncompressed size, so an entry stored in 10 compressed bytes that expands
            // to 5000 bytes counts as 5000.
            return _Evaluate(entry.UncompressedSize);
        }


    }
}
