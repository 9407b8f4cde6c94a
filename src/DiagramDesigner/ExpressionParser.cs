/*
 * Two tokenizers over a StringBuilder copy of one line. Each Next call returns the next token and
 * remembers its place, Replace swaps that token for new text, and ToString gives the edited
 * buffer. The cursor pair SBInd and SBCount is the shared state. A Next call first moves SBInd
 * past the last token, so after Replace the scan resumes right after the inserted text and never
 * re-reads it. The required order is Reset, then alternating Next and Replace, then ToString.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace DiagramDesigner
{
    
   
    public class ExpressionParser
    {
        /// <summary>
        /// Stays null until Reset, so every other member needs Reset first.
        /// </summary>
        StringBuilder SB = null;
        /// <summary>
        /// SBInd is the start of the current token and SBCount its length; together they mark where
        /// the next scan begins.
        /// </summary>
        int SBInd = 0;
        int SBCount = 0;

        public override string ToString()
        {
            return SB.ToString();
        }
        /// <summary>
        /// Replaces every occurrence in the whole buffer without moving SBInd. A change of length
        /// before the cursor therefore shifts the text under it.
        /// </summary>
        internal void Replace(string v1, string v2)
        {
            SB.Replace(v1,v2);
        }
        /// <summary>
        /// Example: replacing token "$x" at SBInd 4 with "$clsA.x" leaves SBCount at 7, so the next
        /// call starts scanning at 11.
        /// </summary>
        internal void Replace(string expressionPS)
        {
            SB.Remove(SBInd, SBCount);
            SBCount = 0;//Addition Временное рашение
            SB.Insert(SBInd, expressionPS);
            SBCount = expressionPS.Length;//Addition Временное рашение
        }

        public void Reset(string fromExpression)
        {
            // A null input becomes an empty buffer, on which the Next methods return false.
            fromExpression = fromExpression ?? "";
            SB = new StringBuilder(fromExpression);
            SBInd = 0;
            SBCount = 0;
        }
        /// <summary>
        /// Works like NextVariable with three differences: parentheses and square brackets also
        /// count as token characters, # does not, and a backtick always skips the next character. A
        /// call such as Abs($x[1]) therefore comes back as one token.
        /// </summary>
        internal bool NextExpression(out string expression)
        { //NextExpression
            expression = null;
            try
            {
                SBInd += SBCount;//SBInd указывает на первый непросмотренный элемент
                SBCount = 0;
                int startPosition = SBInd;
                int endPosition = 0;
                bool isOneQoute = false;
                bool isTwoQoute = false;

                int i;
                for (i = startPosition; i < SB.Length; i++)
                {
                    char currentSym = SB[i];
                    if (currentSym == '`')
                    { i++; }
                    else
                    if (currentSym == '\'')
                    {
                        if (i + 1 < SB.Length)
                        {
                            char t = SB[i + 1];
                            if (t == '\'') { i++; continue; }
                        }
                        //Одиночная кавычка
                        if (!isOneQoute && !isTwoQoute)
                        {
                            isOneQoute = true;
                        }
                        else
                        if (isOneQoute) { isOneQoute = false; }
                    }
                    else
                    if (currentSym == '\"')
                    {
                        if (i + 1 < SB.Length)
                        {
                            char t = SB[i + 1];
                            if (t == '\"') { i++; continue; }
                        }

                        if (!isOneQoute && !isTwoQoute)
                        {
                            isTwoQoute = true;
                        }
                        else
                        if (isTwoQoute) { isTwoQoute = false; }
                    }
                    else //Обработка других символов
                    if (!char.IsLetterOrDigit(currentSym) && currentSym != '_' && currentSym != ':' && currentSym != '$' && currentSym != '(' && currentSym != ')' && currentSym != '[' && currentSym != ']')
                    {
                        //Это признак конца
                        if (!isOneQoute && !isTwoQoute)
                        {
                            endPosition = i;
                            // A separator at the token's start is skipped by moving the start past
                            // it, so runs of spaces or operators produce no empty tokens.
                            if (endPosition == startPosition)
                            {
                                startPosition = i + 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }//for
                // Reaching the end of the buffer makes the rest a token, even with a quote still
                // open.
                if (i == SB.Length)
                {
                    endPosition = SB.Length;
                }

                if (endPosition > startPosition)
                {
                    SBInd = startPosition;
                    SBCount = endPosition - startPosition;
                    expression = SB.ToString(SBInd, SBCount);
                    return true;
                }
                else return false;


                
            }
            catch
            {
                return false;
            }
        }//NextExpression


        /// <summary>
        /// Returns the next run of letters, digits, _, :, $ and # lying outside quotes. A quoted
        /// part joins the run it touches, so $a + "x y" yields $a and then "x y", which the caller
        /// skips because it does not start with $. Returns false when only separators remain, and
        /// the catch also returns false.
        /// </summary>
        internal bool NextVariable(out string expression)
        { //NextVariable
            expression = null;
            try
            {
                SBInd += SBCount;//SBInd указывает на первый непросмотренный элемент
                SBCount = 0;
                int startPosition = SBInd;
                int endPosition = 0;
                bool isOneQoute = false;
                bool isTwoQoute = false;

                int i;
                for (i = startPosition; i < SB.Length; i++)
                {
                    char currentSym = SB[i];
                    // A backtick followed by \ and " steps over both. Before \ alone nothing is
                    // skipped, and before anything else the next character is skipped, so `'
                    // cannot toggle a quote.
                    if (currentSym == '`')
                    {
                        //Мотай через экранированные кавычки
                        if(i + 1 < SB.Length)
                        {
                            char t = SB[i+1];
                            if(t == '\\')
                            {
                                if(i + 2 < SB.Length)
                                {
                                    char g = SB[i + 2];
                                    if (g == '\"')
                                    {
                                        i += 2;

                                    }
                                }
                            }
                            else  i++; 
                        }
                    }
                    else
                    if (currentSym == '\'')
                    {
                        // Two adjacent single quotes are stepped over as one escaped quote and do
                        // not toggle the state. A quote of the other kind inside a literal is left
                        // alone as well.
                        if (i + 1 < SB.Length)
                        {
                            char t = SB[i + 1];
                            if (t == '\'') { i++; continue; }
                        }
                        //Одиночная кавычка
                        if (!isOneQoute && !isTwoQoute)
                        {
                            isOneQoute = true;
                        }
                        else
                        if (isOneQoute) { isOneQoute = false; }
                    }
                    else
                    if (currentSym == '\"')
                    {
                        if (i + 1 < SB.Length)
                        {
                            char t = SB[i + 1];
                            if (t == '\"') { i++; continue; }
                        }

                        if (!isOneQoute && !isTwoQoute)
                        {
                            isTwoQoute = true;
                        }
                        else
                        if (isTwoQoute) { isTwoQoute = false; }
                    }
                    else //Обработка других символов
                    if (!char.IsLetterOrDigit(currentSym) && currentSym != '_' && currentSym != ':' && currentSym != '$' && currentSym != '#')
                    {
                        //Это признак конца
                        if (!isOneQoute && !isTwoQoute)
                        {
                            // A separator ends the token only outside quotes; inside them it
                            // belongs to the token.
                            endPosition = i;
                            if (endPosition == startPosition)
                            {
                                startPosition = i + 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }//for
                if (i == SB.Length)
                {
                    endPosition = SB.Length;
                }

                // Example: in "$a+$b" the first call returns $a at (0, 2). The next call starts at
                // 2, skips the +, and returns $b at (3, 2).
                if (endPosition > startPosition)
                {
                    SBInd = startPosition;
                    SBCount = endPosition - startPosition;
                    expression = SB.ToString(SBInd, SBCount);
                    return true;
                }
                else return false;



            }
            catch
            {
                return false;
            }
        }//NextVariable
       
    }




   
   
    /// <summary>
    /// Looks only inside double-quoted strings. Text outside them, single-quoted text included, is
    /// passed over. Inside them, tokens are split at any character other than letters, digits, _,
    /// :, $ and #.
    /// </summary>
    public class ExpressionParserTwoQuote
    {
        StringBuilder SB = null;
        int SBInd = 0;
        int SBCount = 0;

        public override string ToString()
        {
            return SB.ToString();
        }
        internal void Replace(string v1, string v2)
        {
            SB.Replace(v1, v2);
        }
        internal void Replace(string expressionPS)
        {
            SB.Remove(SBInd, SBCount);
            SBCount = 0;//Addition Временное рашение
            SB.Insert(SBInd, expressionPS);
            SBCount = expressionPS.Length;//Addition Временное рашение
        }

        public void Reset(string fromExpression)
        {
            fromExpression = fromExpression ?? "";
            SB = new StringBuilder(fromExpression);
            SBInd = 0;
            SBCount = 0;
            IsOneQuote = false;
            IsTwoQuote = false;
        }

        /// <summary>
        /// The quote state lives in fields rather than locals because a token can end in the middle
        /// of a string. The next call must still know it is inside one; Reset clears the state.
        /// </summary>
        private bool IsOneQuote = false;
        private bool IsTwoQuote = false;
        /// <summary>
        /// Берет переменные уровня $"value"
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        internal bool Next(out string expression)
        { //Next
            expression = null;
            try
            {
                SBInd += SBCount;//SBInd указывает на первый непросмотренный элемент
                SBCount = 0;
                int startPosition = SBInd;
                int endPosition = 0;

                for (int i = startPosition; i < SB.Length; i++)
                {
                    char currentSym = SB[i];
                    if (currentSym == '`')
                    {
                        // Skipping the escaped character means a `" neither opens nor closes a
                        // string.
                        i++;
                        //Мотай к следующему символу 
                    }
                    else
                    if (currentSym == '\'')
                    {
                        if (i + 1 < SB.Length)
                        {
                            char t = SB[i + 1];
                            if (t == '\'') { i++; continue; }
                        }
                        //Одиночная кавычка
                        if ( !IsOneQuote && !IsTwoQuote)
                        {
                            IsOneQuote = true;
                        }
                        else
                        if (IsOneQuote) { IsOneQuote = false; }
                    }
                    else
                    if (currentSym == '\"')
                    {
                        if (i + 1 < SB.Length)
                        {
                            char t = SB[i + 1];
                            if (t == '\"') { i++; continue; }
                        }

                        if ( !IsOneQuote && !IsTwoQuote)
                        {
                            IsTwoQuote = true;
                            // The token starts at the opening quote itself; the trimming below
                            // removes it.
                            startPosition = i;
                        }
                        else
                        if (IsTwoQuote) {
                            // A token ending here keeps the state; the next call starts at this quote and clears it.
                            if (i > startPosition) { endPosition = i; break; }
                            IsTwoQuote = false;
                        }
                    }
                    else //Обработка других символов
                    if (!char.IsLetterOrDigit(currentSym) && currentSym != '_' && currentSym != ':' && currentSym != '$' && currentSym != '#')
                    {
                        // Outside a double-quoted string separators are ignored, so no token is
                        // produced there.
                        if (IsTwoQuote)
                        {
                            endPosition = i;
                            if (endPosition == startPosition)
                            {
                                startPosition = i + 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }//for
              

                // If the loop reaches the end of the buffer with no separator or closing quote,
                // endPosition stays 0 and no token is returned.
                if (endPosition > startPosition)
                {
                    SBInd = startPosition;
                    SBCount = endPosition - startPosition;
                    expression = SB.ToString(SBInd, SBCount);
                    //Иногда забирает кавычки
                    int start = 0;
                    for (int i = 0; i < expression.Length; i++)
                    {
                        if (expression[i] != '\"') break;
                        else start++;
                    }
                    int end = expression.Length - 1;
                    for (int i = expression.Length - 1; i >= 0; i--)
                    {
                        if (expression[i] != '\"') break;
                        else end--;
                    }

                    // Trimming happens only when at least two characters would remain, so a token
                    // such as "a is returned as found.
                    if (( start != 0 && end >start) || (end != expression.Length-1 && end > start))
                    {
                        startPosition += start;
                        endPosition -= expression.Length - 1 - end;
                        SBInd = startPosition;
                        SBCount = endPosition - startPosition;
                        expression = SB.ToString(SBInd, SBCount);
                    }


                    return true;
                }
                else return false;



            }
            catch
            {
                // Any exception ends the scan as if no token were left.
                return false;
            }
        }//Next


      

    }//Class
}
