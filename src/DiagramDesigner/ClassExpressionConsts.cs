/*
 * Rewrites an expression into PowerShell-style syntax by applying an ordered table of literal
 * substitutions. Word operators such as AND or LIKE become dash operators, comparison symbols
 * become -eq, -ne and so on, and bare math calls gain a [Math]:: prefix. The constructor fills the
 * table once. Processed then runs the entries over the string in table order, each working on the
 * output of those before it. Matching ignores case, and per-entry flags say which neighbouring
 * characters veto a match, so identifiers and already converted text are left alone.
 */
using System;
using System.Collections.Generic;
using Models = DiagramDesigner.Models;

namespace DiagramDesigner
{
	public class ClassExpressionConsts
	{
		/// <summary>
		/// Substitution table. Its order matters, because each entry is applied to the result of
		/// all earlier ones.
		/// </summary>
		private List<ExpressionConstItem> ExpressionConsts = new List<ExpressionConstItem>();

		public ClassExpressionConsts()
		{
			InitializeExpressionConsts();
		}

		/// <summary>
		/// Applies each entry in turn, scanning left to right for case-insensitive occurrences of
		/// Source and replacing those that no neighbouring character vetoes. Example: "a and b"
		/// becomes "a  -and  b", since "and" has a space on each side. "band" stays because 'b'
		/// precedes the match, and "x -and y" stays because '-' is the entry's ParentSym.
		/// </summary>
		public string Processed(string value)
		{
			if (ExpressionConsts == null)
				return value;
			if (ExpressionConsts.Count == 0)
				return value;

			foreach (ExpressionConstItem item in ExpressionConsts)
			{
				// Scan position for this entry, restarted at 0 for every entry.
				int index = 0;
				while (index < value.Length)
				{
					int pos = value.IndexOf(item.Source, index, StringComparison.InvariantCultureIgnoreCase);
					if (pos == -1)
						break;


					// '#' marks entries without a parent check. For the others, a match directly
					// after ParentSym counts as already converted and is skipped, e.g. "and" in
					// "-and" or "Abs(" in "[Math]::Abs(".
					if (item.ParentSym != '#')
						if (pos > 0)
							if (value[pos - 1] == item.ParentSym)
							{
								index = pos + item.Source.Length;
								continue;
							}

					// Rejects a match that directly follows a letter, digit, '$', '_', ':' or '.',
					// so "Cos(" inside "Acos(" and "OR" inside "XOR" are not touched.
					if (item.CheckFirstSym)
					{
						if (pos > 0)
						{
							char sym = value[pos - 1];
							if (
								sym == '$' || sym == '_' || sym == ':' ||
								char.IsLetterOrDigit(sym) || sym == '.'
								)
							{
								index = pos + item.Source.Length;
								continue;
							}
						}
					}

					// Same test on the character right after the match. A match that ends the
					// string has no such character and passes.
					if (item.CheckLastSym)
					{
						if (pos + item.Source.Length < value.Length)
						{
							char sym = value[pos + item.Source.Length];
							if (
								sym == '$' || sym == '_' || sym == ':' ||
								char.IsLetterOrDigit(sym) || sym == '.'
								)
							{
								index = pos + item.Source.Length;
								continue;
							}
						}
					}

					// Replaces in place, then resumes after the inserted text so the replacement
					// is never rescanned. For example, " -and " contains "and" but is not
					// converted again.
					value = value.Remove(pos, item.Source.Length);
					value = value.Insert(pos, item.Replace);
					index = pos + item.Replace.Length;
				}
			}

			return value;
		}

		/// <summary>
		/// Longer forms precede their parts. "NOT LIKE" becomes " -notlike " before "LIKE" and
		/// "NOT" run; in that result "like" follows 't' and "not" follows '-', so both are skipped.
		/// Reversed, "NOT" would split the pair into " -not " and " -like ". Likewise "&lt;=",
		/// "&gt;=" and "&lt;&gt;" precede "&lt;" and "&gt;".
		/// </summary>
		private void InitializeExpressionConsts()
		{
			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "AND",
				Replace = " -and ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "OR",
				Replace = " -or ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "XOR",
				Replace = " -xor ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});



			// Symbol operators use ParentSym '#' and no neighbour checks, so every occurrence is
			// replaced whatever surrounds it; "a==b" becomes "a -eq b".
			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "==",
				Replace = " -eq ",
				ParentSym = '#',
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "!=",
				Replace = " -ne ",
				ParentSym = '#',
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "<>",
				Replace = " -ne ",
				ParentSym = '#',
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = ">=",
				Replace = " -ge ",
				ParentSym = '#',
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "<=",
				Replace = " -le ",
				ParentSym = '#',
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = ">",
				Replace = " -gt ",
				ParentSym = '#',
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "<",
				Replace = " -lt ",
				ParentSym = '#',
			});



			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "NOT LIKE",
				Replace = " -notlike ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "LIKE",
				Replace = " -like ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});



			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "NOT MATCH",
				Replace = " -notmatch ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "MATCH",
				Replace = " -match ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});



			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "NOT CONTAINS",
				Replace = " -notcontains ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "CONTAINS",
				Replace = " -contains ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "NOT IN",
				Replace = " -notin ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});



			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "NOT",
				Replace = " -not ",
				ParentSym = '-',
				CheckFirstSym = true,
				CheckLastSym = true,
			});





			// Math entries end in '(' and need no trailing check. ParentSym ':' keeps "Abs("
			// inside "[Math]::Abs(" from being prefixed twice, and the leading check leaves
			// "fabs(" or "x.Abs(" intact. "Atan(" cannot match inside "Atan2(" because '(' must
			// follow directly.
			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Abs(",
				Replace = "[Math]::Abs(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Acos(",
				Replace = "[Math]::Acos(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Asin(",
				Replace = "[Math]::Asin(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Atan(",
				Replace = "[Math]::Atan(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Atan2(",
				Replace = "[Math]::Atan2(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "BigMul(",
				Replace = "[Math]::BigMul(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Ceiling(",
				Replace = "[Math]::Ceiling(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Cos(",
				Replace = "[Math]::Cos(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Cosh(",
				Replace = "[Math]::Cosh(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "DivRem(",
				Replace = "[Math]::DivRem(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Exp(",
				Replace = "[Math]::Exp(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Floor(",
				Replace = "[Math]::Floor(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "IEEERemainder(",
				Replace = "[Math]::IEEERemainder(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Log(",
				Replace = "[Math]::Log(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Log10(",
				Replace = "[Math]::Log10(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Max(",
				Replace = "[Math]::Max(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Min(",
				Replace = "[Math]::Min(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Pow(",
				Replace = "[Math]::Pow(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Round(",
				Replace = "[Math]::Round(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Sign(",
				Replace = "[Math]::Sign(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Sin(",
				Replace = "[Math]::Sin(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Sinh(",
				Replace = "[Math]::Sinh(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Sqrt(",
				Replace = "[Math]::Sqrt(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Tan(",
				Replace = "[Math]::Tan(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Tanh(",
				Replace = "[Math]::Tanh(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});

			ExpressionConsts.Add(new ExpressionConstItem()
			{
				Source = "Truncate(",
				Replace = "[Math]::Truncate(",
				ParentSym = ':',
				CheckFirstSym = true,
				CheckLastSym = false,
			});
		}

		/// <summary>
		/// One substitution rule. Source is matched ignoring case, and Replace is inserted as is.
		/// ParentSym is a character that, directly before a match, makes the entry skip it; '#'
		/// turns that check off. CheckFirstSym and CheckLastSym veto matches touching a letter,
		/// digit, '$', '_', ':' or '.' on that side.
		/// </summary>
		public class ExpressionConstItem
		{
			public string Source = "";
			public string Replace = "";
			public char ParentSym = ' ';
			public bool CheckFirstSym = false;
			public bool CheckLastSym = false;

			public ExpressionConstItem()
			{ }
		}
	}
}
