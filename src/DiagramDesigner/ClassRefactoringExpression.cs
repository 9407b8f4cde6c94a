/*
 * Rewrites an expression written with word and symbol operators and bare math calls into
 * PowerShell-style syntax. It walks a fixed table of search and replace items in order and
 * replaces each case-insensitive match that passes that item's boundary checks. Each item keeps
 * the position of its latest replacement in Start. ConvertStart uses those positions to shift a
 * position by the length each replacement added, and Reset clears them. The expected call order is
 * Reset, then Refactoring, then ConvertStart.
 */
using System;
using System.Collections.Generic;

namespace DiagramDesigner
{
    public class ClassRefactoringExpression
    {
        /// <summary>
        /// The constructor builds this table once. Refactoring applies the items in list order, so
        /// earlier entries have already been replaced before later ones scan the string.
        /// </summary>
        private List<ExpressionConstItem> ExpressionConsts = new List<ExpressionConstItem>();
        public ClassRefactoringExpression()
        {
            Initialize();
        }
        /// <summary>
        /// Moves a position back by the growth of every item whose last recorded replacement lies
        /// before it. Example: in "a AND b", "AND" at 2 became " -and ", which is 3 chars longer,
        /// so a start of 10 returns 7. Start holds only the latest match of an item, so an item
        /// replaced several times is subtracted once.
        /// </summary>
        public int ConvertStart(int start)
        {
            foreach (var sym in ExpressionConsts)
            {
                // -1 means the item made no replacement since construction or the last Reset.
                if (sym.Start == -1)
                {
                    continue;
                }
                else if (sym.Start < start)
                {
                    start -= (sym.Replace.Length - sym.Source.Length);
                }
            }
            return start;
        }
        /// <summary>
        /// Refactoring sets Start only on items that match and leaves the others at their old
        /// values. If ConvertStart will be used, this must run before each new Refactoring call.
        /// </summary>
        public void Reset()
        {
            foreach (var sym in ExpressionConsts)
            {
                sym.Start = -1;
            }
        }
        /// <summary>
        /// Scans the string once per item, left to right. After a replacement the search resumes
        /// after the inserted text, so the same item never searches its own output. Matching
        /// ignores case, so "and", "And" and "AND" all become " -and ".
        /// </summary>
        public string Refactoring(string value)
        {
            if(ExpressionConsts == null || ExpressionConsts.Count == 0) return value;
            foreach (var sym in ExpressionConsts)
            {
                int startIndex = 0;
                while (startIndex < value.Length)
                {
                    int ind = value.IndexOf(sym.Source, startIndex, StringComparison.InvariantCultureIgnoreCase);
                    if (ind == -1)
                    {
                        break;
                    }
                    // ParentSym '#' turns this check off. Otherwise a match right after ParentSym
                    // is left alone. This keeps text that was already rewritten, such as " -not "
                    // or "[Math]::Abs(", from being rewritten again when the method runs on its
                    // own output.
                    if (sym.ParentSym != '#')
                    {
                        if (ind > 0)
                        {
                            if (value[ind - 1] == sym.ParentSym)
                            {
                                //Все правильно ничего не меняем
                                startIndex = ind + sym.Source.Length;
                                continue;
                            }
                        }
                    }

                    // Whole-word check on the left: a match preceded by a letter, digit, $, _, :
                    // or . is part of a longer name and is skipped. Example: in "a XOR b" the OR
                    // pass finds "OR" after 'X' and moves on, leaving XOR for its own later item.
                    if (sym.CheckFirstSym)
                    {
                        if (ind > 0)
                        {
                            var s = value[ind - 1];
                            if(char.IsLetterOrDigit(s) || s == '$' || s == '_' ||s == ':' || s == '.')
                            {
                                startIndex = ind + sym.Source.Length;
                                continue;
                            }
                        }
                    }
                    // The same test on the right, so "ANDY" or "NOTE" is not rewritten. Math items
                    // turn it off because their Source ends with "(".
                    if (sym.CheckLastSym)
                    {
                        if (ind + sym.Source.Length < value.Length)
                        {
                            var s = value[ind + sym.Source.Length];
                            if (char.IsLetterOrDigit(s) || s == '$' || s == '_' || s == ':' || s == '.')
                            {
                                startIndex = ind + sym.Source.Length;
                                continue;
                            }
                        }
                    }

                    // Records the match position in the string as it is before this replacement;
                    // later items may still shift it.
                    sym.Start = ind;
                    //Необходима замена
                    value = value.Remove(ind, sym.Source.Length);
                    // Replacements pad operators with spaces. "a==b" becomes "a -eq b", and "a AND
                    // b" becomes "a  -and  b" with doubled spaces.
                    value = value.Insert(ind, sym.Replace);
                    startIndex = ind + sym.Replace.Length;
                }
            }
            return value;
        }
        /// <summary>
        /// Order matters: longer items come before their prefixes, so "&gt;=" is replaced before
        /// "&gt;" and "NOT LIKE" before "LIKE" and "NOT". In the other order "&gt;=" would end up
        /// as " -gt =". After "NOT LIKE" becomes " -notlike ", the LIKE pass sees "like" after 't'
        /// and the NOT pass sees "not" after '-', so neither touches it.
        /// </summary>
        private void Initialize()
        {
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "AND", Replace = " -and ",   ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "OR", Replace = " -or ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "XOR", Replace = " -xor ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            //Сравнительные операторы
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "==", Replace = " -eq ", ParentSym = '#' });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "!=", Replace = " -ne ", ParentSym = '#' });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "<>", Replace = " -ne ", ParentSym = '#' });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = ">=", Replace = " -ge ", ParentSym = '#' });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "<=", Replace = " -le ", ParentSym = '#' });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = ">", Replace = " -gt ", ParentSym = '#' });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "<", Replace = " -lt ", ParentSym = '#' });
            //Наборы функций
            //1. Операторы
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "NOT LIKE", Replace = " -notlike ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "LIKE", Replace = " -like ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "NOT MATCH", Replace = " -notmatch ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "MATCH", Replace = " -match ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "NOT CONTAINS", Replace = " -notcontains ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "CONTAINS", Replace = " -contains ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "NOT IN", Replace = " -notin ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "NOT", Replace = " -not ", ParentSym = '-', CheckFirstSym = true, CheckLastSym = true });

            //2.Класс Math
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Abs(", Replace = "[Math]::Abs(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            // For the Math items, ParentSym ':' keeps "Abs(" inside "[Math]::Abs(" from being
            // wrapped twice. CheckFirstSym keeps "Sin(" inside "Asin(" from matching, and the
            // trailing "(" stops "Atan(" from matching inside "Atan2(" and "Cos(" inside "Cosh(".
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Acos(", Replace = "[Math]::Acos(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Asin(", Replace = "[Math]::Asin(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Atan(", Replace = "[Math]::Atan(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Atan2(", Replace = "[Math]::Atan2(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "BigMul(", Replace = "[Math]::BigMul(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Ceiling(", Replace = "[Math]::Ceiling(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Cos(", Replace = "[Math]::Cos(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Cosh(", Replace = "[Math]::Cosh(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "DivRem(", Replace = "[Math]::DivRem(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Exp(", Replace = "[Math]::Exp(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Floor(", Replace = "[Math]::Floor(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "IEEERemainder(", Replace = "[Math]::IEEERemainder(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Log(", Replace = "[Math]::Log(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Log10(", Replace = "[Math]::Log10(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Max(", Replace = "[Math]::Max(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Min(", Replace = "[Math]::Min(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Pow(", Replace = "[Math]::Pow(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Round(", Replace = "[Math]::Round(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Sign(", Replace = "[Math]::Sign(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Sin(", Replace = "[Math]::Sin(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Sinh(", Replace = "[Math]::Sinh(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Sqrt(", Replace = "[Math]::Sqrt(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Tan(", Replace = "[Math]::Tan(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Tanh(", Replace = "[Math]::Tanh(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
            ExpressionConsts.Add(new ExpressionConstItem() { Source = "Truncate(", Replace = "[Math]::Truncate(", ParentSym = ':', CheckFirstSym = true, CheckLastSym = false });
        }
        /// <summary>
        /// One table row. Source is matched ignoring case and Replace is inserted in its place.
        /// ParentSym is the character that marks a match as already rewritten, with '#' meaning
        /// none. The two flags enable the left and right whole-word checks, and Start is the last
        /// replacement position or -1.
        /// </summary>
        public class ExpressionConstItem
        {
            public string Source = "";
            public string Replace = "";
            public char ParentSym = ' ';
            public bool CheckFirstSym = false;
            public bool CheckLastSym = false;
            public int Start = -1;
        }
    }
}
