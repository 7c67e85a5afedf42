/*
 * Provides an editable formula node: a flat Text string in which each '$' stands for a nested
 * expression, stored in innerExpressions under the index of that '$'. The expression constructor
 * builds this form from an existing tree. GetText writes variables, numbers and most binary
 * operators out as literal text and replaces structured nodes with placeholder characters from the
 * static map. InitWithExpression then turns each placeholder into '$' and records its node.
 * Insert, Remove, the Insert* builders and InsertExponent change Text and move the keys to match,
 * and ToString rebuilds the full text. The static map, mapOffset and TextChanged are shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Hyperbolic;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Statistical;
using xFunc.Maths.Expressions.Trigonometric;
using xFunc.Maths.Analyzers;
using xFunc.Maths.Analyzers.Formatters;

namespace xFunc.Maths.Extensions
{
    /// <summary>
    /// Text and innerExpressions must stay in step: any edit that changes the length of Text before
    /// a key must move that key by the same amount. Insert, RearrangeAfterInsert and
    /// RearrangeAfterDelete do this moving, in two passes, so no key overwrites one that has not
    /// moved yet.
    /// </summary>
    public class TextExpression : IExpression
    {
        /// <summary>
        /// Shared by all instances, so nested conversions started inside GetText draw from the same
        /// pool. Each InitWithExpression removes only the characters it finds in its own text, so
        /// the map empties once every conversion in progress has finished.
        /// </summary>
        private static Dictionary<char, IExpression> map = new Dictionary<char, IExpression>();
        /// <summary>
        /// Next placeholder code. Placeholders start at 10000, and InitWithExpression treats any
        /// character at or above 10000 as a placeholder.
        /// </summary>
        private static short mapOffset = 10000;
        /// <summary>
        /// Plain characters, plus '$' at each position that holds a nested part.
        /// </summary>
        private string text;
        /// <summary>
        /// Created lazily, so it may be null; the private methods reading the field check for null,
        /// while the InnerExpressions property creates it.
        /// </summary>
        private Dictionary<int, IExpression> innerExpressions;
        private string tmp = "";

        public TextExpression()
        {
            Visible = true;
            text = string.Empty;
        }

        /// <summary>
        /// A null argument becomes the empty string. A '$' in the given text gets no part until
        /// SetExpression is called.
        /// </summary>
        public TextExpression(string t)
        {
            Visible = true;
            text = t == null ? string.Empty : t;
        }

        /// <summary>
        /// A TextExpression argument is rejected with InvalidOperationException, and GetText relies
        /// on this by checking for TextExpression before wrapping an argument.
        /// </summary>
        public TextExpression(IExpression exp)
        {
            if (exp == null)
                throw new ArgumentNullException(nameof(exp));
            if (exp is TextExpression)
                throw new InvalidOperationException();

            Visible = true;

            InitWithExpression(exp);
        }

        /// <summary>
        /// These three counters are plain stored values; Clone copies them and nothing in this
        /// class reads them.
        /// </summary>
        public int MinParameters { get; set; }

        public int MaxParameters { get; set; }

        public int ParametersCount { get; set; }

        /// <summary>
        /// Static, so a handler hears about every instance; the sender is the instance whose Text
        /// changed.
        /// </summary>
        public static event EventHandler TextChanged;

        /// <summary>
        /// Always false, whatever the text holds.
        /// </summary>
        public bool ResultIsMatrix
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the private field, this never returns null, because reading it creates the
        /// dictionary.
        /// </summary>
        public Dictionary<int, IExpression> InnerExpressions
        {
            get
            {
                if (innerExpressions == null)
                    innerExpressions = new Dictionary<int, IExpression>();

                return innerExpressions;
            }
        }

        /// <summary>
        /// The setter raises TextChanged only when the new value differs, so setting the same text
        /// twice raises it once.
        /// </summary>
        public string Text
        {
            get
            {
                return text;
            }
            private set
            {
                if (text != value)
                {
                    text = value;

                    if (TextChanged != null)
                        TextChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Both public constructors set this to true, and Clone copies it.
        /// </summary>
        public bool Visible { get; set; }

        public IExpression Parent { get; set; }

        /// <summary>
        /// Converts exp into placeholder text, then replaces the placeholders. GetText rewrites the
        /// children of exp in place, wrapping them in new TextExpression instances.
        /// </summary>
        private void InitWithExpression(IExpression exp)
        {
            Text = string.Empty;
            // The result holds literal characters and one placeholder character for each stored
            // part. For x+sin(y) it is "x+" followed by one placeholder.
            Text = GetText(exp);

            if (innerExpressions == null)
                innerExpressions = new Dictionary<int, IExpression>();
            else
                innerExpressions.Clear();

            string newText = string.Empty;
            int index = 0;
            // Each placeholder is swapped for a single '$', so indices in newText match indices in
            // Text. For "x+" and a placeholder, the sin part goes under key 2 and the text becomes
            // "x+$".
            foreach (char c in Text)
            {
                if (c >= 10000)
                {
                    // Reads the part before removing it from map. GetExpr uses the indexer, so a
                    // placeholder missing from map throws KeyNotFoundException.
                    innerExpressions[index] = GetExpr(c);
                    // Removing the character lets StoreExpr reset mapOffset once no conversion
                    // still holds a key.
                    map.Remove(c);
                    newText += "$";
                }
                else
                    newText += c.ToString();

                index++;
            }

            Text = newText;
        }

        /// <summary>
        /// Registers exp under the next free placeholder character and makes this instance its
        /// parent. Characters are used again only once every stored part has been taken back.
        /// </summary>
        private char StoreExpr(IExpression exp)
        {
            // Keys still held by a conversion in progress are never handed out again. For example,
            // while an outer conversion holds 10000, a nested one receives 10001.
            if (map.Count == 0)
                mapOffset = 10000;

            char key = Convert.ToChar(mapOffset);

            // The converting instance becomes the parent. InitWithExpression then files the part
            // under this same instance.
            exp.Parent = this;
            map[key] = exp;
            mapOffset++;

            return key;
        }

        /// <summary>
        /// Reverse lookup by reference; Single throws unless exactly one entry holds exp.
        /// </summary>
        private char GetChar(IExpression exp)
        {
            return map.Where(p => p.Value == exp).Single().Key;
        }

        /// <summary>
        /// Indexer lookup, which throws KeyNotFoundException for a character that is not stored.
        /// </summary>
        private IExpression GetExpr(char c)
        {
            return map[c];
        }

        /// <summary>
        /// Leaves Parent, the cursor and the static map untouched.
        /// </summary>
        public void Clear()
        {
            Text = string.Empty;

            if (innerExpressions != null)
                innerExpressions.Clear();
        }

        /// <summary>
        /// Recursive walk that returns the text for one level. Variables, numbers and binary
        /// operators other than Div, Pow, Log and Root become literal text, recursing into both
        /// operands. Every other handled kind becomes one placeholder, with its children replaced
        /// in the input tree by TextExpression wrappers that can be edited on their own. Any other
        /// node type returns null.
        /// </summary>
        private string GetText(IExpression exp)
        {
            if (exp is Variable)
            {
                tmp += ((Variable)exp).Name;
                return ((Variable)exp).Name;
            }

            if (exp is Number)
            {
                tmp += ((Number)exp).ToString();
                return ((Number)exp).ToString();
            }

            if (exp is UnaryExpression)
            {

                // A minus over a function, such as -sin(x), becomes "-" plus a placeholder for
                // sin; the UnaryMinus node itself is not stored.
                UnaryMinus um = exp as UnaryMinus;
                if (um != null)
                {
                    UnaryExpression function = um.Argument as UnaryExpression;
                    if (function != null)
                    {
                        // The constructor throws for a TextExpression, so an argument that is
                        // already wrapped is kept as it is.
                        if (!(function.Argument is TextExpression))
                        {
                            function.Argument = new TextExpression(function.Argument);
                        }

                        tmp += "-$";

                        char c = StoreExpr(function);
                        return "-" + c.ToString();
                    }
                }

                tmp += "$";
                // Any other unary node, including a minus over a non-function, is stored whole.
                // The key is taken before the argument is converted, so it stays in map during
                // that nested conversion, which then draws later characters.
                char key = StoreExpr(exp);

                UnaryExpression ue = exp as UnaryExpression;

                ue.Argument = new TextExpression(ue.Argument);

                return key.ToString();
            }

            // A matrix is stored whole. Each row is rebuilt as a new Vector of wrapped cells, and
            // a cell that is already a TextExpression is reused.
            if (exp is Matrix)
            {
                tmp += "$";
                char key = StoreExpr(exp);

                Matrix m = exp as Matrix;

                for (int i = 0; i < m.GetRowSize(); i++)
                {
                    // The new row is parented to m and then replaces row i of m.
                    Vector v = new Vector(m.GetColumnSize()) { Parent = m };

                    for (int j = 0; j < m.GetColumnSize(); j++)
                    {
                        var innerExp = ((Vector)m.Arguments[i]).Arguments[j];
                        TextExpression cell = null;
                        if (innerExp is TextExpression)
                        {
                            cell = (TextExpression)innerExp;
                        }
                        else
                        {
                            cell = new TextExpression(innerExp);
                        }

                        ((Vector)m.Arguments[i]).Arguments[j].Parent = cell;
                        cell.Parent = v;
                        v[j] = cell;


                    }

                    m[i] = v;

                }

                return key.ToString();
            }

            // A vector is stored whole, and its Arguments array is replaced by an array of wrapped
            // elements.
            if (exp is Vector)
            {
                tmp += "$";
                char key = StoreExpr(exp);

                Vector v = exp as Vector;

                TextExpression[] args = new TextExpression[v.Arguments.Length];

                for (int i = 0; i < v.Arguments.Length; i++)
                {
                    var innerExp = v[i];
                    TextExpression element = null;
                    if (innerExp is TextExpression)
                    {
                        element = (TextExpression)innerExp;
                    }
                    else
                    {
                        element = new TextExpression(innerExp);
                    }

                    v[i].Parent = element;
                    element.Parent = v;
                    args[i] = element;
                }

                v.Arguments = args;

                return key.ToString();
            }

            // For each Condition, the expression and the logic are wrapped and written back into
            // Arguments[0] and Arguments[1].
            if (exp is MultiCondition)
            {
                tmp += "$";
                char key = StoreExpr(exp);

                MultiCondition mc = exp as MultiCondition;

                for (int i = 0; i < mc.Arguments.Length; i++)
                {
                    Condition c = (Condition)mc.Arguments[i];
                    c.Parent = mc;
                    TextExpression expression = new TextExpression(c.Expression);
                    TextExpression logic = new TextExpression(c.ConditionLogic);

                    expression.Parent = c;
                    logic.Parent = c;

                    c.Arguments[0] = expression;
                    c.Arguments[1] = logic;

                    mc.Arguments[i] = c;
                }

                return key.ToString();
            }

            // A multi-argument node is stored whole. Variable arguments stay as they are, parented
            // to the node, and every other argument is wrapped unless it is already a
            // TextExpression.
            if (exp is DifferentParametersExpression)
            {
                tmp += "$";
                char key = StoreExpr(exp);

                DifferentParametersExpression dpe = exp as DifferentParametersExpression;

                IExpression[] args = new IExpression[dpe.Arguments.Length];

                for (int i = 0; i < dpe.Arguments.Length; i++)
                {
                    var innerExp = dpe.Arguments[i];

                    if (innerExp is Variable)
                    {
                        innerExp.Parent = dpe;
                        args[i] = innerExp;
                    }
                    else
                    {
                        if (innerExp is TextExpression)
                        {
                            args[i] = (TextExpression)innerExp;
                        }
                        else
                        {
                            args[i] = new TextExpression(innerExp);
                        }
                        innerExp.Parent = args[i];
                        args[i].Parent = dpe;
                    }
                }

                dpe.Arguments = args;

                return key.ToString();
            }

            if (exp is BinaryExpression)
            {
                BinaryExpression be = exp as BinaryExpression;

                bool needBracket = false;

                // Brackets are added around the left operand of a Pow unless it is Div, Pow, Log
                // or Root, as in (a+b)^2, and around an Add or Sub under a Mul, as in (a+b)*c.
                // needBracket is never true for Div, Pow, Log or Root, so the assignment in the
                // next branch loses no bracket.
                if ((exp.Parent is Pow && exp.IsLeftNode() && !(exp is Div || exp is Pow || exp is Log || exp is Root)) || 
                    (exp.Parent is Mul && (exp is Add || exp is Sub))) needBracket = true;

                string res = string.Empty;

                if (needBracket) res += "(";

                // These four operators become a placeholder, and both operands are wrapped so they
                // can be edited as separate boxes.
                if (be is Div || be is Pow || be is Log || be is Root)
                {
                    res = StoreExpr(exp).ToString();
                    tmp += "$";

                    be.Left = new TextExpression(be.Left);
                    be.Right = new TextExpression(be.Right);
                }
                else if (be is Mul)
                {
                    // A number on the right is moved to the front through clones, so x*2 is
                    // written as "2x".
                    if ((be.Right is Number) && !(be.Left is Number))
                    { 
                        IExpression tmpExpr = be.Left.Clone();

                        be.Left = be.Right.Clone();
                        be.Right = tmpExpr;

                    }

                    // The '*' is left out for a number before a variable, a Pow or any unary other
                    // than minus (2x, 2sin(x)), for a Div before a variable, and for two variables
                    // (xy). In every other case the operator character is written.
                    bool showMultOp = true;
                    if (be.Left is Number)
                    {
                        if (be.Right is Variable || be.Right is Pow || (be.Right as UnaryExpression != null && be.Right as UnaryMinus == null))
                        {
                            showMultOp = false;
                        }
                    }
                    if ((be.Left is Div && be.Right is Variable))
                    {
                        showMultOp = false;
                    }
                    if ((be.Left is Variable && be.Right is Variable))
                    {
                        showMultOp = false;
                    }

                    res += GetText(be.Left);

                    if (showMultOp)
                    {
                        res += InputHelper.GetOperatorChar(be).ToString();
                    }

                    res += GetText(be.Right);
                }
                else
                {
                    // Other binary operators, such as Add and Sub, are written as left text,
                    // operator character, right text.
                    res += GetText(be.Left);
                    res += InputHelper.GetOperatorChar(be);
                    res += GetText(be.Right);
                }

                if (needBracket) res += ")";

                tmp += res;

                return res;
            }

            return null;
        }

        /// <summary>
        /// A negative index throws; an index with no part, or no dictionary yet, returns null.
        /// </summary>
        public IExpression GetExpression(int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            if (innerExpressions == null || !innerExpressions.ContainsKey(index))
                return null;

            return innerExpressions[index];
        }

        /// <summary>
        /// Overwrites any part already at index and makes this instance its parent. It does not
        /// check that Text has a '$' at that position.
        /// </summary>
        public void SetExpression(IExpression exp, int index)
        {
            if (exp == null)
                throw new ArgumentNullException();

            if (index < 0)
                throw new ArgumentOutOfRangeException();

            if (innerExpressions == null)
                innerExpressions = new Dictionary<int, IExpression>();

            exp.Parent = this;
            innerExpressions[index] = exp;
        }

        /// <summary>
        /// Null when the cursor is at or past the end of Text, for example in an empty box.
        /// </summary>
        public char? CurrentCharacter
        {
            get
            {
                int i = this.GetCursorIndex();

                if (i >= Text.Length)
                    return null;

                return Text[i];
            }
        }

        /// <summary>
        /// False at or past the end; otherwise true when the character under the cursor is '$'.
        /// </summary>
        private bool IsExpressionSelected
        {
            get
            {
                int i = this.GetCursorIndex();

                if (i >= Text.Length)
                    return false;

                return Text[this.GetCursorIndex()] == '$';
            }
        }

        /// <summary>
        /// Null unless the cursor sits on a '$' that has a part.
        /// </summary>
        public IExpression CurrentExpression
        {
            get
            {
                IExpression exp = null;

                int index = this.GetCursorIndex();

                if (index < Text.Length && Text[index] == '$')
                {
                    exp = GetExpression(index);
                }

                return exp;
            }
        }

        /// <summary>
        /// Deletes the '$' under the cursor together with its part. Keys after it shift down by
        /// one, and the cursor stays where the part was.
        /// </summary>
        public void RemoveCurrentExpression()
        {
            if (CurrentExpression != null)
            {
                int index = this.GetCursorIndex();

                // The key is dropped before RearrangeAfterDelete moves later keys down by one. For
                // "a$b$" with keys 1 and 3 and the cursor on 1, the text becomes "ab$" and key 3
                // becomes 2.
                RemoveExpression(index);
                Text = Text.Remove(index, 1);
                RearrangeAfterDelete(index);
                this.Focus();
            }
        }

        /// <summary>
        /// Runs when a backspace reaches the start of the first box of a structure. It asks the
        /// TextExpression that holds the structure's '$' to dissolve it through Remove(true), or
        /// moves focus to a previous box instead. The cases are tried in order, so the first
        /// matching parent type decides.
        /// </summary>
        private void RemoveFromParent()
        {
            if (Parent != null)
            {
                if (this.Parent is UnaryExpression)
                {
                    if (Parent.Parent is TextExpression)
                    {
                        ((TextExpression)Parent.Parent).Remove(true);
                        ((TextExpression)Parent.Parent).Focus();
                    }
                }
                else if (this.Parent is BinaryExpression)
                {
                    // The left operand is the first box, so the whole structure is dissolved. From
                    // the right operand, Root, Div and Pow are dissolved too, while other binaries
                    // move focus to the left box.
                    if (this == ((BinaryExpression)Parent).Left)
                    {
                        ((TextExpression)Parent.Parent).Remove(true);
                        ((TextExpression)Parent.Parent).Focus();
                    }
                    else if (this == ((BinaryExpression)Parent).Right)
                    {
                        if (Parent is Root || Parent is Div || Parent is Pow)
                        {
                            ((TextExpression)Parent.Parent).Remove(true);
                            ((TextExpression)Parent.Parent).Focus();
                        }
                        else
                        {
                            ((BinaryExpression)Parent).Left.Focus();
                        }
                    }
                }
                else if (Parent is Matrix)
                {
                    ((TextExpression)Parent.Parent).Remove(true);
                    ((TextExpression)Parent.Parent).Focus();
                }
                else if (Parent is Vector && ((Vector)Parent).Parent is DifferentParametersExpression
                    && (((Vector)Parent).Parent is Matrix || ((Vector)Parent).Parent is Inverse || ((Vector)Parent).Parent is Transpose))
                {
                    // A matrix row belongs to a Matrix, Inverse or Transpose node. Backspace at
                    // the start of a row moves to the previous row. In the first row it dissolves
                    // the structure in the box above the owner, or above the owner's Transpose or
                    // Inverse parent when there is one.
                    DifferentParametersExpression owner = (DifferentParametersExpression)((Vector)Parent).Parent;

                    var rowIndex = owner.GetIndexOfExpression((Vector)Parent);

                    if (rowIndex > 0)
                    {
                        owner.Arguments[rowIndex - 1].Focus(false);
                    }
                    else
                    {
                        TextExpression txt = null;
                        if (owner.Parent is Transpose || owner.Parent is Inverse)
                        {
                            txt = owner.Parent.Parent as TextExpression;
                        }
                        else
                        {
                            txt = owner.Parent as TextExpression;
                        }

                        if (txt != null)
                        {
                            txt.Remove(true);
                            txt.Focus(false);
                        }
                    }
                }
                else if (Parent is DefiniteIntegral)
                {
                    ((TextExpression)Parent.Parent).Remove(true);
                    ((TextExpression)Parent.Parent).Focus();
                }
                else if (Parent is Derivative)
                {
                    ((TextExpression)Parent.Parent).Remove(true);
                    ((TextExpression)Parent.Parent).Focus();
                }
                else if (Parent is NDerivative)
                {
                    ((TextExpression)Parent.Parent).Remove(true);
                    ((TextExpression)Parent.Parent).Focus();
                }
                else if (Parent is Solve)
                {
                    ((TextExpression)Parent.Parent).Remove(true);
                    ((TextExpression)Parent.Parent).Focus();
                }
                else if (Parent is Condition && ((Condition)Parent).Parent is MultiCondition)
                {
                    ((TextExpression)((MultiCondition)((Condition)Parent).Parent).Parent).Remove(true);
                    ((TextExpression)((MultiCondition)((Condition)Parent).Parent).Parent).Focus();
                }
                else if (Parent is DifferentParametersExpression)
                {
                    ((TextExpression)((DifferentParametersExpression)Parent).Parent).Remove(true);
                    ((TextExpression)((DifferentParametersExpression)Parent).Parent).Focus();
                }
            }
        }

        /// <summary>
        /// Used after one character at index has been removed from Text. It drops any part still
        /// under index and moves every key above index down by one. For example, keys {3, 5} with
        /// index 2 become {2, 4}.
        /// </summary>
        private void RearrangeAfterDelete(int index)
        {
            if (innerExpressions != null)
            {
                // SingleOrDefault on a missing key yields a pair with a null Value, so the removal
                // is skipped.
                var removed = innerExpressions.Where(i => i.Key == index).SingleOrDefault();

                if (removed.Value != null)
                    innerExpressions.Remove(removed.Key);

                // Keys are collected first and moved in two passes, so a moved key never
                // overwrites one that has not been read yet.
                var shifted = innerExpressions.Where(i => i.Key > index).ToArray();

                for (int i = 0; i < shifted.Length; i++)
                    innerExpressions.Remove(shifted[i].Key);

                for (int i = 0; i < shifted.Length; i++)
                    innerExpressions[shifted[i].Key - 1] = shifted[i].Value;
            }
        }

        /// <summary>
        /// Used after the '$' at index has been replaced by exp.Text. Later keys move by
        /// exp.Text.Length - 1, and the parts of exp are copied in at index plus their own key. For
        /// "a$b$", replacing key 1 with "x$" (inner key 1) gives "ax$b$": old key 3 becomes 4 and
        /// the inner part lands at 2. With an empty exp.Text the shift is -1, the same as a delete.
        /// </summary>
        private void RearrangeAfterInsert(int index, TextExpression exp)
        {
            if (innerExpressions != null)
            {
                var shifted = innerExpressions.Where(i => i.Key > index).ToArray();

                for (int i = 0; i < shifted.Length; i++)
                    innerExpressions.Remove(shifted[i].Key);

                for (int i = 0; i < shifted.Length; i++)
                    innerExpressions[shifted[i].Key + exp.Text.Length - 1] = shifted[i].Value;

                if (exp.innerExpressions != null)
                {
                    var inserted = exp.innerExpressions.ToArray();

                    for (int i = 0; i < inserted.Length; i++)
                    {
                        innerExpressions[index + inserted[i].Key] = inserted[i].Value;
                        // The copied parts now belong to this box, so they are re-parented here.
                        inserted[i].Value.Parent = this;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no dictionary or no part at index.
        /// </summary>
        private void RemoveExpression(int index)
        {
            if (innerExpressions != null && innerExpressions.ContainsKey(index))
            {
                innerExpressions.Remove(index);
            }
        }

        /// <summary>
        /// Dissolves the structure at index. When no part is found, the whole Text is cleared, not
        /// just one character.
        /// </summary>
        private void ReplaceContent(int index)
        {
            IExpression exp = GetExpression(index);

            if (exp == null)
            {
                Text = string.Empty;
                return;
            }

            // Transpose and Inverse are tested before the unary case, so they are deleted with
            // their contents rather than unwrapped.
            if (exp is Transpose || exp is Inverse)
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp is UnaryExpression)
            {
                // The argument must be a TextExpression, or the cast throws. Its text and parts
                // are spliced in where the '$' was, so deleting sin from "sin(x)" leaves "x".
                TextExpression argument = (TextExpression)((UnaryExpression)exp).Argument;
                Text = Text.Remove(index, 1);
                RemoveExpression(index);

                if (!argument.IsEmpty())
                    Text = Text.Insert(index, argument.Text);

                RearrangeAfterInsert(index, argument);
            }
            else if (exp is BinaryExpression)
            {
                BinaryExpression be = (BinaryExpression)exp;

                TextExpression l = (TextExpression)be.Left;
                TextExpression r = (TextExpression)be.Right;

                // The left and right texts are concatenated, and the right parts are offset by the
                // left length. For example, "a" over "b$" becomes "ab$", with the right key 1
                // moved to 2.
                TextExpression joined = new TextExpression(l.Text + r.Text);

                if (l.innerExpressions != null)
                {
                    foreach (var e in l.innerExpressions)
                        joined.SetExpression(e.Value, e.Key);
                }

                if (r.innerExpressions != null)
                {
                    foreach (var e in r.innerExpressions)
                        joined.SetExpression(e.Value, l.Text.Length + e.Key);
                }


                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                Text = Text.Insert(index, joined.Text);
                RearrangeAfterInsert(index, joined);

                // Puts the cursor at the seam between the old left and right texts.
                this.SetCursorIndex(index + l.Text.Length);
            }
            else if (exp.IsMatrix())
            {
                // Matrices, vectors, integrals, NDerivative, Solve, MultiCondition and other
                // multi-argument nodes are deleted whole, contents included.
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp.IsVector())
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp.IsIntegral())
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp is NDerivative)
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp is Solve)
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp is MultiCondition)
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
            else if (exp is DifferentParametersExpression)
            {
                Text = Text.Remove(index, 1);
                RemoveExpression(index);
                RearrangeAfterDelete(index);
            }
        }

        /// <summary>
        /// Handles a backspace at the cursor. With parentRemove set, the structure at the cursor is
        /// dissolved. Otherwise, at index 0, focus moves to the previous box of the enclosing
        /// structure, or the structure is left through RemoveFromParent when this is its first box.
        /// Past index 0, the character before the cursor is examined.
        /// </summary>
        public void Remove(bool parentRemove)
        {
            int index = this.GetCursorIndex();

            if (index == 0)
            {
                if (parentRemove)
                {
                    ReplaceContent(index);
                }
                else
                {
                    // The boxes of Sum and Product are visited backward as Arguments[0] to [2] to
                    // [1] to [4], and leaving from [4] dissolves the node.
                    if (this.Parent.IsSum() || this.Parent.IsProduct())
                    {
                        DifferentParametersExpression dpe = Parent.AsDifferentParameters();

                        if (this == dpe.Arguments[4])
                        {
                            RemoveFromParent();
                        }
                        else if (this == dpe.Arguments[1])
                        {
                            dpe.Arguments[4].Focus(false);
                        }
                        else if (this == dpe.Arguments[2])
                        {
                            dpe.Arguments[1].Focus(false);
                        }
                        else if (this == dpe.Arguments[0])
                        {
                            dpe.Arguments[2].Focus(false);
                        }
                    }
                    else if (Parent.IsIntegral())
                    {
                        // For an integral the order is Variable to Body to Right to Left, and
                        // backspace in Left dissolves it.
                        DefiniteIntegral di = Parent.AsDefiniteIntegral();

                        if (this == di.Left)
                        {
                            RemoveFromParent();
                        }
                        else if (this == di.Right)
                        {
                            di.Left.Focus(false);
                        }
                        else if (this == di.Body)
                        {
                            di.Right.Focus(false);
                        }
                        else if (Equals(di.Variable))
                        {
                            di.Body.Focus(false);
                        }
                    }
                    else if (Parent.IsDerivative())
                    {
                        // Backspace in the expression box moves to Variable, and backspace in
                        // Variable dissolves the derivative.
                        Derivative derivative = Parent.AsDerivative();

                        if (Equals(derivative.Variable))
                        {
                            RemoveFromParent();
                        }
                        else if (this == derivative.Expression)
                        {
                            derivative.Variable.Focus(false);
                        }
                    }
                    else if (Parent is NDerivative)
                    {
                        NDerivative derivative = Parent as NDerivative;

                        if (Equals(derivative.Number))
                        {
                            RemoveFromParent();
                        }
                        else if (this == derivative.Expression)
                        {
                            derivative.Variable.Focus(false);
                        }
                    }
                    else if (Parent.IsRoot())
                    {
                        // From Right the root is dissolved; from any other box focus moves to
                        // Right.
                        BinaryExpression root = Parent.AsBinary();

                        if (this == root.Right)
                            RemoveFromParent();
                        else
                            root.Right.Focus(false);

                    }
                    else if (Parent is Solve)
                    {
                        Solve s = Parent as Solve;

                        if (this == s.Argument)
                            RemoveFromParent();
                        else
                            s.Argument.Focus(false);
                    }
                    else if (Parent is Condition)
                    {
                        Condition c = Parent as Condition;

                        // In a condition row, backspace in the logic box moves to the expression
                        // box. From the expression box it moves to the previous row, or dissolves
                        // the whole block in the first row.
                        if (this == c.ConditionLogic)
                        {
                            c.Expression.Focus(false);
                        }
                        else
                        {
                            MultiCondition mc = c.Parent as MultiCondition;

                            int rowIndex = -1;
                            for (int i = 0; i < mc.Arguments.Length; i++)
                            {
                                if (mc.Arguments[i] == c)
                                {
                                    rowIndex = i;
                                    break;
                                }
                            }

                            if (rowIndex > 0)
                            {
                                IExpression e = mc.Arguments[rowIndex - 1];
                                e.Focus(false);
                            }
                            else
                                RemoveFromParent();
                        }
                    }
                    else if (Parent is DifferentParametersExpression)
                    {
                        DifferentParametersExpression dpe = Parent as DifferentParametersExpression;

                        // Moves to the previous argument; from the first argument the node is
                        // dissolved.
                        int argumentIndex = dpe.GetIndexOfExpression(this);

                        if (argumentIndex > 0)
                        {
                            dpe.Arguments[argumentIndex - 1].Focus(false);
                        }
                        else
                        {
                            RemoveFromParent();
                        }
                    }
                    else if (Parent is BinaryExpression)
                    {
                        BinaryExpression be = Parent as BinaryExpression;

                        if (this == be.Right)
                        {
                            be.Left.Focus(false);
                        }
                        else
                        {
                            RemoveFromParent();
                        }
                    }
                    else
                    {
                        RemoveFromParent();
                    }
                }
            }
            else
            {
                if (parentRemove)
                {
                    ReplaceContent(index);
                }
                else
                {
                    // Looks at the character just before the cursor.
                    index = index - 1;

                    IExpression exp = GetExpression(index);

                    if (exp == null)
                    {
                        // A plain character is deleted, the cursor moves left, and later keys
                        // shift down. For example, "ab$" with key 2 and the cursor at 2 becomes
                        // "a$" with key 1.
                        Text = Text.Remove(index, 1);
                        this.DecrementIndex();
                        RearrangeAfterDelete(index);
                        return;
                    }
                    else if (exp is UnaryExpression)
                    {
                        ((UnaryExpression)exp).Argument.Focus(false);
                    }
                    else if (exp is BinaryExpression && !(exp is Root))
                    {
                        ((BinaryExpression)exp).Right.Focus(false);
                    }
                    else if (exp is Root)
                    {
                        ((BinaryExpression)exp).Left.Focus(false);
                    }
                    else if (exp is Sum)
                    {
                        ((Sum)exp).Body.Focus(false);
                    }
                    else if (exp is Product)
                    {
                        ((Product)exp).Body.Focus(false);
                    }
                    else if (exp is Matrix)
                    {
                        // The last box of a matrix is its bottom-right cell.
                        Matrix m = exp.AsMatrix();
                        ((Vector)m.Arguments[m.GetRowSize() - 1]).Arguments[m.GetColumnSize() - 1].Focus(false);
                    }
                    else if (exp is Vector)
                    {
                        Vector v = exp.AsVector();
                        v.Arguments[v.GetRowSize() - 1].Focus(false);
                    }
                    else if (exp is DefiniteIntegral)
                    {
                        DefiniteIntegral integral = exp.AsDefiniteIntegral();
                        integral.Variable.Focus(false);
                    }
                    else if (exp is Solve)
                    {
                        Solve s = exp as Solve;
                        s.Variable.Focus(false);
                    }
                    else if (exp is MultiCondition)
                    {
                        MultiCondition mc = exp as MultiCondition;
                        // The last box of a condition block is the logic box of its final row.
                        Condition c = ((Condition)mc.Arguments[mc.Arguments.Length - 1]);
                        if (c != null)
                        {
                            IExpression e = c.Arguments[1];

                            if (e != null)
                            {
                                e.Focus(false);
                            }
                        }

                    }
                    else if (exp is DifferentParametersExpression)
                    {
                        DifferentParametersExpression dpe = exp as DifferentParametersExpression;

                        // A multi-argument node reporting no parameters has no box to enter, so it
                        // is deleted like a plain character.
                        if (dpe.ParametersCount == 0)
                        {
                            Text = Text.Remove(index, 1);
                            this.DecrementIndex();
                            RearrangeAfterDelete(index);
                            return;
                        }

                        exp.Focus(false);
                    }
                    else
                    {
                        exp.Focus(false);
                    }

                    this.DecrementIndex();
                }
            }
        }

        /// <summary>
        /// Inserts c at the cursor. A '$' leaves the cursor on itself so the caller can call
        /// SetExpression at the cursor index; any other character moves the cursor past it.
        /// </summary>
        public void Insert(char c)
        {
            int index = this.GetCursorIndex();

            Text = Text.Insert(index, c.ToString());

            if (c != '$') this.IncrementIndex();

            //moves all expressions after index forward by 1
            if (innerExpressions != null)
            {
                // Uses >= because the part at the cursor itself moves right. For example,
                // inserting at 2 moves key 2 to 3.
                var shifted = innerExpressions.Where(i => i.Key >= index).ToArray();

                for (int i = 0; i < shifted.Length; i++)
                    innerExpressions.Remove(shifted[i].Key);

                for (int i = 0; i < shifted.Length; i++)
                    innerExpressions[shifted[i].Key + 1] = shifted[i].Value;

            }
        }

        /// <summary>
        /// InsertUnary, InsertDifferentParameters and InsertBinary all set the parent first, insert
        /// '$', file the node under the cursor index, which is the new '$', and then focus a box
        /// inside it. The argument boxes must be non-null.
        /// </summary>
        internal void InsertUnary(UnaryExpression unary)
        {
            unary.Parent = this;
            Insert('$');

            SetExpression(unary, this.GetCursorIndex());
            unary.Argument.Focus();
        }

        internal void InsertDifferentParameters(DifferentParametersExpression exp)
        {
            exp.Parent = this;
            Insert('$');

            SetExpression(exp, this.GetCursorIndex());
            exp.Arguments[0].Focus();
        }

        internal void InsertBinary(BinaryExpression binary)
        {
            binary.Parent = this;
            Insert('$');

            SetExpression(binary, this.GetCursorIndex());

            // A Root starts in its Right box; every other binary starts in Left.
            if (binary is Root)
            {
                binary.Right.Focus();
            }
            else
            {
                binary.Left.Focus();
            }
        }

        /// <summary>
        /// Each of these wrappers puts an empty TextExpression inside a new function node and hands
        /// it to InsertUnary.
        /// </summary>
        public void InsertAbs()
        {
            InsertUnary(new Abs(new TextExpression()));
        }
        public void InsertExp()
        {
            InsertUnary(new Exp(new TextExpression()));
        }

        public void InsertLn()
        {
            InsertUnary(new Ln(new TextExpression()));
        }

        public void InsertLg()
        {
            InsertUnary(new Lg(new TextExpression()));
        }

        public void InsertSin()
        {
            InsertUnary(new Sin(new TextExpression()));
        }

        public void InsertSinh()
        {
            InsertUnary(new Sinh(new TextExpression()));
        }

        public void InsertCos()
        {
            InsertUnary(new Cos(new TextExpression()));
        }
        
        public void InsertCosh()
        {
            InsertUnary(new Cosh(new TextExpression()));
        }

        public void InsertTan()
        {
            InsertUnary(new Tan(new TextExpression()));
        }

        public void InsertTanh()
        {
            InsertUnary(new Tanh(new TextExpression()));
        }

        public void InsertSqrt()
        {
            InsertUnary(new Sqrt(new TextExpression()));
        }

        public void InsertASin()
        {
            InsertUnary(new Arcsin(new TextExpression()));
        }

        public void InsertASinh()
        {
            InsertUnary(new Arsinh(new TextExpression()));
        }

        public void InsertACos()
        {
            InsertUnary(new Arccos(new TextExpression()));
        }

        public void InsertACosh()
        {
            InsertUnary(new Arcosh(new TextExpression()));
        }
        
        public void InsertATan()
        {
            InsertUnary(new Arctan(new TextExpression()));
        }

        public void InsertATanh()
        {
            InsertUnary(new Artanh(new TextExpression()));
        }

        public void InsertCot()
        {
            InsertUnary(new Cot(new TextExpression()));
        }

        public void InsertCoth()
        {
            InsertUnary(new Coth(new TextExpression()));
        }

        public void InsertSec()
        {
            InsertUnary(new Sec(new TextExpression()));
        }

        public void InsertSech()
        {
            InsertUnary(new Sech(new TextExpression()));
        }

        public void InsertASec()
        {
            InsertUnary(new Arcsec(new TextExpression()));
        }

        public void InsertASech()
        {
            InsertUnary(new Arsech(new TextExpression()));
        }

        /// <summary>
        /// Builds an integral with three empty boxes and the given variable, links all four to it,
        /// and starts focus in Right.
        /// </summary>
        public void InsertIntegral(Variable variable)
        {
            if (variable == null)
                throw new ArgumentNullException();

            TextExpression left = new TextExpression();
            TextExpression right = new TextExpression();
            TextExpression body = new TextExpression();

            DefiniteIntegral di = new DefiniteIntegral(left, variable, right, body) { Parent = this };

            left.Parent = di;
            right.Parent = di;
            body.Parent = di;
            variable.Parent = di;

            Insert('$');

            SetExpression(di, this.GetCursorIndex());
            right.Focus();
        }

        /// <summary>
        /// Builds rows of conditions, each holding an empty expression box and an empty logic box,
        /// and focuses the first row's expression box.
        /// </summary>
        public void InsertMultiCondition(int rows = 2)
        {
            List<Condition> args = new List<Condition>();

            for (int i = 0; i < rows; i++)
            {
                TextExpression expression = new TextExpression();
                TextExpression logic = new TextExpression();

                var arg = new IExpression[] { expression, logic };
                Condition c = new Condition(arg, arg.Length);
                expression.Parent = c;
                logic.Parent = c;
                args.Add(c);
            }

            var cArgs = args.ToArray();

            MultiCondition mc = new MultiCondition(cArgs, args.Count);

            foreach (Condition c in args)
            {
                c.Parent = mc;
            }

            mc.Parent = this;

            Insert('$');

            SetExpression(mc, this.GetCursorIndex());

            var firstExpression = ((Condition)mc.Arguments[0]).Arguments[0];

            firstExpression.Focus();
        }

        /// <summary>
        /// Wraps an empty box and the given variable in a Derivative and starts focus in the
        /// expression box.
        /// </summary>
        public void InsertDerivative(Variable variable)
        {
            if (variable == null)
                throw new ArgumentNullException();

            TextExpression exp = new TextExpression();

            Derivative de = new Derivative(new Differentiator(), new Simplifier(), exp, variable) { Parent = this };
            variable.Parent = de;
            exp.Parent = de;

            Insert('$');
            SetExpression(de, this.GetCursorIndex());
            variable.SetCursorIndex(1);
            exp.Focus();
        }

        /// <summary>
        /// Like InsertDerivative, with a caller-given number node also parented to the new node.
        /// </summary>
        public void InsertNDerivative(Variable variable, IExpression number)
        {
            if (variable == null)
                throw new ArgumentNullException();

            if (number == null)
                throw new ArgumentNullException();

            TextExpression exp = new TextExpression();

            NDerivative de = new NDerivative(exp, number, variable) { Parent = this };

            number.Parent = de;
            variable.Parent = de;
            exp.Parent = de;

            Insert('$');
            SetExpression(de, this.GetCursorIndex());
            variable.SetCursorIndex(1);
            number.SetCursorIndex(1);
            exp.Focus();
        }

        /// <summary>
        /// The step is fixed at 1 and focus starts in the from box. InsertProduct below builds its
        /// node the same way.
        /// </summary>
        public void InsertSum(Variable variable)
        {
            if (variable == null)
                throw new ArgumentNullException();

            TextExpression body = new TextExpression();
            TextExpression from = new TextExpression();
            TextExpression to = new TextExpression();
            Number step = new Number(1);

            Sum s = new Sum(body, from, to, step, variable) { Parent = this };
            variable.Parent = s;
            body.Parent = s;
            from.Parent = s;
            to.Parent = s;
            step.Parent = s;

            Insert('$');
            SetExpression(s, this.GetCursorIndex());
            variable.SetCursorIndex(1);
            from.Focus();
        }

        public void InsertProduct(Variable variable)
        {
            if (variable == null)
                throw new ArgumentNullException();

            TextExpression body = new TextExpression();
            TextExpression from = new TextExpression();
            TextExpression to = new TextExpression();
            Number step = new Number(1);

            Product p = new Product(body, from, to, step, variable) { Parent = this };
            variable.Parent = p;
            body.Parent = p;
            from.Parent = p;
            to.Parent = p;
            step.Parent = p;

            Insert('$');
            SetExpression(p, this.GetCursorIndex());
            variable.SetCursorIndex(1);
            from.Focus();
        }

        /// <summary>
        /// There is no inner box to enter, so the cursor moves past the new '$'.
        /// </summary>
        public void InsertWithoutArguments(IExpression exp)
        {
            exp.Parent = this;
            Insert('$');
            SetExpression(exp, this.GetCursorIndex());
            this.IncrementIndex();
        }

        public void InsertACot()
        {
            InsertUnary(new Arccot(new TextExpression()));
        }

        public void InsertACoth()
        {
            InsertUnary(new Arcoth(new TextExpression()));
        }

        public void InsertACsc()
        {
            InsertUnary(new Arccsc(new TextExpression()));
        }

        public void InsertASch()
        {
            InsertUnary(new Arcsch(new TextExpression()));
        }

        public void InsertCsc()
        {
            InsertUnary(new Csc(new TextExpression()));
        }

        public void InsertCsch()
        {
            InsertUnary(new Csch(new TextExpression()));
        }

        public void InsertPow()
        {
            InsertBinary(new Pow(new TextExpression(), new TextExpression()));
        }

        /// <summary>
        /// Null strings become empty boxes, because the string constructor maps null to the empty
        /// string.
        /// </summary>
        public void InsertPow(string @base, string exponent)
        {
            InsertBinary(new Pow(new TextExpression(@base), new TextExpression(exponent)));
        }

        /// <summary>
        /// Takes columns first but passes rows first to the Matrix constructor. Every cell gets an
        /// empty box parented to its row, and focus starts at the top-left cell.
        /// </summary>
        public void InsertMatrix(int columns, int rows)
        {
            Matrix m = new Matrix(rows, columns);

            for (int j = 0; j < columns; j++)
            {
                for (int i = 0; i < rows; i++)
                {
                    Vector v = (Vector)m.Arguments[i];
                    v.Parent = m;

                    v.Arguments[j] = new TextExpression() { Parent = v };
                }
            }

            m.Parent = this;
            Insert('$');

            SetExpression(m, this.GetCursorIndex());
            m[0][0].Focus();
        }

        /// <summary>
        /// Every element gets an empty box, and focus starts on the first element.
        /// </summary>
        public void InsertVector(int size)
        {
            Vector v = new Vector(size);

            for (int i = 0; i < size; i++)
            {
               v[i] = new TextExpression() { Parent = v };
            }

            v.Parent = this;
            Insert('$');

            SetExpression(v, this.GetCursorIndex());

            v[0].Focus();
        }

        /// <summary>
        /// Scans left from the cursor for the operand that a new exponent should apply to, and
        /// returns it in reading order. It yields a bracketed group such as "(a+b)", a single '$',
        /// a run of digits with commas and factorials, or a single variable or constant. It stops
        /// at an operator outside brackets, at an unmatched '(', at a variable or constant before
        /// a run of digits, or at the character U+2261.
        /// </summary>
        private string ParseBase()
        {
            string expr = string.Empty;
            int parCount = 0;
            bool hasBracket = false;

            // Scans backward, so expr is built in reverse and flipped at the end. For "12" with
            // the cursor after it, the scan collects "21" and returns "12".
            for (int i = this.GetCursorIndex() - 1; i >= 0; i--)
            {
                char ch = Text[i];

                // A '$' outside brackets is a whole base by itself; inside brackets it is kept as
                // part of the group.
                if (ch == '$' && !hasBracket)
                {
                    expr += "$";
                    break;
                }

                if (ch == '\u2261')
                    break;

                if (ch == ')')
                {
                    hasBracket = true;
                    expr += ch;
                    parCount++;
                }

                // A '(' reached before any ')' ends the scan.
                if (ch == '(')
                {
                    if (!hasBracket)
                        break;

                    expr += ch.ToString();
                    parCount--;
                }

                // The group ends once its brackets balance.
                if (hasBracket && parCount == 0)
                    break;

                if (hasBracket && ch == '$')
                    expr += ch;

                if (InputHelper.IsNumber(ch) || InputHelper.IsComma(ch) || InputHelper.IsFact(ch))
                    expr += ch;

                // Operators inside brackets belong to the group; an operator outside them ends the
                // base.
                if (InputHelper.IsOperator(ch))
                {
                    if (parCount == 0)
                        break;

                    expr += ch.ToString();
                }

                if (InputHelper.IsVariable(ch) || InputHelper.IsConst(ch))
                {
                    if (parCount > 0)
                        expr += ch.ToString();
                    else if (expr == string.Empty)
                    {
                        expr += ch.ToString();
                        break;
                    }
                    else
                        break;
                }
            }

            // Single characters need no reversal.
            if (expr.Length > 1)
                expr = new string(expr.Reverse().ToArray());

            return expr;
        }

        /// <summary>
        /// Turns the operand before the cursor into the base of a new Pow whose exponent text is
        /// given. With an empty exponent, focus goes to the exponent box; otherwise the cursor
        /// stays after the power in this box.
        /// </summary>
        public void InsertExponent(string exponent)
        {
            if (exponent == null)
                throw new ArgumentNullException(nameof(exponent));

            string @base = ParseBase();

            // With nothing usable before the cursor, an empty-based power is inserted instead.
            if (IsEmpty() || this.IsFirstIndex() || string.IsNullOrEmpty(@base) || @base.EndsWith("("))
            {
                InsertPow(null, exponent);
                return;
            }

            // The base is one part, so it moves into a new base box, and the Pow takes its key.
            // Text does not change length, so no keys shift.
            if (@base == "$")
            {
                int i = this.GetCursorIndex() - 1;
                var v = innerExpressions[i];

                TextExpression newBase = new TextExpression();
                v.Parent = newBase;

                newBase.Insert('$');
                newBase.SetExpression(v, 0);
                newBase.SetCursorIndex(1);
                TextExpression newExpr = new TextExpression(exponent);

                innerExpressions[i] = new Pow(newBase, newExpr) { Parent = this };
                newExpr.SetCursorIndex(exponent.Length);

                // With no exponent text, the cursor steps back onto the Pow's '$' before focus
                // moves into the exponent box.
                if (exponent.Length == 0) this.DecrementIndex();

                if (exponent.Length > 0)
                {
                    this.Focus();
                }
                else
                {
                    newExpr.Focus();
                }

                return;
            }

            string oldText = Text;

            // General path. The base text is cut out, the cursor moves to its start, and its parts
            // move into a new base box at relative keys. For example, "1+x" with the cursor at 3
            // gives base "x" at index 2, leaving "1+" with the cursor at 2.
            int baseIndex = this.GetCursorIndex() - @base.Length;
            string removed = Text.Substring(baseIndex, @base.Length);

            Text = Text.Remove(baseIndex, @base.Length);
            this.SetCursorIndex(this.GetCursorIndex() - @base.Length);

            TextExpression newBaseText = new TextExpression(@base);

            for (int i = baseIndex; i < baseIndex + @base.Length; i++)
            {
                if (oldText[i] != '$') continue;

                IExpression v = this.InnerExpressions[i];

                newBaseText.SetExpression(v, i - baseIndex);
                v.Parent = newBaseText;
            }

            // The moved parts are removed from this box, found by reference.
            foreach (var expr in newBaseText.InnerExpressions)
            {
                int index = InnerExpressions.Where(e => e.Value == expr.Value).Select(e => e.Key).FirstOrDefault();
                InnerExpressions.Remove(index);
            }

            TextExpression exponentText = new TextExpression(exponent);
            newBaseText.SetCursorIndex(@base.Length);
            exponentText.SetCursorIndex(exponent.Length);

            // InsertBinary adds the '$' at baseIndex, shifts keys from there up by one, and stores
            // the Pow there, so "1+" becomes "1+$" with key 2.
            InsertBinary(new Pow(newBaseText, exponentText));

            // Parts after the removed base still carry their old keys, since InsertBinary shifted
            // only from the cursor. They move left by the base length, lowest key first, so none
            // lands on a key not yet moved. For example, removing a 3-character base at 2 moves
            // key 9 to 6.
            foreach (var k in InnerExpressions.Where(i => i.Key > (baseIndex + removed.Length - 1)).Select(k => k.Key).OrderBy(k => k).ToArray())
            {
                IExpression v = InnerExpressions[k];
                InnerExpressions.Remove(k);
                InnerExpressions[k - removed.Length] = v;
            }

            // With an exponent, the cursor moves past the power and focus stays here; otherwise
            // focus goes to the exponent box.
            if (exponent.Length > 0)
            {
                this.IncrementIndex();
                this.Focus();
            }
            else
            {
                exponentText.Focus();
            }
        }

        /// <summary>
        /// InsertBinary starts a Root in its Right box.
        /// </summary>
        public void InsertRoot()
        {
            TextExpression operand = new TextExpression();
            TextExpression degree = new TextExpression();
            InsertBinary(new Root(degree, operand));
        }

        public void InsertDiv()
        {
            InsertBinary(new Div(new TextExpression(), new TextExpression()));
        }

        public void InsertLog()
        {
            InsertBinary(new Log(new TextExpression(), new TextExpression()));
        }

        public void InsertDeterminant()
        {
            InsertUnary(new Determinant(new TextExpression()));
        }

        public void InsertInverse()
        {
            InsertUnary(new Inverse(new TextExpression()));
        }

        /// <summary>
        /// Builds an empty matrix as in InsertMatrix and wraps it in an Inverse, which takes the
        /// '$'. The matrix is parented to the Inverse, which RemoveFromParent allows for when
        /// backspacing out of the first row. InsertTranspose below does the same with a Transpose.
        /// </summary>
        public void InsertInverse(int columns, int rows)
        {
            Matrix m = new Matrix(rows, columns);

            for (int j = 0; j < columns; j++)
            {
                for (int i = 0; i < rows; i++)
                {
                    Vector v = (Vector)m.Arguments[i];
                    v.Parent = m;

                    v.Arguments[j] = new TextExpression() { Parent = v };
                }
            }

            Inverse inverse = new Inverse(m);

            m.Parent = inverse;
            inverse.Parent = this;
            Insert('$');

            SetExpression(inverse, this.GetCursorIndex());
            m[0][0].Focus();
        }

        public void InsertTranspose(int columns, int rows)
        {
            Matrix m = new Matrix(rows, columns);

            for (int j = 0; j < columns; j++)
            {
                for (int i = 0; i < rows; i++)
                {
                    Vector v = (Vector)m.Arguments[i];
                    v.Parent = m;

                    v.Arguments[j] = new TextExpression() { Parent = v };
                }
            }

            Transpose transpose = new Transpose(m);

            m.Parent = transpose;
            transpose.Parent = this;
            Insert('$');

            SetExpression(transpose, this.GetCursorIndex());
            m[0][0].Focus();
        }

        public void InsertTranspose()
        {
            InsertUnary(new Transpose(new TextExpression()));
        }

        public void InsertFloor()
        {
            InsertUnary(new Floor(new TextExpression()));
        }

        public void InsertCeil()
        {
            InsertUnary(new Ceil(new TextExpression()));
        }

        public void InsertRound()
        {
            InsertUnary(new RoundUnary(new TextExpression()));
        }

        /// <summary>
        /// Min and Max start with two empty boxes parented here, and InsertDifferentParameters
        /// focuses the first one.
        /// </summary>
        public void InsertMin()
        {
            TextExpression left = new TextExpression();
            TextExpression right = new TextExpression();

            Min min = new Min(new IExpression[] { left, right }, 2);
            left.Parent = min;
            right.Parent = min;

            InsertDifferentParameters(min);
        }

        public void InsertMax()
        {
            TextExpression left = new TextExpression();
            TextExpression right = new TextExpression();

            Max max = new Max(new IExpression[] { left, right }, 2);
            left.Parent = max;
            right.Parent = max;

            InsertDifferentParameters(max);
        }

        public void InsertAvg()
        {
            InsertDifferentParameters(new Avg(new IExpression[] { new TextExpression(), new TextExpression() }, 2));
        }

        public void InsertGCD()
        {
            InsertDifferentParameters(new GCD(new TextExpression(), new TextExpression()));
        }

        public void InsertLCM()
        {
            InsertDifferentParameters(new LCM(new TextExpression(), new TextExpression()));
        }


        /// <summary>
        /// True when Text has no characters.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(Text);
        }

        /// <summary>
        /// Evaluation, differentiation and formatter output all throw NotSupportedException on this
        /// node.
        /// </summary>
        public object Execute()
        {
            throw new System.NotSupportedException();
        }

        public object Execute(ExpressionParameters parameters)
        {
            throw new System.NotSupportedException();
        }

        public IExpression Differentiate()
        {
            throw new System.NotSupportedException();
        }

        public IExpression Differentiate(Variable variable)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Parts are cloned through their own Clone and keep the same keys, so the clone's '$'
        /// positions line up. The clone shares the Parent reference.
        /// </summary>
        public IExpression Clone()
        {
            TextExpression clone = new TextExpression();
            if (this.innerExpressions != null)
            {
                foreach (var e in this.innerExpressions.Keys)
                {
                    clone.InnerExpressions[e] = this.innerExpressions[e].Clone();
                }
            }
            clone.Text = this.Text;
            clone.Visible = this.Visible;
            clone.MinParameters = this.MinParameters;
            clone.MaxParameters = this.MaxParameters;
            clone.Parent = this.Parent;
            clone.ParametersCount = this.ParametersCount;
            return clone;
        }

        public string ToString(IFormatter formatter)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The analyzer is ignored, and the text from ToString is converted to TResult. This works
        /// for string; for other types Convert.ChangeType must parse the text and throws when it
        /// cannot.
        /// </summary>
        public TResult Analyze<TResult>(IAnalyzer<TResult> analyzer)
        {
            return (TResult)Convert.ChangeType(ToString(), typeof(TResult));
        }

        /// <summary>
        /// Rebuilds the text, with each '$' replaced by its part's ToString. A '$' with no part
        /// contributes nothing.
        /// </summary>
        public override string ToString()
        {
            string result = string.Empty;

            int index = 0;

            foreach (char c in Text)
            {
                if (c == '$')
                {
                    IExpression exp = GetExpression(index);

                    if (exp != null)
                        result += exp.ToString();
                }
                else
                    result += c.ToString();

                index++;
            }

            //check if expression is nested
            if (Parent != null && result.Length > 1)
            {
                result = "(" + result + ")";
            }

            return result;
        }

        /// <summary>
        /// True as soon as one '$' has a part; stray '$' characters with no part do not count.
        /// </summary>
        public bool ContainsExpression()
        {
            int index = 0;

            foreach (char c in Text)
            {
                if (c == '$')
                {
                    IExpression exp = GetExpression(index);

                    if (exp != null)
                        return true;
                }

                index++;
            }

            return false;
        }

        /// <summary>
        /// The cursor index comes from FindCursorIndex for the given point.
        /// </summary>
        public void MoveCursorTo(float x, float y)
        {
            int index = this.FindCursorIndex(x, y);
            this.SetCursorIndex(index);
        }
    }
}
