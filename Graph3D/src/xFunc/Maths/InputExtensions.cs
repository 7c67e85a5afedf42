/*
 * Tracks a single editing cursor over expression trees in static state: a cursor offset and a
 * previous offset per node, kept in two dictionaries, one focused node, and a screen caret
 * position. Focus descends from a composite node to a TextExpression, Variable or Number, picking
 * the first or last slot by direction, while FocusParent climbs to the nearest enclosing
 * TextExpression. CursorLeft and CursorRight read the focused node and either shift its offset or,
 * at its edge, move focus to the neighbouring slot in an order set per construct type, or leave
 * the construct and adjust the enclosing text. Validate walks the tree, parses text nodes with one
 * shared Parser and stores the result on the nodes it visits. The remaining members are type
 * tests, casts and tree lookups that these paths rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Statistical;
using xFunc.Maths.Extensions;

namespace xFunc.Maths
{
	/// <summary>
	/// All members are static, so one focused node and one pair of offset tables serve all
	/// expression trees in the process, and ResetIndices clears offsets for all of them at once.
	/// </summary>
	public static class InputExtensions
	{
		/// <summary>
		/// Screen position of the caret, written only by SetCursorPos and read back by the two
		/// getters; the tree navigation below neither reads nor updates it.
		/// </summary>
		private static int CursorPosX;

		private static int CursorPosY;

		/// <summary>
		/// One parser instance serves every Validate call on any text node.
		/// </summary>
		private static Parser testParser = new Parser();

		/// <summary>
		/// Cursor offset inside each node. A node with no entry reads as offset 0 through
		/// GetCursorIndex, so new nodes start at their left edge without being added here.
		/// </summary>
		private static Dictionary<IExpression, int> cursorIndexes;

		/// <summary>
		/// Offset a node held before its last accepted SetCursorIndex, or a value written directly
		/// by SetLastIndex. A missing entry reads as -1. IsIndexFromLeft and IsIndexFromRight
		/// compare this value with the current offset to tell which way the cursor arrived.
		/// </summary>
		private static Dictionary<IExpression, int> lastIndexes;

		/// <summary>
		/// The one node that cursor moves act on. Focus stores only TextExpression, Variable or
		/// Number nodes here, and FocusParent only TextExpression ones, so a composite node is
		/// never focused directly.
		/// </summary>
		private static IExpression focusedExpression;

		/// <summary>
		/// Raised only by SetCursorPos, with a null sender because the class is static; changes to
		/// a node's offset do not raise it.
		/// </summary>
		public static event EventHandler CursorIndexChanged;

		static InputExtensions()
		{
			lastIndexes = new Dictionary<IExpression, int>();
			cursorIndexes = new Dictionary<IExpression, int>();
		}

		/// <summary>
		/// Drops both stored offsets for one node, so it reads again as offset 0 with last index
		/// -1; focus is left as it is.
		/// </summary>
		public static void Reset(this IExpression exp)
		{
			lastIndexes.Remove(exp);
			cursorIndexes.Remove(exp);
		}

		/// <summary>
		/// Clears the offsets of every node but keeps focusedExpression, so the focused node
		/// afterwards reads as offset 0.
		/// </summary>
		public static void ResetIndices()
		{
			lastIndexes?.Clear();
			cursorIndexes?.Clear();
		}

		/// <summary>
		/// Also true for a node that never had an offset stored, since the lookup defaults to 0.
		/// </summary>
		public static bool IsFirstIndex(this IExpression exp)
		{
			return exp.GetCursorIndex() == 0;
		}

		/// <summary>
		/// Only Variable, Number and TextExpression can report the end position. A Variable counts
		/// as one character, so offset 1 is its end, and a Number ends after its digits. Any other
		/// node type always returns false here, so CursorRight keeps incrementing its offset
		/// instead of leaving it.
		/// </summary>
		public static bool IsLastIndex(this IExpression exp)
		{
			if (exp is Variable && exp.GetCursorIndex() == 1)
			{
				return true;
			}
			if (exp is Number && exp.GetCursorIndex() == ((Number)exp).GetLength())
			{
				return true;
			}
			if (exp is TextExpression && ((TextExpression)exp).Text.Length == exp.GetCursorIndex())
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Ignores a negative offset and, for a TextExpression, any offset past its text length; a
		/// rejected call changes nothing. Other node types have no upper bound here. On success the
		/// old offset is saved as the last index first: moving from 3 to 4 leaves last 3 and cursor
		/// 4, so IsIndexFromLeft then reports true.
		/// </summary>
		public static void SetCursorIndex(this IExpression exp, int index)
		{
			TextExpression textExpression = exp as TextExpression;
			if (index >= 0 && (textExpression == null || index <= textExpression.Text.Length))
			{
				int cursorIndex = exp.GetCursorIndex();
				exp.SetLastIndex(cursorIndex);
				cursorIndexes[exp] = index;
			}
		}

		public static void IncrementIndex(this IExpression exp)
		{
			// The checked addition throws OverflowException at int.MaxValue; at the end of a text
			// node, the bound in SetCursorIndex drops the step instead.
			exp.SetCursorIndex(checked(exp.GetCursorIndex() + 1));
		}

		public static void DecrementIndex(this IExpression exp)
		{
			// At offset 0 the result -1 is rejected by SetCursorIndex, so both the offset and the
			// last index stay unchanged.
			exp.SetCursorIndex(exp.GetCursorIndex() - 1);
		}

		/// <summary>
		/// False whenever the parent is not a BinaryExpression, including a null parent, so it can
		/// be called on a root node.
		/// </summary>
		public static bool IsLeftNode(this IExpression exp)
		{
			if (exp.Parent is BinaryExpression)
			{
				return ((BinaryExpression)exp.Parent).Left == exp;
			}
			return false;
		}

		/// <summary>
		/// Mirror of IsLeftNode for the Right operand; both are false for a node that is neither
		/// operand.
		/// </summary>
		public static bool IsRightNode(this IExpression exp)
		{
			if (exp.Parent is BinaryExpression)
			{
				return ((BinaryExpression)exp.Parent).Right == exp;
			}
			return false;
		}

		/// <summary>
		/// Counts the characters of the value truncated to int; IsLastIndex uses this count as the
		/// Number's end offset. 42.7 becomes 42 and gives 2, -5 gives 2 because the minus sign
		/// counts, and 0.5 gives 1. NaN gives 0, while infinities and values outside the int range
		/// make the checked cast throw OverflowException.
		/// </summary>
		public static int GetLength(this Number number)
		{
			if (number == null)
			{
				throw new ArgumentNullException();
			}
			if (double.IsNaN(number.Value))
			{
				return 0;
			}
			return checked((int)number.Value).ToString().Length;
		}

		/// <summary>
		/// Moves the cursor one step left. Inside a node it only lowers the offset. At offset 0 the
		/// parent's type picks the previous slot, entered from its right end, or the cursor leaves
		/// the construct for the nearest enclosing TextExpression. Nothing happens when no node is
		/// focused, and a node without a parent falls through every type test to the final branch.
		/// </summary>
		public static void CursorLeft()
		{
			IExpression focusedExpression = GetFocusedExpression();
			if (focusedExpression != null)
			{
				int cursorIndex = focusedExpression.GetCursorIndex();
				if (cursorIndex > 0)
				{
					// After the step, a text node hands focus to the node its CurrentExpression
					// returns, entered from its right end with offsets kept; when that is null,
					// the text keeps focus at the lowered offset.
					focusedExpression.DecrementIndex();
					if (focusedExpression is TextExpression textExpression)
					{
						IExpression currentExpression = textExpression.CurrentExpression;
						if (currentExpression != null)
						{
							currentExpression.Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
					}
				}
				else if (cursorIndex == 0)
				{
					// Leftward order inside a Sum: Arguments[0] goes to Arguments[2], Arguments[2]
					// to Arguments[1], Arguments[1] to Arguments[4], and the Variable leaves the
					// Sum. A node matching none of these does nothing.
					if (focusedExpression.Parent.IsSum())
					{
						Sum sum = focusedExpression.Parent.AsSum();
						if (focusedExpression == sum.Variable)
						{
							// Leaving a construct: FocusParent focuses the nearest TextExpression
							// ancestor, which keeps its offset while its last index is set one
							// below it. For example, offset 5 gives last 4, so IsIndexFromLeft is
							// true for it. With no such ancestor, focus does not move and this
							// adjustment lands on the current node.
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
							return;
						}
						if (focusedExpression == sum.Arguments[1])
						{
							sum.Arguments[4].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == sum.Arguments[2])
						{
							sum.Arguments[1].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == sum.Arguments[0])
						{
							sum.Arguments[2].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
					}
					else if (focusedExpression.Parent.IsProduct())
					{
						// Product uses the same leftward order as Sum.
						Product product = focusedExpression.Parent.AsProduct();
						if (focusedExpression == product.Variable)
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
							return;
						}
						if (focusedExpression == product.Arguments[1])
						{
							product.Arguments[4].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == product.Arguments[2])
						{
							product.Arguments[1].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == product.Arguments[0])
						{
							product.Arguments[2].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
					}
					else if (focusedExpression.Parent.IsIntegral())
					{
						// Leftward integral order: Variable to Body, Body to Right, Right to Left,
						// and Left leaves the integral.
						DefiniteIntegral definiteIntegral = focusedExpression.Parent.AsDefiniteIntegral();
						if (focusedExpression == definiteIntegral.Left)
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
							return;
						}
						if (focusedExpression == definiteIntegral.Right)
						{
							definiteIntegral.Left.Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == definiteIntegral.Body)
						{
							definiteIntegral.Right.Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == definiteIntegral.Variable)
						{
							definiteIntegral.Body.Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
					}
					else if (focusedExpression.Parent.IsDerivative())
					{
						Derivative derivative = focusedExpression.Parent.AsDerivative();
						if (focusedExpression == derivative.Variable)
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
							return;
						}
						// Unlike the other backward moves, the Variable is focused with
						// indexFromLeft true, so a TextExpression in that slot keeps its current
						// offset instead of jumping to its end.
						if (focusedExpression == derivative.Expression)
						{
							derivative.Variable.Focus(indexFromLeft: true, resetCursorIndex: false);
							return;
						}
					}
					else if (focusedExpression.Parent is NDerivative nDerivative)
					{
						// NDerivative leftward: Expression to Variable, Variable to Number, Number
						// leaves. These targets are also entered with indexFromLeft true.
						if (focusedExpression == nDerivative.Variable)
						{
							nDerivative.Number.Focus(indexFromLeft: true, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == nDerivative.Expression)
						{
							nDerivative.Variable.Focus(indexFromLeft: true, resetCursorIndex: false);
							return;
						}
						if (focusedExpression == nDerivative.Number)
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
							return;
						}
					}
					else if (focusedExpression.Parent is Vector vector)
					{
						// A cell in a Vector goes to the previous element. A Vector that is a
						// Matrix row is tested before the IsMatrix branch below, so cells whose
						// parent is a row are handled here.
						int elementIndex = vector.GetIndexOfExpression(focusedExpression);
						if (elementIndex > 0)
						{
							IExpression previous = vector.Arguments[elementIndex - 1];
							if (previous != null)
							{
								previous.Focus(indexFromLeft: false, resetCursorIndex: false);
							}
							return;
						}
						// At the first element of a matrix row, the move crosses rows. From row 2,
						// the matrix's last index is set to 2 and row 1 is focused from its right
						// end, that is, its last cell. From row 0 the cursor leaves the matrix.
						if (vector.Parent is Matrix matrix)
						{
							int rowIndex = matrix.GetIndexOfExpression(vector);
							if (rowIndex > 0)
							{
								matrix.SetLastIndex(rowIndex);
								IExpression previousRow = matrix.Arguments[rowIndex - 1];
								if (previousRow != null)
								{
									previousRow.Focus(indexFromLeft: false, resetCursorIndex: false);
								}
								return;
							}
							focusedExpression.FocusParent();
							IExpression textAroundMatrix = GetFocusedExpression();
							textAroundMatrix.SetLastIndex(textAroundMatrix.GetCursorIndex() - 1);
							return;
						}
						vector.FocusParent();
						IExpression enclosingText = GetFocusedExpression();
						enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
					}
					else if (focusedExpression.Parent.IsMatrix())
					{
						// Reached only when the parent is the Matrix itself. Column 2 of row 1
						// moves to column 1, column 0 of row 1 moves to the last column of row 0,
						// and cell (0, 0) leaves. GetCell takes the column first.
						DifferentParametersExpression differentParametersExpression = focusedExpression.Parent.AsDifferentParameters();
						int rowIndex = focusedExpression.GetRowIndex();
						int columnIndex = focusedExpression.GetColumnIndex();
						if (columnIndex > 0)
						{
							Matrix matrix = differentParametersExpression.AsMatrix();
							matrix.GetCell(columnIndex - 1, rowIndex).Focus(indexFromLeft: false, resetCursorIndex: false);
						}
						else if (rowIndex > 0)
						{
							if (differentParametersExpression.IsMatrix())
							{
								Matrix matrix = differentParametersExpression.AsMatrix();
								matrix.GetCell(matrix.GetColumnSize() - 1, rowIndex - 1).Focus(indexFromLeft: false, resetCursorIndex: false);
							}
						}
						else
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
						}
					}
					else if (focusedExpression.Parent is DifferentParametersExpression differentParametersExpression)
					{
						// Any other multi-argument node steps to the previous argument by
						// position. A null previous argument leaves focus where it is, and the
						// first argument leaves the node.
						int index = differentParametersExpression.GetIndexOfExpression(focusedExpression);
						if (index > 0)
						{
							IExpression previous = differentParametersExpression.Arguments[index - 1];
							if (previous != null)
							{
								previous.Focus(indexFromLeft: false, resetCursorIndex: false);
							}
						}
						else
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
						}
					}
					else if (focusedExpression.Parent is Root)
					{
						// For a Root the Left operand is preceded by the Right one, matching
						// Focus, which enters a Root through Right when coming from the left; from
						// Right the cursor leaves.
						if (focusedExpression.IsLeftNode())
						{
							((BinaryExpression)focusedExpression.Parent).Right.Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						focusedExpression.FocusParent();
						IExpression enclosingText = GetFocusedExpression();
						enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
					}
					else if (focusedExpression.Parent is Condition condition)
					{
						// The cast requires a Condition's parent to be a MultiCondition. The
						// cursor tries the previous argument of this condition, then the last
						// argument of the previous condition, and only then leaves.
						MultiCondition multiCondition = (MultiCondition)condition.Parent;
						IExpression[] arguments = condition.Arguments;
						int argumentIndex = -1;
						for (int i = 0; i < arguments.Length; i++)
						{
							IExpression argument = arguments[i];
							if (argument == focusedExpression)
							{
								argumentIndex = i;
								break;
							}
						}
						if (argumentIndex > 0)
						{
							condition.Arguments[argumentIndex - 1].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						int conditionIndex = multiCondition.Arguments.ToList().IndexOf(condition);
						if (conditionIndex > 0)
						{
							multiCondition.Arguments[conditionIndex - 1].Focus(indexFromLeft: false, resetCursorIndex: false);
							return;
						}
						focusedExpression.FocusParent();
						IExpression enclosingText = GetFocusedExpression();
						enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
					}
					else if (focusedExpression.Parent is MultiCondition)
					{
						Console.WriteLine();
					}
					else if (focusedExpression.Parent is Solve solve)
					{
						// Solve leftward: Variable to Argument, and Argument leaves.
						if (focusedExpression == solve.Argument)
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
						}
						else if (focusedExpression == solve.Variable)
						{
							solve.Argument.Focus(indexFromLeft: false, resetCursorIndex: false);
						}
					}
					else if (focusedExpression.IsRightNode())
					{
						((BinaryExpression)focusedExpression.Parent).Left.Focus(indexFromLeft: false, resetCursorIndex: false);
					}
					else
					{
						// Left operands of ordinary binary nodes, nodes under any other parent and
						// parentless nodes end here and leave the construct.
						focusedExpression.FocusParent();
						IExpression enclosingText = GetFocusedExpression();
						enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
					}
				}
			}
		}

		/// <summary>
		/// Moves one step right. Before the end of the focused node the offset rises by one, unless
		/// a text node's CurrentExpression is non-null; in that case that node takes focus from its
		/// left end and the offset is not raised. At the end, the parent's type chooses the next
		/// slot, and after the last slot focus returns to the enclosing TextExpression, whose
		/// offset then rises by one.
		/// </summary>
		public static void CursorRight()
		{
			IExpression focusedExpression = GetFocusedExpression();
			if (focusedExpression != null)
			{
				// Take a Number 42 focused at offset 0: two presses raise the offset to 1 and then
				// 2, and the third press leaves the Number.
				if (!focusedExpression.IsLastIndex())
				{
					if (focusedExpression is TextExpression textExpression)
					{
						IExpression currentExpression = textExpression.CurrentExpression;
						if (currentExpression != null)
						{
							currentExpression.Focus();
							return;
						}
					}
					focusedExpression.IncrementIndex();
				}
				else if (focusedExpression.Parent.IsSum())
				{
					// Rightward Sum order: Variable, Arguments[1], Arguments[2], Arguments[0],
					// then out. Leaving raises the enclosing text's offset by one, for example
					// from 3 to 4.
					Sum sum = focusedExpression.Parent.AsSum();
					if (focusedExpression == sum.Variable)
					{
						sum.Arguments[1].Focus();
					}
					else if (focusedExpression == sum.Arguments[1])
					{
						sum.Arguments[2].Focus();
					}
					else if (focusedExpression == sum.Arguments[2])
					{
						sum.Arguments[0].Focus();
					}
					else if (focusedExpression == sum.Arguments[0])
					{
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
				else if (focusedExpression.Parent.IsProduct())
				{
					// Product follows the Sum order.
					Product product = focusedExpression.Parent.AsProduct();
					if (focusedExpression == product.Variable)
					{
						product.Arguments[1].Focus();
					}
					else if (focusedExpression == product.Arguments[1])
					{
						product.Arguments[2].Focus();
					}
					else if (focusedExpression == product.Arguments[2])
					{
						product.Arguments[0].Focus();
					}
					else if (focusedExpression == product.Arguments[0])
					{
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
				else if (focusedExpression.Parent.IsIntegral())
				{
					// Rightward integral order: Left, Right, Body, Variable, then out.
					DefiniteIntegral definiteIntegral = focusedExpression.Parent.AsDefiniteIntegral();
					if (focusedExpression == definiteIntegral.Left)
					{
						definiteIntegral.Right.Focus();
					}
					else if (focusedExpression == definiteIntegral.Right)
					{
						definiteIntegral.Body.Focus();
					}
					else if (focusedExpression == definiteIntegral.Body)
					{
						definiteIntegral.Variable.Focus();
					}
					else if (focusedExpression == definiteIntegral.Variable)
					{
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
				else if (focusedExpression.Parent.IsDerivative())
				{
					// Derivative: Variable, Expression, then out.
					Derivative derivative = focusedExpression.Parent.AsDerivative();
					if (focusedExpression == derivative.Variable)
					{
						derivative.Expression.Focus();
					}
					else if (focusedExpression == derivative.Expression)
					{
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
				else if (focusedExpression.Parent is NDerivative nDerivative)
				{
					// NDerivative: Number, Variable, Expression, then out.
					if (focusedExpression == nDerivative.Number)
					{
						nDerivative.Variable.Focus();
					}
					else if (focusedExpression == nDerivative.Variable)
					{
						nDerivative.Expression.Focus();
					}
					else if (focusedExpression == nDerivative.Expression)
					{
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
				else if (focusedExpression.Parent is MultiCondition)
				{
					Console.WriteLine("");
				}
				else if (focusedExpression.Parent is Condition condition)
				{
					// Same MultiCondition cast as in CursorLeft. If the focused node is not found,
					// argumentIndex stays -1 and the first argument is focused.
					MultiCondition multiCondition = (MultiCondition)condition.Parent;
					IExpression[] arguments = condition.Arguments;
					int argumentIndex = -1;
					for (int i = 0; i < arguments.Length; i++)
					{
						IExpression argument = arguments[i];
						if (argument == focusedExpression)
						{
							argumentIndex = i;
							break;
						}
					}
					if (argumentIndex < arguments.Length - 1)
					{
						// The condition's own offset is raised before its next argument is
						// focused, so the condition records the step.
						focusedExpression.Parent.IncrementIndex();
						condition.Arguments[argumentIndex + 1].Focus();
						return;
					}
					int conditionIndex = multiCondition.Arguments.ToList().IndexOf(condition);
					if (conditionIndex < multiCondition.Arguments.Length - 1)
					{
						multiCondition.Arguments[conditionIndex + 1].Focus();
						return;
					}
					// At the last argument of the last condition, the node's own offset is raised,
					// then the cursor leaves the whole MultiCondition and the enclosing text's
					// offset rises by one.
					focusedExpression.IncrementIndex();
					multiCondition.FocusParent();
					GetFocusedExpression().IncrementIndex();
				}
				else if (focusedExpression.Parent is Solve solve)
				{
					// Solve: Argument, Variable, then out.
					if (focusedExpression == solve.Argument)
					{
						solve.Variable.Focus();
					}
					else if (focusedExpression == solve.Variable)
					{
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
				else if (focusedExpression.Parent is DifferentParametersExpression differentParametersExpression)
				{
					// Matrix and Vector are DifferentParametersExpression subtypes, so they are
					// handled inside this branch. A cell whose parent is the Matrix itself moves
					// along its row, then to column 0 of the next row, and the last cell leaves.
					// In a 2x3 matrix, (2, 0) goes to (0, 1) and (2, 1) leaves.
					if (differentParametersExpression is Matrix matrix)
					{
						int rowIndex = focusedExpression.GetRowIndex();
						int columnIndex = focusedExpression.GetColumnIndex();
						if (columnIndex < matrix.GetColumnSize() - 1)
						{
							matrix.GetCell(columnIndex + 1, rowIndex).Focus();
						}
						else if (rowIndex < matrix.GetRowSize() - 1)
						{
							if (matrix != null)
							{
								matrix.GetCell(0, rowIndex + 1).Focus();
							}
						}
						else
						{
							focusedExpression.FocusParent();
							GetFocusedExpression().IncrementIndex();
						}
					}
					else
					{
						// Other multi-argument nodes, including Vectors, step to the next
						// argument. Its offset is first set to 0, so a text there starts at its
						// left edge, and its previous offset becomes its last index.
						int index = differentParametersExpression.GetIndexOfExpression(focusedExpression);
						if (index < differentParametersExpression.Arguments.Length - 1)
						{
							differentParametersExpression.Arguments[index + 1].SetCursorIndex(0);
							IExpression next = differentParametersExpression.Arguments[index + 1];
							if (next != null)
							{
								next.Focus();
							}
						}
						else if (focusedExpression.Parent is Vector vector)
						{
							// At the last element of a matrix row, the matrix's offset is raised
							// and the next row is entered from its left end; the last row leaves
							// the matrix.
							if (focusedExpression.Parent?.Parent is Matrix parentMatrix)
							{
								int rowIndex = parentMatrix.GetIndexOfExpression(vector);
								if (rowIndex < parentMatrix.GetRowSize() - 1)
								{
									parentMatrix.IncrementIndex();
									parentMatrix.Arguments[rowIndex + 1].Focus();
								}
								else
								{
									focusedExpression.FocusParent();
									IExpression enclosingText = GetFocusedExpression();
									enclosingText?.IncrementIndex();
								}
							}
							else
							{
								focusedExpression.FocusParent();
								IExpression enclosingText = GetFocusedExpression();
								enclosingText?.IncrementIndex();
							}
						}
						else
						{
							focusedExpression.FocusParent();
							IExpression enclosingText = GetFocusedExpression();
							enclosingText?.IncrementIndex();
						}
					}
				}
				else if (!focusedExpression.Parent.HasDifferentParameters() || focusedExpression.Parent is Round)
				{
					// Plain binary nodes go from Left to Right and leave from Right. A Root goes
					// from Right to Left and leaves from Left, the mirror of its CursorLeft order.
					if (focusedExpression.Parent is Root)
					{
						if (focusedExpression.IsRightNode())
						{
							((BinaryExpression)focusedExpression.Parent).Left.Focus();
						}
						else
						{
							focusedExpression.FocusParent();
							GetFocusedExpression().IncrementIndex();
						}
					}
					else if (focusedExpression.IsLeftNode())
					{
						((BinaryExpression)focusedExpression.Parent).Right.Focus();
					}
					else
					{
						// With no parent at all, FocusParent cannot move focus, so this raises the
						// node's own offset.
						focusedExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
				}
			}
		}

		/// <summary>
		/// Linear search returning the first matching position, or -1 when the node is absent or
		/// Arguments is null.
		/// </summary>
		public static int GetIndexOfExpression(this DifferentParametersExpression different, IExpression exp)
		{
			if (different.Arguments != null)
			{
				for (int i = 0; i < different.Arguments.Length; i++)
				{
					if (different.Arguments[i] == exp)
					{
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Climbs parents until a TextExpression is found and focuses it, skipping every composite
		/// node in between. If no ancestor is a TextExpression, focus is not changed.
		/// </summary>
		private static void FocusParent(this IExpression exp)
		{
			if (exp.Parent != null)
			{
				if (exp.Parent is TextExpression)
				{
					focusedExpression = exp.Parent;
				}
				else
				{
					exp.Parent.FocusParent();
				}
			}
		}

		/// <summary>
		/// Compares the stored last index with the current offset; equal values make both this and
		/// IsIndexFromRight false. A node with no history has last -1 and offset 0, so it counts as
		/// reached from the left.
		/// </summary>
		public static bool IsIndexFromLeft(this IExpression exp)
		{
			return exp.GetLastIndex() < exp.GetCursorIndex();
		}

		/// <summary>
		/// True when the stored last index is above the current offset, for example last 4 and
		/// offset 3, as after DecrementIndex from 4.
		/// </summary>
		public static bool IsIndexFromRight(this IExpression exp)
		{
			return exp.GetCursorIndex() < exp.GetLastIndex();
		}

		/// <summary>
		/// Looks one level down only: the unary argument, either binary operand, or any argument of
		/// a multi-argument node. Matrix is tested first because its arguments are rows, so its
		/// check reaches one level further to the cells, scanning row by row and stopping at the
		/// first focused one. Leaves and text nodes give false.
		/// </summary>
		public static bool IsChildFocused(this IExpression exp)
		{
			bool focused = false;
			if (exp is UnaryExpression unaryExpression)
			{
				focused = unaryExpression.Argument.IsFocused();
			}
			else if (exp is BinaryExpression binaryExpression)
			{
				focused = (binaryExpression.Left.IsFocused() || binaryExpression.Right.IsFocused());
			}
			else if (exp is Matrix matrix)
			{
				Vector[] arguments = matrix.Arguments;
				foreach (Vector vector in arguments)
				{
					IExpression[] cells = vector.Arguments;
					foreach (IExpression cell in cells)
					{
						focused = cell.IsFocused();
						if (focused)
						{
							break;
						}
					}
					if (focused)
					{
						break;
					}
				}
			}
			else if (exp is DifferentParametersExpression differentParametersExpression)
			{
				focused = ((differentParametersExpression.Arguments != null && differentParametersExpression.Arguments.Length != 0) ? differentParametersExpression.Arguments.Any((IExpression a) => a.IsFocused()) : false);
			}
			return focused;
		}

		/// <summary>
		/// Moves focus to a leaf inside exp. Composite nodes pass the call to their first slot when
		/// indexFromLeft is true and to their last slot otherwise, until a TextExpression, Variable
		/// or Number is reached and stored as focused. Matrix and Vector come before the generic
		/// DifferentParametersExpression branch, which would otherwise take them. A node of no
		/// listed type leaves focus unchanged.
		/// </summary>
		public static void Focus(this IExpression exp, bool indexFromLeft = true, bool resetCursorIndex = false)
		{
			// A unary argument is always entered with resetCursorIndex true, so a text argument
			// reached from the left starts at offset 0.
			if (exp is UnaryExpression)
			{
				((UnaryExpression)exp).Argument.Focus(indexFromLeft, resetCursorIndex: true);
			}
			else if (exp is BinaryExpression && !(exp is Root))
			{
				if (indexFromLeft)
				{
					((BinaryExpression)exp).Left.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					((BinaryExpression)exp).Right.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Root)
			{
				// A Root is entered through Right from the left and through Left from the right,
				// the reverse of other binary nodes.
				if (indexFromLeft)
				{
					((BinaryExpression)exp).Right.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					((BinaryExpression)exp).Left.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is TextExpression textExpression)
			{
				// From the right, the offset is set to the text length, keeping the old one as the
				// last index. From the left, the offset is kept unless resetCursorIndex is true,
				// which sets it to 0.
				focusedExpression = exp;
				if (indexFromLeft)
				{
					if (resetCursorIndex)
					{
						textExpression.SetCursorIndex(0);
					}
				}
				else
				{
					textExpression.SetCursorIndex(textExpression.Text.Length);
				}
			}
			else if (exp is Matrix matrix)
			{
				if (indexFromLeft)
				{
					matrix[0, 0].Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					// From the right, the last cell is chosen from the last row index and
					// SizeOfVectors - 1.
					matrix[matrix.Arguments.Length - 1, matrix.SizeOfVectors - 1].Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Vector vector)
			{
				if (indexFromLeft)
				{
					vector[0].Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					vector[vector.Arguments.Length - 1].Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Variable)
			{
				focusedExpression = exp;
			}
			else if (exp is Sum)
			{
				Sum sum = exp.AsSum();
				if (indexFromLeft)
				{
					sum.Variable.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					sum.Arguments[0].Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Product)
			{
				Product product = exp.AsProduct();
				if (indexFromLeft)
				{
					product.Variable.Focus(indexFromLeft, resetCursorIndex: false);
					return;
				}
				// From the right, a Product is entered through its Body only when its parent's
				// offsets satisfy IsIndexFromRight; otherwise focus does not move.
				if (product.Parent.IsIndexFromRight())
				{
					product.Body.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is DefiniteIntegral)
			{
				DefiniteIntegral definiteIntegral = exp.AsDefiniteIntegral();
				if (indexFromLeft)
				{
					definiteIntegral.Left.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					definiteIntegral.Variable.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Derivative)
			{
				Derivative derivative = exp as Derivative;
				if (indexFromLeft)
				{
					derivative.Variable.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					derivative.Expression.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is NDerivative)
			{
				NDerivative nDerivative = exp as NDerivative;
				if (indexFromLeft)
				{
					nDerivative.Number.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					nDerivative.Expression.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Number)
			{
				focusedExpression = exp;
			}
			else if (exp is MultiCondition)
			{
				MultiCondition multiCondition = exp as MultiCondition;
				if (indexFromLeft)
				{
					multiCondition.Arguments[0].Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					multiCondition.Arguments[multiCondition.Arguments.Length - 1].Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Condition)
			{
				Condition condition = exp as Condition;
				if (indexFromLeft)
				{
					condition.Arguments[0].Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					condition.Arguments[condition.Arguments.Length - 1].Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is Solve)
			{
				Solve solve = exp as Solve;
				if (indexFromLeft)
				{
					solve.Argument.Focus(indexFromLeft, resetCursorIndex: false);
				}
				else
				{
					solve.Variable.Focus(indexFromLeft, resetCursorIndex: false);
				}
			}
			else if (exp is DifferentParametersExpression differentParametersExpression)
			{
				// A node with an empty or null argument list cannot hold the cursor. From the
				// left, the cursor leaves and the enclosing text's offset rises by one; from the
				// right, it leaves and the text's last index is set one below its offset. A null
				// first or last argument leaves focus where it is.
				if (indexFromLeft)
				{
					if (differentParametersExpression.Arguments != null && differentParametersExpression.Arguments.Length != 0)
					{
						IExpression first = differentParametersExpression.Arguments[0];
						if (first != null)
						{
							first.Focus(indexFromLeft, resetCursorIndex: false);
						}
					}
					else
					{
						differentParametersExpression.FocusParent();
						GetFocusedExpression().IncrementIndex();
					}
					return;
				}
				if (differentParametersExpression.Arguments != null && differentParametersExpression.Arguments.Length != 0)
				{
					IExpression last = differentParametersExpression.Arguments[differentParametersExpression.Arguments.Length - 1];
					if (last != null)
					{
						last.Focus(indexFromLeft, resetCursorIndex: false);
					}
				}
				else
				{
					differentParametersExpression.FocusParent();
					IExpression enclosingText = GetFocusedExpression();
					enclosingText.SetLastIndex(enclosingText.GetCursorIndex() - 1);
				}
			}
		}

		/// <summary>
		/// Nodes never given an offset read as 0 without being added to the table.
		/// </summary>
		public static int GetCursorIndex(this IExpression exp)
		{
			if (!cursorIndexes.ContainsKey(exp))
			{
				return 0;
			}
			return cursorIndexes[exp];
		}

		/// <summary>
		/// -1 marks a node with no recorded previous offset, and it is below any offset
		/// SetCursorIndex accepts.
		/// </summary>
		public static int GetLastIndex(this IExpression exp)
		{
			if (!lastIndexes.ContainsKey(exp))
			{
				return -1;
			}
			return lastIndexes[exp];
		}

		/// <summary>
		/// Writes without the range checks of SetCursorIndex, so a value such as -1 can be stored
		/// when the offset is 0; it returns the value written.
		/// </summary>
		private static int SetLastIndex(this IExpression exp, int index)
		{
			return lastIndexes[exp] = index;
		}

		/// <summary>
		/// Identity check against the single focused node: a null exp gives false, and when nothing
		/// is focused every node gives false.
		/// </summary>
		public static bool IsFocused(this IExpression exp)
		{
			if (focusedExpression != null && focusedExpression == exp)
			{
				return true;
			}
			return false;
		}

		public static IExpression GetFocusedExpression()
		{
			return focusedExpression;
		}

		/// <summary>
		/// A text node is returned as is. Any other node is wrapped in a new TextExpression on
		/// every call, so two calls give two different wrappers.
		/// </summary>
		public static TextExpression ToTextExpression(this IExpression exp)
		{
			if (exp == null)
			{
				throw new ArgumentNullException("exp");
			}
			TextExpression textExpression = exp as TextExpression;
			if (textExpression == null)
			{
				textExpression = new TextExpression(exp);
			}
			return textExpression;
		}

		/// <summary>
		/// Checks the direct parent only, so a node nested deeper inside a Sum's body gives false.
		/// </summary>
		public static bool IsBodyOfSum(this IExpression exp)
		{
			if (exp.Parent is Sum)
			{
				return ((Sum)exp.Parent).Body == exp;
			}
			return false;
		}

		public static bool IsBodyOfProduct(this IExpression exp)
		{
			if (exp.Parent is Product)
			{
				return ((Product)exp.Parent).Body == exp;
			}
			return false;
		}

		/// <summary>
		/// For a Derivative the body is its Expression slot.
		/// </summary>
		public static bool IsBodyOfDerivative(this IExpression exp)
		{
			if (exp.Parent is Derivative)
			{
				return ((Derivative)exp.Parent).Expression == exp;
			}
			return false;
		}

		public static bool IsChildOfIntegral(this IExpression exp)
		{
			return exp.Parent is DefiniteIntegral;
		}

		public static bool IsChildOfLog(this IExpression exp)
		{
			return exp.Parent is Log;
		}

		/// <summary>
		/// Accepts a direct child of Div, or a child of a TextExpression whose parent is Div, but
		/// no deeper level.
		/// </summary>
		public static bool IsAnyChildOfDiv(this IExpression exp)
		{
			if (!(exp.Parent is Div))
			{
				if (exp.Parent is TextExpression)
				{
					return exp.Parent.Parent is Div;
				}
				return false;
			}
			return true;
		}

		public static bool IsChildOfSum(this IExpression exp)
		{
			return exp.Parent is Sum;
		}

		public static bool IsChildOfProduct(this IExpression exp)
		{
			return exp.Parent is Product;
		}

		public static bool IsBodyOfIntegral(this IExpression exp)
		{
			if (exp.Parent is DefiniteIntegral)
			{
				return ((DefiniteIntegral)exp.Parent).Body == exp;
			}
			return false;
		}

		/// <summary>
		/// Walks up the parents and is true if this node or any ancestor is the Right operand of a
		/// Pow or a Root. For example, x inside a text that is the exponent of a Pow is true
		/// through its parent.
		/// </summary>
		public static bool IsChildOfExponent(this IExpression exp)
		{
			if (exp != null && exp.Parent != null && ((exp.Parent is Pow && exp.IsRightNode()) || (exp.Parent is Root && exp.IsRightNode()) || exp.Parent.IsChildOfExponent()))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Counts the node itself, then searches the whole subtree, including the nodes in a text
		/// node's InnerExpressions and skipping null entries there.
		/// </summary>
		public static bool IsAnyChildFocused(this IExpression exp)
		{
			if (exp == null)
			{
				return false;
			}
			if (exp.IsFocused())
			{
				return true;
			}
			if (exp is UnaryExpression unaryExpression)
			{
				return unaryExpression.Argument.IsAnyChildFocused();
			}
			if (exp is BinaryExpression binaryExpression)
			{
				return binaryExpression.Left.IsAnyChildFocused() || binaryExpression.Right.IsAnyChildFocused();
			}
			if (exp is DifferentParametersExpression differentParametersExpression)
			{
				return differentParametersExpression.Arguments.Any(delegate(IExpression d)
				{
					return d.IsAnyChildFocused();
				});
			}
			if (exp is TextExpression textExpression)
			{
				foreach (KeyValuePair<int, IExpression> innerExpression in textExpression.InnerExpressions)
				{
					IExpression value = innerExpression.Value;
					if (value != null && value.IsAnyChildFocused())
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Only the direct Right operand of a Pow; unlike IsChildOfExponent, it ignores Root and
		/// deeper nodes.
		/// </summary>
		public static bool IsExponent(this IExpression exp)
		{
			if (exp != null && exp.Parent is Pow)
			{
				return ((Pow)exp.Parent).Right == exp;
			}
			return false;
		}

		/// <summary>
		/// Only text nodes can be empty; every other node gives false.
		/// </summary>
		public static bool IsEmpty(this IExpression exp)
		{
			if (exp is TextExpression)
			{
				return string.IsNullOrEmpty(((TextExpression)exp).Text);
			}
			return false;
		}

		/// <summary>
		/// Strict ancestors only: the node itself is not tested, and a null node or a root gives
		/// false.
		/// </summary>
		public static bool IsChildOf<T>(this IExpression exp) where T : IExpression
		{
			if (exp != null && exp.Parent != null)
			{
				if (!(exp.Parent is T))
				{
					return exp.Parent.IsChildOf<T>();
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unlike IsChildOf&lt;T&gt;, this counts the node itself, so x.IsChildOf(x) is true. It
		/// walks parents by reference identity and throws on a null argument.
		/// </summary>
		public static bool IsChildOf(this IExpression exp, IExpression ancestor)
		{
			if (exp == null)
			{
				throw new ArgumentNullException("exp");
			}
			if (ancestor == null)
			{
				throw new ArgumentNullException("ancestor");
			}
			if (exp == ancestor)
			{
				return true;
			}
			if (exp.Parent == null)
			{
				return false;
			}
			return exp.Parent.IsChildOf(ancestor);
		}

		/// <summary>
		/// Returns the nearest ancestor of type T, or default when exp is null or has no ancestor
		/// of that type; exp itself is not considered.
		/// </summary>
		public static T FindAncestor<T>(this IExpression exp) where T : IExpression
		{
			if ((exp != null && exp.Parent == null) || exp == null)
			{
				return default(T);
			}
			if (exp.Parent is T)
			{
				return (T)exp.Parent;
			}
			return exp.Parent.FindAncestor<T>();
		}

		public static bool IsBinary(this IExpression exp)
		{
			return exp is BinaryExpression;
		}

		public static bool IsUnary(this IExpression exp)
		{
			return exp is UnaryExpression;
		}

		public static bool IsVariable(this IExpression exp)
		{
			return exp is Variable;
		}

		public static bool IsText(this IExpression exp)
		{
			return exp is TextExpression;
		}

		public static bool IsNumber(this IExpression exp)
		{
			return exp is Number;
		}

		public static bool HasDifferentParameters(this IExpression exp)
		{
			return exp is DifferentParametersExpression;
		}

		public static BinaryExpression AsBinary(this IExpression exp)
		{
			return exp as BinaryExpression;
		}

		public static UnaryExpression AsUnary(this IExpression exp)
		{
			return exp as UnaryExpression;
		}

		public static Number AsNumber(this IExpression exp)
		{
			return exp as Number;
		}

		public static Variable AsVariable(this IExpression exp)
		{
			return exp as Variable;
		}

		public static TextExpression AsText(this IExpression exp)
		{
			return exp as TextExpression;
		}

		public static DifferentParametersExpression AsDifferentParameters(this IExpression exp)
		{
			return exp as DifferentParametersExpression;
		}

		public static bool IsMatrix(this IExpression exp)
		{
			return exp is Matrix;
		}

		public static bool IsVector(this IExpression exp)
		{
			return exp is Vector;
		}

		public static bool IsSum(this IExpression exp)
		{
			return exp is Sum;
		}

		public static bool IsPow(this IExpression exp)
		{
			return exp is Pow;
		}

		public static bool IsRoot(this IExpression exp)
		{
			return exp is Root;
		}

		public static bool IsProduct(this IExpression exp)
		{
			return exp is Product;
		}

		public static bool IsIntegral(this IExpression exp)
		{
			return exp is DefiniteIntegral;
		}

		public static bool IsDerivative(this IExpression exp)
		{
			return exp is Derivative;
		}

		public static Derivative AsDerivative(this IExpression exp)
		{
			return exp as Derivative;
		}

		public static Sum AsSum(this IExpression exp)
		{
			return exp as Sum;
		}

		public static Product AsProduct(this IExpression exp)
		{
			return exp as Product;
		}

		public static DefiniteIntegral AsDefiniteIntegral(this IExpression exp)
		{
			return exp as DefiniteIntegral;
		}

		public static Root AsRoot(this IExpression exp)
		{
			return exp as Root;
		}

		public static Matrix AsMatrix(this IExpression exp)
		{
			return exp as Matrix;
		}

		public static Vector AsVector(this IExpression exp)
		{
			return exp as Vector;
		}

		/// <summary>
		/// A matrix's column count is taken from its first row's ParametersCount; any other node,
		/// including a Vector, counts as one column.
		/// </summary>
		public static int GetColumnSize(this DifferentParametersExpression exp)
		{
			if (exp.IsMatrix())
			{
				return ((Matrix)exp).Arguments[0].ParametersCount;
			}
			return 1;
		}

		/// <summary>
		/// A Vector's elements count as rows, so together with GetColumnSize a vector behaves as a
		/// single column; other nodes give 1.
		/// </summary>
		public static int GetRowSize(this DifferentParametersExpression exp)
		{
			if (exp is Matrix)
			{
				return exp.Arguments.Length;
			}
			if (exp is Vector)
			{
				return exp.Arguments.Length;
			}
			return 1;
		}

		/// <summary>
		/// Gives 0 under a Vector. Under a Matrix it gives the first column holding exp, scanning
		/// column by column. It gives -1 for any other parent, including a null one.
		/// </summary>
		public static int GetColumnIndex(this IExpression exp)
		{
			DifferentParametersExpression differentParametersExpression = exp.Parent.AsDifferentParameters();
			if (differentParametersExpression != null)
			{
				if (differentParametersExpression.AsVector() != null)
				{
					return 0;
				}
				Matrix matrix = differentParametersExpression.AsMatrix();
				if (matrix != null)
				{
					for (int i = 0; i < differentParametersExpression.GetColumnSize(); i++)
					{
						for (int j = 0; j < differentParametersExpression.GetRowSize(); j++)
						{
							if (matrix.Arguments[j].Arguments[i] == exp)
							{
								return i;
							}
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Under a Vector, the element position is the row. Under a Matrix, the scan returns the
		/// row of the first match, so exp in row 1, column 2 of a 2x3 matrix gives 1. Otherwise it
		/// gives -1.
		/// </summary>
		public static int GetRowIndex(this IExpression exp)
		{
			DifferentParametersExpression differentParametersExpression = exp.Parent.AsDifferentParameters();
			if (differentParametersExpression != null)
			{
				Vector vector = differentParametersExpression.AsVector();
				if (vector != null)
				{
					for (int i = 0; i < vector.Arguments.Length; i++)
					{
						if (vector[i] == exp)
						{
							return i;
						}
					}
				}
				Matrix matrix = differentParametersExpression.AsMatrix();
				if (matrix != null)
				{
					for (int j = 0; j < differentParametersExpression.GetColumnSize(); j++)
					{
						for (int k = 0; k < differentParametersExpression.GetRowSize(); k++)
						{
							if (matrix.Arguments[k].Arguments[j] == exp)
							{
								return k;
							}
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Column first, then row: GetCell(2, 0) reads the third cell of row 0. Out-of-range
		/// indices throw from the array access.
		/// </summary>
		public static IExpression GetCell(this Matrix mat, int column, int row)
		{
			return mat.Arguments[row].Arguments[column];
		}

		/// <summary>
		/// Writes straight into the row's argument array, with the same column-then-row order as
		/// GetCell; the new value's parent is not set here.
		/// </summary>
		public static void SetCell(this Matrix mat, int column, int row, IExpression value)
		{
			mat.Arguments[row].Arguments[column] = value;
		}

		/// <summary>
		/// Checks the tree bottom-up and stores each visited node's result with SetValidState.
		/// Variables and Numbers are valid. A binary node stops at an invalid Left, leaving Right
		/// unvisited, while a multi-argument node visits every argument so all of them get a stored
		/// state. A text node is valid when it is non-empty and the shared parser returns a result
		/// for its ToString(); parser exceptions are written to the console and count as invalid.
		/// Any other node type is invalid.
		/// </summary>
		public static bool Validate(this IExpression exp)
		{
			if (exp == null)
			{
				throw new ArgumentNullException("exp");
			}
			bool valid = false;
			if (exp.IsBinary())
			{
				BinaryExpression binaryExpression = exp.AsBinary();
				valid = (binaryExpression.Left.Validate() && binaryExpression.Right.Validate());
			}
			else if (exp.IsUnary())
			{
				UnaryExpression unaryExpression = exp.AsUnary();
				valid = unaryExpression.Argument.Validate();
			}
			else if (exp.IsVariable())
			{
				valid = true;
			}
			else if (exp.IsNumber())
			{
				valid = true;
			}
			else if (exp.HasDifferentParameters())
			{
				valid = true;
				DifferentParametersExpression differentParametersExpression = exp.AsDifferentParameters();
				IExpression[] arguments = differentParametersExpression.Arguments;
				foreach (IExpression argument in arguments)
				{
					if (!argument.Validate())
					{
						valid = false;
					}
				}
			}
			else if (exp is TextExpression)
			{
				TextExpression textExpression = exp.AsText();
				if (!textExpression.IsEmpty())
				{
					try
					{
						valid = (testParser.Parse(textExpression.ToString()) != null);
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message);
					}
				}
			}
			exp.SetValidState(valid);
			return valid;
		}

		/// <summary>
		/// Stores the caret's screen position and notifies CursorIndexChanged subscribers; nothing
		/// in this class derives this position from the cursor offsets.
		/// </summary>
		public static void SetCursorPos(int x, int y)
		{
			CursorPosX = x;
			CursorPosY = y;
			if (CursorIndexChanged != null)
			{
				CursorIndexChanged(null, EventArgs.Empty);
			}
		}

		public static int GetCursorPosX()
		{
			return CursorPosX;
		}

		public static int GetCursorPosY()
		{
			return CursorPosY;
		}
	}
}
