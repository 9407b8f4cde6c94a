/*
 * Splits an expression into runs outside quotes and runs inside single or double quotes. Only the
 * outside runs pass through ClassExpressionConsts.Processed; quoted text, quotes included, is
 * copied unchanged. Processed creates that helper on first use, so it has to be the entry point.
 * If RefactoringExpression is called first, it finds the field null and its catch returns the
 * input as given.
 */
namespace DiagramDesigner
{
    public class ClassRefactoringExpression100
    {
        ClassExpressionConsts ExpressionConsts = null;

        internal string Processed(string value)
        {
            if(ExpressionConsts == null) ExpressionConsts = new ClassExpressionConsts();
            value = RefactoringExpression(value);
            return value;
        }

        /// <summary>
        /// Each quote kind toggles its own counter between 0 and 1; a quote of the other kind
        /// inside a literal is copied as literal text.
        /// </summary>
        public string RefactoringExpression(string value)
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
                            // An opening quote flushes the text collected so far. A closing quote
                            // needs no flush because pText stays empty inside a literal. Example:
                            // a == "x" b gives Processed("a == "), then "x" copied with its
                            // quotes, then Processed(" b") at the end.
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
                        // If a quote is still open at the end, everything after it is copied
                        // unprocessed.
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
