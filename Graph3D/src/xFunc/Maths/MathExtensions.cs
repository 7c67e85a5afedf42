/*
 * Lays out and renders an editable tree of math expressions with an XNA SpriteBatch, and keeps the
 * geometry needed to map mouse positions back onto the tree. Measure works out each node's size by
 * testing its runtime type and recursing into its children. Draw walks the tree the same way and
 * places every child at offsets built from those sizes, so each Draw routine has to stay
 * numerically in step with its Measure routine. Drawing a root node (one with no parent) empties
 * the static hit-test tables, and the recursion then refills them with expression rectangles and
 * per-character rectangles that Hit and FindCursorIndex read back. Other shared static state
 * covers the caret blink phase driven by Update, the per-expression validity map, the render and
 * differentiation modes, and the last cursor point pushed to InputExtensions. The drawing helpers
 * each open and end their own SpriteBatch Begin/End pair, so callers must pass a batch that has
 * not been begun.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.ComplexNumbers;
using xFunc.Maths.Expressions.LogicalAndBitwise;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Expressions.Statistical;
using xFunc.Maths.Expressions.Trigonometric;
using RectangleF = System.Drawing.RectangleF;
using Matrix = Microsoft.Xna.Framework.Matrix;
using xFunc.Maths.Extensions;

namespace xFunc.Maths
{
    /// <summary>
    /// Every field is static, so all expressions and callers share one set of hit-test tables, one
    /// blink phase and one render mode; the tables describe only the most recently drawn root.
    /// </summary>
    public static class MathExtensions
    {
        /// <summary>
        /// Passed to every Begin call here. The scissor test clips each sprite to whatever
        /// GraphicsDevice.ScissorRectangle currently is, and CullMode.None keeps sprites visible
        /// even when the transform matrix mirrors them.
        /// </summary>
        static RasterizerState ScissorEnabled = new RasterizerState()
        {
            ScissorTestEnable = true,
            CullMode = CullMode.None,
        };
        ///Holds the location of the cursor before it was updated
        private static int lastCursorPosX = 0;
        /// <summary>
        /// Draw compares each newly computed caret point with this pair and calls
        /// InputExtensions.SetCursorPos only when it differs, so a caret that has not moved is not
        /// sent again every frame.
        /// </summary>
        private static int lastCursorPosY = 0;
        /// Saves the boundaries of all expressions
        private static Dictionary<IExpression, RectangleF> bounds = new Dictionary<IExpression, RectangleF>();
        /// <summary>
        /// For each text expression, rectangles are appended in drawing order: one per hint
        /// character when an empty slot shows a hint, otherwise one per character of Text. A '$'
        /// contributes its inner expression's box and brackets contribute their stretched boxes;
        /// FindCursorIndex relies on entry i matching character i.
        /// </summary>
        private static Dictionary<TextExpression, List<RectangleF>> characterBounds = new Dictionary<TextExpression, List<RectangleF>>();
        /// <summary>
        /// Only SetValidState writes here, and IsValid treats any expression without an entry as
        /// valid, so a fresh tree draws with no red outlines.
        /// </summary>
        private static Dictionary<IExpression, bool> validExpressions = new Dictionary<IExpression, bool>();
        /// <summary>
        /// Used for the brackets, function names, bars and cell borders of any node whose child
        /// holds focus; White is used otherwise.
        /// </summary>
        private static readonly Color FOCUS_COLOR = new Color(0, 122, 255, 255);
        private static readonly Color CURSOR_COLOR = Color.White;
        private static readonly Color VARIABLE_COLOR = Color.OrangeRed;
        private static readonly Color CONSTANT_COLOR = Color.White;
        /// <summary>
        /// Multiplying an XNA Color by a float scales all four channels, so this is dark red at
        /// about 80 percent opacity under the premultiplied AlphaBlend state used throughout.
        /// </summary>
        private static readonly Color INVALID_COLOR = Color.DarkRed * 0.8f;
        /// <summary>
        /// Faint outline and fill drawn behind focused slots of sums, products, logs, integrals,
        /// matrices, vectors and conditions. DrawBorder reduces the border's opacity once more by
        /// its own alpha.
        /// </summary>
        private static readonly Color FOCUSED_BORDER_COLOR = Color.White * 0.25f;
        private static readonly Color FOCUSED_FILL_COLOR = Color.White * 0.07f;
        /// <summary>
        /// lastTime is the game time of the last blink toggle and visible is the current phase;
        /// Update advances both and IsCursorVisible reads visible.
        /// </summary>
        private static TimeSpan lastTime = default(TimeSpan);
        private static bool visible = false;

        private const char THETA = 'θ';
        /// <summary>
        /// Represents the PHI character, which is used in angles for 3D.
        /// </summary>
        private const char PHI = 'φ';
        /// <summary>
        /// Represents the PI number.
        /// </summary>
        private const char PI = 'π';

        /// <summary>
        /// Read once when the class is initialised, so Fonts.ModernMath must already be loaded
        /// before any member of this class is first used; every measurement here assumes this font.
        /// </summary>
        private static readonly SpriteFont MathFont = Fonts.ModernMath;

        /// <summary>
        /// Export mode makes Derivative draw in prime notation (unless partial mode is on) and lets
        /// a top-level power skip its centring padding; Normal uses the on-screen forms.
        /// </summary>
        private static RenderMode renderMode = RenderMode.Normal;
        /// <summary>
        /// When true, derivatives keep the ∂ fraction form even in export mode.
        /// </summary>
        private static bool isPartialDerivative = false;

        /// <summary>
        /// Size of "x" in MathFont, filled lazily by MeasureText, where Vector2.Zero means not yet
        /// measured. It is the smallest box an empty text slot gets before scaling.
        /// </summary>
        private static Vector2 MinSize = Vector2.Zero;

        /// <summary>
        /// Fixed horizontal slot for a round bracket: MeasureCharacter forces '(' and ')' to this
        /// width, MeasureBracket() returns it, and several layouts use it as a plain offset.
        /// </summary>
        private const float BRACKET_WIDTH = 20f;

        /// <summary>
        /// The expression argument is not read, because one static timer drives the caret for all
        /// expressions. Called once per frame, it flips visible every 300 ms of game time, giving a
        /// blink cycle of 600 ms.
        /// </summary>
        public static void Update(this IExpression exp, GameTime gameTime)
        {
            // Example: with lastTime 0 and TotalGameTime 0.31 s the test passes, visible flips and
            // lastTime becomes 0.31 s; the next flip waits until 0.61 s.
            if (gameTime.TotalGameTime - lastTime >= TimeSpan.FromMilliseconds(300))
            {
                lastTime = gameTime.TotalGameTime;
                visible = !visible;
            }
        }

        /// <summary>
        /// Returns the shared blink phase, so every expression gives the same answer.
        /// </summary>
        public static bool IsCursorVisible(this IExpression exp)
        {
            return visible;
        }

        /// <summary>
        /// True when no state has been recorded for exp, or when the recorded state is true.
        /// </summary>
        public static bool IsValid(this IExpression exp)
        {
            return !validExpressions.ContainsKey(exp) || validExpressions[exp];
        }

        /// <summary>
        /// Overwrites any earlier state for the same key; Draw outlines expressions stored as false
        /// in INVALID_COLOR.
        /// </summary>
        public static void SetValidState(this IExpression exp, bool valid)
        {
            validExpressions[exp] = valid;
        }

        /// <summary>
        /// Determines whether the specified expression contains expression of type T.
        /// </summary>
        /// <typeparam name="T">Type of expression.</typeparam>
        /// <param name="exp">Some expression.</param>
        public static bool Contains<T>(this IExpression exp) where T : IExpression
        {
            // A null node, including an absent child reached by recursion, counts as not
            // containing T.
            if (exp == null)
                return false;

            bool result = false;

            // Check if expression is type of T.
            if (exp is T)
            {
                // A node that is itself T ends the search here without its children being visited.
                result = true;
            }
            // Check if expression is child of binary expression.
            else if (exp.IsBinary())
            {
                var binary = exp.AsBinary();

                // The || short-circuits, so Right is not searched when Left already matched.
                result = binary.Left.Contains<T>() || binary.Right.Contains<T>();
            }
            // Check if expression is child of unary expression.
            else if (exp.IsUnary())
            {
                var unary = exp.AsUnary();

                result = unary.Argument.Contains<T>();
            }
            // Check if expression is child of different parameters expression.
            else if (exp.HasDifferentParameters())
            {
                var diff = exp.AsDifferentParameters();

                // Stops at the first argument that contains T. A node that is neither T nor
                // binary, unary or different-parameters gives false without looking further.
                foreach (var argument in diff.Arguments)
                {
                    if (argument.Contains<T>())
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds all nodes of the specified expression that contains expression of type T.
        /// </summary>
        /// <typeparam name="T">Type of expression.</typeparam>
        /// <param name="exp">Target expression.</param>
        public static IEnumerable<T> FindAll<T>(this IExpression exp) where T : IExpression
        {
            // Unlike Contains, a null node throws here, and that includes a null child met during
            // recursion.
            if (exp == null)
            {
                throw new ArgumentNullException();
            }

            List<T> expressions = new List<T>();

            // A node that is T is returned alone and its subtree is not searched, so for nested
            // powers such as (x^2)^3, FindAll<Pow> yields only the outer Pow.
            if (exp is T)
            {
                T expression = (T)exp;
                expressions.Add(expression);
            }
            else if (exp is UnaryExpression)
            {
                // Unary is tested before binary. Matches accumulate depth first: the left operand
                // before the right, and arguments in array order.
                expressions.AddRange(((UnaryExpression)exp).Argument.FindAll<T>());
            }
            else if (exp is BinaryExpression)
            {
                expressions.AddRange(((BinaryExpression)exp).Left.FindAll<T>());
                expressions.AddRange(((BinaryExpression)exp).Right.FindAll<T>());
            }
            else if (exp is DifferentParametersExpression)
            {
                var diffParam = exp as DifferentParametersExpression;
                // A null or empty argument array adds nothing instead of throwing.
                if (diffParam.Arguments != null && diffParam.Arguments.Length > 0)
                {
                    foreach (var argument in diffParam.Arguments)
                    {
                        expressions.AddRange(argument.FindAll<T>());
                    }
                }
            }

            // The list is built in full before returning, so later edits to the tree do not change
            // it.
            return expressions;
        }
        /// <summary>
        /// Draws a 1-pixel magenta outline around every rectangle currently held in bounds, with
        /// coordinates truncated to integers.
        /// </summary>
        private static void DrawExpressionRegions(SpriteBatch spriteBatch, Matrix transform)
        {
            foreach (var area in bounds)
            {
                DrawBorder(spriteBatch, new Microsoft.Xna.Framework.Rectangle((int)area.Value.Left, (int)area.Value.Top, (int)area.Value.Width, (int)area.Value.Height), 1, Color.Magenta, transform);
            }
        }
        /// <summary>
        /// Outlines every recorded character rectangle in cornflower blue, 1 pixel thick.
        /// </summary>
        private static void DrawCharacterRegions(SpriteBatch spriteBatch, Matrix transform)
        {
            foreach (var regions in characterBounds.Values)
            {
                foreach (var rc in regions)
                    DrawBorder(spriteBatch, new Rectangle((int)rc.Left, (int)rc.Top, (int)rc.Width, (int)rc.Height), 1, Color.CornflowerBlue, transform);
            }
        }
        /// <summary>
        /// Renders exp alone into a new RenderTarget2D at the top-left corner with an identity
        /// transform, and returns it as a texture that the caller then owns and must dispose. Draw
        /// of a parentless node clears the hit-test tables, so calling this on a root replaces the
        /// on-screen hit geometry with that of the saved image.
        /// </summary>
        public static Texture2D SaveExpression(this IExpression exp, GraphicsDevice graphicsDevice)
        {
            var size = Measure(exp);
            // Each side gets the measured size rounded up plus 3 pixels: a measured 100.2 × 40
            // gives a 104 × 43 target.
            var rendererTarget = new RenderTarget2D(graphicsDevice, (int)Math.Ceiling(size.X) + 3, (int)Math.Ceiling(size.Y) + 3);
            graphicsDevice.SetRenderTarget(rendererTarget);

            // The transparent clear leaves the saved image without a background. The depth-stencil
            // and rasterizer states set here remain on the device after return.
            graphicsDevice.Clear(Color.Transparent);
            graphicsDevice.DepthStencilState = DepthStencilState.Default;
            graphicsDevice.RasterizerState = RasterizerState.CullNone;

            using (SpriteBatch spriteBatch = new SpriteBatch(graphicsDevice))
            {
                // The temporary SpriteBatch is disposed by the using block once drawing ends.
                Draw(exp, spriteBatch, Vector2.Zero, Matrix.CreateScale(1));
            }

            // Drop the render target
            graphicsDevice.SetRenderTarget(null);

            // The target's contents can be read as a texture only once the device has been
            // switched off it, as done just above.
            return rendererTarget;
        }
        /// <summary>
        /// Sets the global mode read by IsExportMode; it affects Measure and Draw of derivatives
        /// and powers from the next call on.
        /// </summary>
        public static void SetRenderMode(RenderMode mode)
        {
            renderMode = mode;
        }
        public static RenderMode GetRenderMode()
        {
            return renderMode;
        }
        /// <summary>
        /// Chooses between the ∂ fraction form (true) and, in export mode only, the prime form
        /// (false) for Derivative.
        /// </summary>
        public static void SetDifferentationMode(bool partialDerivative)
        {
            isPartialDerivative = partialDerivative;
        }
        public static bool IsPartialDerivative()
        {
            return isPartialDerivative;
        }
        /// <summary>
        /// MeasurePow, MeasureDerivative and DrawDerivative all consult this. A mode switch made
        /// between measuring and drawing the same frame would give boxes sized for one form and
        /// drawn in the other.
        /// </summary>
        public static bool IsExportMode()
        {
            return renderMode == RenderMode.Export;
        }
        /// <summary>
        /// Recursive entry point that draws any node with its top-left corner at position under
        /// transform. Each node goes through these steps in order: reset the tables if it is a
        /// root, record hit bounds, draw decorative borders, draw the focus fill and caret, then
        /// draw the content. Every step ends its own Deferred batch, so later steps paint over
        /// earlier ones. A null node draws nothing.
        /// </summary>
        public static void Draw(this IExpression exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            if (exp != null)
            {
                // Only a parentless node resets the tables. Children reached by recursion add to
                // the same tables, and a subtree drawn on its own adds without clearing.
                if (exp.Parent == null)
                {
                    ClearExpressionRegions();
                    ClearCharacterRegions();
                }

                // The measured size becomes the hit rectangle below; the caret code measures the
                // node again.
                var size = exp.Measure();

                // Every text expression is registered, but a variable only when its parent is a
                // Derivative, NDerivative or DefiniteIntegral.
                if (exp is TextExpression ||
                    (exp is Variable && (exp.Parent is Derivative || exp.Parent is NDerivative || exp.Parent is DefiniteIntegral)))
                {
                    AddExpressionBounds(exp, new RectangleF(position.X, position.Y, size.X, size.Y));
                }

                // The faint outline marks slots inside sums, products, integrals, logs and
                // conditions, and exponents while anything inside them holds focus.
                if (exp.IsChildOfSum() || exp.IsChildOfProduct() ||
                    (exp.IsExponent() && exp.IsAnyChildFocused()) ||
                    (exp.IsChildOfIntegral()) ||
                    (exp.IsChildOfLog()) || exp.Parent is Condition)
                {
                    DrawBorder(exp, batch, position, FOCUSED_BORDER_COLOR, transform);
                }

                // Drawn after the faint outline so the invalid colour ends up on top.
                if (!exp.IsValid())
                {
                    DrawBorder(exp, batch, position, INVALID_COLOR, transform);
                }

                if (exp.IsFocused())
                {
                    // For focused slots directly inside these containers the background fill is
                    // drawn before the border, so the border stays visible.
                    if (exp.Parent is Sum ||
                        exp.Parent is Product ||
                        exp.Parent is Log ||
                        exp.Parent is DefiniteIntegral ||
                        exp.Parent is Log ||
                        exp.Parent is Expressions.Matrices.Matrix ||
                        exp.Parent is Vector ||
                        exp.Parent is Condition)
                    {
                        // Draw a grayish border around the expression and make it as background.   
                        exp.FillRect(batch, position, FOCUSED_FILL_COLOR, transform);
                        exp.DrawBorder(batch, position, FOCUSED_BORDER_COLOR, transform);
                    }

                    // Draw a cursor...
                    var rc = exp.Measure();
                    // The caret is 2 pixels shorter than the node but never taller than 45: a node
                    // 30 tall gets 28, and one 80 tall gets 45.
                    int height = Math.Min(45, (int)rc.Y - 2);

                    // An empty top-level text slot gets a taller, 60-pixel caret.
                    if (exp.Parent == null && exp.IsText() && ((TextExpression)exp).Text == string.Empty)
                    {
                        height = 60;
                    }

                    // This batch is ended at the bottom of the block whether or not the caret is
                    // drawn in the current blink phase.
                    batch.Begin(
                        SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                        DepthStencilState.None, ScissorEnabled, null, transform
                        );

                    // The caret's x offset inside the node is a prefix width for numbers and text,
                    // the full width for other nodes reporting IsLastIndex, and 0 (the left edge)
                    // otherwise.
                    float width = 0f;
                    // Get a cursor X-axis offset if the expression is left-side of binary expression...
                    if (exp is Number)
                    {
                        int index = exp.GetCursorIndex();
                        if (index > 0)
                        {
                            // Example: for a Number printed as 123 with cursor index 2, the offset
                            // is the scaled width of "12"; index 0 leaves the caret at the left
                            // edge.
                            width = ((Number)exp).MeasureNumber(index).X;
                        }
                    }
                    else if (exp is TextExpression)
                    {
                        int index = exp.GetCursorIndex();
                        if (index > 0)
                        {
                            // Brackets and '$' placeholders in the prefix are measured the way
                            // they are drawn, so the caret also lands correctly after inner
                            // expressions.
                            width = ((TextExpression)exp).MeasureText(index).X;
                        }
                    }
                    else if (exp.IsLastIndex())
                    {
                        width = rc.X;
                    }

                    // Calculate a cursor area...
                    int x = (int)(position.X + width);
                    // This y, sent to SetCursorPos, sits a full caret height above the node's
                    // vertical centre, while the bar drawn below starts half a height above it.
                    // Example: position.Y 10, a node 40 tall and height 38 give y = 10 + 20 − 38 =
                    // −8, while the bar's top is at 11.
                    int y = (int)(position.Y + rc.Y / 2f) - height;

                    // Draw the cursor while it is in its visible blink phase...
                    if (exp.IsCursorVisible())
                    {
                        // A 2-pixel-wide bar of the chosen height, centred on the node's middle
                        // line.
                        batch.Draw(
                            Textures.Background,
                            new Microsoft.Xna.Framework.Rectangle(x, (int)(position.Y + rc.Y / 2f - height / 2f), 2,
                                height),
                            CURSOR_COLOR
                            );
                    }

                    // x and y are computed from position, before transform is applied.
                    if (x != MathExtensions.lastCursorPosX || y != lastCursorPosY)
                    {
                        lastCursorPosX = x;
                        lastCursorPosY = y;
                        InputExtensions.SetCursorPos(x, y);
                    }

                    // Ends the batch begun above whether or not the caret was drawn.
                    batch.End();
                }

                // The first matching type test wins. Transpose and Inverse are tested before
                // UnaryExpression and BinaryExpression, and DifferentParametersExpression comes
                // last; a node matching none of them gets only the decorations drawn above.
                if (exp is TextExpression)
                {
                    ((TextExpression)exp).DrawText(batch, position, transform);
                }
                else if (exp is Number)
                {
                    ((Number)exp).DrawNumber(batch, position, transform);
                }
                else if (exp is Variable)
                {
                    ((Variable)exp).DrawVariable(batch, position, transform);
                }
                else if (exp is Transpose)
                {
                    ((Transpose)exp).DrawTranspose(batch, position, transform);
                }
                else if (exp is Inverse)
                {
                    ((Inverse)exp).DrawInverse(batch, position, transform);
                }
                else if (exp is UnaryExpression)
                {
                    ((UnaryExpression)exp).DrawUnary(batch, position, transform);
                }
                else if (exp is BinaryExpression)
                {
                    ((BinaryExpression)exp).DrawBinary(batch, position, transform);
                }
                else if (exp is Expressions.Matrices.Matrix)
                {
                    ((Expressions.Matrices.Matrix)exp).DrawMatrix(batch, position, transform);
                }
                else if (exp is Vector)
                {
                    ((Vector)exp).DrawVector(batch, position, transform);
                }
                else if (exp is Sum)
                {
                    ((Sum)exp).DrawSum(batch, position, transform);
                }
                else if (exp is Product)
                {
                    ((Product)exp).DrawProduct(batch, position, transform);
                }
                else if (exp is DefiniteIntegral)
                {
                    ((DefiniteIntegral)exp).DrawIntegral(batch, position, transform);
                }
                else if (exp is Derivative)
                {
                    ((Derivative)exp).DrawDerivative(batch, position, transform);
                }
                else if (exp is NDerivative)
                {
                    ((NDerivative)exp).DrawNDerivative(batch, position, transform);
                }
                else if (exp is MultiCondition)
                {
                    ((MultiCondition)exp).DrawMultiCondition(batch, position, transform);
                }
                else if (exp is Condition)
                {
                    ((Condition)exp).DrawCondition(batch, position, transform);
                }
                else if (exp is Solve)
                {
                    ((Solve)exp).DrawSolve(batch, position, transform);
                }
                else if (exp is DifferentParametersExpression)
                {
                    // Function-call layout: the function name, then the arguments inside round
                    // brackets, separated by commas.
                    exp.DrawExpression(batch, position, transform,
                        ((DifferentParametersExpression)exp).Arguments);
                }
            }
        }

        /// <summary>
        /// Builds a left curly brace of the given height from five texture pieces. From top to
        /// bottom these are an upper cap, a stretched strip, a middle piece centred at height/2, a
        /// second strip and a lower cap ending at the bottom. Each strip is stretched to 40 pixels
        /// wide.
        /// </summary>
        private static void DrawCurlyBracketLeft(SpriteBatch batch, Vector2 position, float height, Color color, Matrix transform)
        {
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.Draw(
                Textures.CurlyBracketUpperLeft,
                position,
                color
                );
            // MathHelper.Distance is the absolute difference, so this strip starts at y + 30 and
            // runs to just past the middle piece's top. Example: height 150 gives |30 − 43.5| =
            // 13.5, rounded up to 14, plus 1, for 15 pixels.
            int upperStripHeight = (int)Math.Ceiling(Microsoft.Xna.Framework.MathHelper.Distance(30, height / 2 - 31.5f))+1;
            batch.Draw(
                Textures.CurlyBracketLineLeft,
               new Rectangle((int)Math.Ceiling( position.X), (int)Math.Floor(position.Y + 30), 40, upperStripHeight),
                color
                );

            // The lower strip spans from the middle piece's bottom (height/2 + 31.5) to 30 pixels
            // above the bottom. For height 150 that is |106.5 − 120| = 13.5, rounded up to 14
            // pixels.
            var lowerStripHeight = (int)Math.Ceiling(Microsoft.Xna.Framework.MathHelper.Distance((height / 2f) + 31.5f, height - 30));
            batch.Draw(
                 Textures.CurlyBracketLineLeft,
                 new Rectangle((int)Math.Ceiling(position.X), (int)Math.Floor(position.Y + (height / 2f) + 31.5f), 40, lowerStripHeight),
                 color
                 );

            // Drawn after both strips, so its texture covers the place where they meet in the
            // middle.
            batch.Draw(
                Textures.CurlyBracketMidLeft,
                position + new Vector2(0, height / 2 - 31.5f),
                color
                );

            batch.Draw(
                Textures.CurlyBracketLowerLeft,
                position + new Vector2(0, height - 31),
                color
                );
            batch.End();
        }

        /// <summary>
        /// Maps a point to an insertion index in exp.Text, using the character rectangles recorded
        /// by the last DrawText of exp. A hit in a rectangle's right half returns the index after
        /// that character, and a hit in its left half the index before it. A point outside every
        /// rectangle, or text not drawn since the tables were cleared, yields 0.
        /// </summary>
        public static int FindCursorIndex(this TextExpression exp, float x, float y)
        {
            if (string.IsNullOrEmpty(exp.Text))
                return 0;

            var regions = exp.GetCharacterRegions();
            for (int i = 0; i < regions.Length; i++)
            {
                var rc = regions[i];
                if (rc.Contains(x, y))
                {
                    // Example: if character 2 occupies x 40 to 60, then x = 55 is past the
                    // midpoint 50 and the caret goes to 3, while x = 45 gives 2.
                    if (x >= rc.Left + rc.Width / 2)
                        return i + 1;
                    else
                        return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns a new array copied from the recorded list, or an empty array when exp has no
        /// recorded rectangles.
        /// </summary>
        public static RectangleF[] GetCharacterRegions(this TextExpression exp)
        {
            if (characterBounds.ContainsKey(exp))
                return characterBounds[exp].ToArray();

            return new RectangleF[0];
        }

        /// <summary>
        /// Draws a text expression character by character along one middle line, recording each
        /// character's rectangle for hit testing. Operators use full alpha; other characters use
        /// 0.9 when exp has focus and 0.8 otherwise. A '$' marks where an inner expression is
        /// drawn, and round brackets stretch to the text's full height.
        /// </summary>
        private static void DrawText(this TextExpression exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var rc = exp.Measure();
            float scale = exp.GetScale();
            float bright = 0.9f;
            float width = 0f;

            if (!exp.IsFocused())
            {
                bright = 0.8f;
            }

            // An empty top-level slot gets neither a background nor a hint.
            if (exp.IsEmpty() && exp.Parent != null)
            {
                // Matrix and vector cells already get their own bordered box from DrawMatrix and
                // DrawVector, so the faint background is left out there.
                if (!exp.Parent.IsMatrix() && !exp.Parent.IsVector())
                    exp.DrawBackground(batch, position, Color.White * 0.03f, transform);

                // Draw a hint
                var hint = exp.GetHint();
                if (!string.IsNullOrEmpty(hint))
                {
                    // The hint is drawn in square brackets, for example "divisor" becomes
                    // "[divisor]", in the hint font, light grey, at 80 percent of the node scale.
                    hint = "[" + hint + "]";

                    width = 0;
                    var font = Fonts.Hint;
                    foreach (var ch in hint)
                    {
                        // This is the same size call MeasureText uses for hints, so the drawn
                        // glyphs line up with the measured box; each glyph is vertically centred
                        // in rc.
                        Vector2 size = MeasureCharacter(ch, font, true) * scale * 0.8f;
                        float y = rc.Y / 2 - size.Y / 2;
                        DrawCharacter(ch, font, batch, new Vector2(position.X + width, position.Y + y), new Color(200, 200, 200) * bright, scale * 0.8f, transform);
                        AddCharacterBounds(exp, new RectangleF(position.X + width, position.Y + y, size.X, size.Y));
                        width += size.X;
                    }
                }
            }

            // Text characters start again from the left edge. An empty slot has no text
            // characters, so only hint rectangles are recorded for it.
            width = 0;

            int innerIndex = 0;
            foreach (var ch in exp.Text)
            {
                if (ch == '$')
                {
                    // GetExpression is given the character's position in Text, not the count of
                    // '$' seen so far. The inner node is shifted so that its GetCenterY lands on
                    // the text's middle line.
                    var innerExp = exp.GetExpression(innerIndex);
                    var innerSize = innerExp.Measure();
                    innerExp.Draw(batch, new Vector2(position.X + width, position.Y + rc.Y / 2 - innerExp.GetCenterY()), transform);
                    AddCharacterBounds(exp, new RectangleF(position.X + width, position.Y + rc.Y / 2 - innerExp.GetCenterY(), innerSize.X, innerSize.Y));
                    width += innerSize.X;
                }
                else if (ch == '(')
                {
                    // The bracket height is the whole text height, which equals the maxY that
                    // MeasureText uses, so widths here and there agree.
                    var br = MeasureBracket(rc.Y);
                    DrawOpenBracket(batch, position + new Vector2(width, 0), rc.Y, Color.White, transform);
                    AddCharacterBounds(exp, new RectangleF(position.X + width, position.Y, br.X, br.Y));
                    width += br.X;
                }
                else if (ch == ')')
                {
                    var br = MeasureBracket(rc.Y);
                    DrawCloseBracket(batch, position + new Vector2(width, 0), rc.Y, Color.White, transform);
                    AddCharacterBounds(exp, new RectangleF(position.X + width, position.Y, br.X, br.Y));
                    width += br.X;
                }
                else
                {
                    Vector2 size = MeasureCharacter(ch) * scale;
                    float y = rc.Y / 2 - size.Y / 2;
                    // Operators skip the dimming factor and draw at full opacity.
                    DrawCharacter(ch, batch, new Vector2(position.X + width, position.Y + y), InputHelper.IsOperator(ch) ? 1f : bright, scale, transform);
                    AddCharacterBounds(exp, new RectangleF(position.X + width, position.Y + y, size.X, size.Y));
                    width += size.X;
                }

                // Advances for every character, keeping innerIndex equal to the current
                // character's position.
                innerIndex++;
            }
        }
        /// <summary>
        /// Picks the drawing routine for a binary node. The type tests must stay in step with
        /// MeasureBinary's, so that each layout is drawn inside the box measured for it.
        /// </summary>
        private static void DrawBinary(this BinaryExpression exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            if (exp is Add)
            {
                ((Add)exp).DrawAdd(batch, position, transform);
            }
            else if (exp is Sub)
            {
                ((Sub)exp).DrawSub(batch, position, transform);
            }
            else if (exp is Mul)
            {
                ((Mul)exp).DrawMul(batch, position, transform);
                return;
            }
            else if (exp is Div)
            {
                ((Div)exp).DrawDiv(batch, position, transform);
                return;
            }
            else if (exp is Pow)
            {
                ((Pow)exp).DrawPow(batch, position, transform);
                return;
            }
            else if (exp is Root)
            {
                ((Root)exp).DrawRoot(batch, position, transform);
                return;
            }
            else if (exp is Log)
            {
                ((Log)exp).DrawLog(batch, position, transform);
                return;
            }
            else if (exp is Mod || exp is nPr || exp is nCr)
            {
                // Mod, nPr and nCr use the function-call layout with Left and Right as its two
                // arguments, matching MeasureBinary's use of MeasureExpression.
                exp.DrawExpression(batch, position, transform, new[] { exp.Left, exp.Right });
                return;
            }
            else
            {
                // Comparison and logical operators: left, the sign MeasureBinary measures (Equal
                // as "="), then right, each centred on the taller side.
                string sign = exp is Equal ? "=" : InputHelper.GetOperatorChar(exp).ToString();
                // The sign is drawn and measured at scale 1 whatever GetScale returns, as in
                // MeasureBinary. The right operand's x depends on this width, so MeasureBinary's
                // symbol for each type must be the same character drawn here.
                var leftSize = exp.Left.Measure();
                var rightSize = exp.Right.Measure();
                var signSize = MathFont.MeasureString(sign);
                var maxSize = System.Math.Max(leftSize.Y, rightSize.Y);

                // Both operands and the sign are vertically centred on the taller operand's
                // height.
                exp.Left.Draw(batch, new Vector2(position.X, position.Y + maxSize / 2 - leftSize.Y / 2), transform);
                DrawString(sign, batch, new Vector2(position.X + leftSize.X, (int)Math.Ceiling(position.Y + maxSize / 2 - signSize.Y / 2)), 1f, 1f, transform);
                exp.Right.Draw(batch, new Vector2(position.X + leftSize.X + signSize.X, position.Y + maxSize / 2 - rightSize.Y / 2), transform);
            }
        }
        /// <summary>
        /// Draws a round bracket texture inside a slot of MeasureBracket(height); the texture is 6
        /// pixels narrower than the slot and centred, leaving 3 pixels on each side. Example:
        /// height 84 gives a 20-pixel slot and a 14-pixel-wide texture starting 3 pixels in.
        /// </summary>
        private static void DrawOpenBracket(SpriteBatch batch, Vector2 position, float height, Color color, Matrix transform)
        {

            var size = MeasureBracket(height);
            var actualSize = size;
            size.X -= 6;

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // The vertical term is always 0 because size.Y was not changed, so only the horizontal
            // margin applies.
            batch.Draw(
                Textures.OpenBracket,
                new Rectangle((int)(position.X + (actualSize.X - size.X) / 2), (int)(position.Y + (actualSize.Y - size.Y) / 2), (int)size.X, (int)size.Y),
                color
                );

            batch.End();
        }
        /// <summary>
        /// Draws a square bracket 12 pixels wide from three rectangles of Textures.Background: a
        /// vertical bar thickness pixels wide, plus top and bottom bars 12 pixels long. The
        /// vertical bar samples a 10 × 10 source patch at (0, 55), while the horizontal bars use
        /// the whole texture.
        /// </summary>
        private static void DrawOpenSquareBracket(SpriteBatch batch, Vector2 position, float height, Color color, Matrix transform, int thickness = 3)
        {
            // Draw open square bracket...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Left part...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)Math.Floor(position.X), (int)position.Y + 2, thickness, (int)height - 3),
                new Rectangle(0, 55, 10, 10),
                color
                );
            //Upper part...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)Math.Floor(position.X), (int)position.Y, 12, thickness),
                color
                );
            // Lower part...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)Math.Floor(position.X), (int)(position.Y + height - 3), 12, thickness),
                color
                );

            batch.End();
        }
        /// <summary>
        /// Mirror of DrawOpenBracket using the close texture and the same 3-pixel side margins, so
        /// a pair drawn at the same height has matching widths.
        /// </summary>
        private static void DrawCloseBracket(SpriteBatch batch, Vector2 position, float height, Color color, Matrix transform)
        {
            var size = MeasureBracket(height);
            var actualSize = size;
            size.X -= 6;

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.Draw(
                Textures.CloseBracket,
                new Rectangle((int)(position.X + (actualSize.X - size.X) /2), (int)(position.Y + (actualSize.Y - size.Y) / 2), (int)size.X, (int)size.Y),
                color
                );

            batch.End();
        }
        /// <summary>
        /// Right-hand counterpart: the vertical bar sits at the right edge of the 12-pixel box (x +
        /// 12 − thickness), and the top and bottom bars run the full 12 pixels. Example: thickness
        /// 2 puts the bar at x + 10.
        /// </summary>
        private static void DrawCloseSquareBracket(SpriteBatch batch, Vector2 position, float height, Color color, Matrix transform, int thickness = 3)
        {
            // Draw close square bracket...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Right part...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)Math.Floor(position.X + 12 - thickness), (int)position.Y + thickness, thickness, (int)height - thickness),
                new Rectangle(0, 55, 10, 10),
                color
                );
            //Upper part...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)Math.Floor(position.X), (int)position.Y, 12, thickness),
                color
                );
            // Lower part...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)Math.Floor(position.X), (int)(position.Y + height - thickness), 12, thickness),
                color
                );

            batch.End();
        }
        /// <summary>
        /// Draws name(arg1, arg2, …) in the same geometry that MeasureExpression adds up: the
        /// name's width, 3 pixels, a BRACKET_WIDTH slot, the arguments and commas, and a closing
        /// slot. maxY starts at the name's height and grows with the tallest argument, and the
        /// brackets are sized to it. The name and commas are placed at maxY/2 − name height/2 + 2.
        /// </summary>
        private static void DrawExpression(this IExpression exp, SpriteBatch batch, Vector2 position, Matrix transform, params IExpression[] arguments)
        {
            string name = exp.GetFunctionName();
            float scale = exp.GetScale();
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            var rc = exp.Measure();
            var brackets = MeasureBracket();

            var funcSize = MathFont.MeasureString(name) * scale;
            var commaSize = MathFont.MeasureString(",") * scale;

            // Для центрирования скобок по высоте аргументов...
            float maxY = funcSize.Y;
            // Ширина всех аргументов...
            float width = 0;
            bool first = true;

            if (arguments != null)
            {
                foreach (var arg in arguments)
                {
                    var argSize = arg.Measure();
                    if (argSize.Y > maxY)
                        maxY = argSize.Y;

                    if (!first)
                    {
                        // Each comma is placed using maxY as known at that point of the loop, so
                        // its height reflects only the arguments seen so far.
                        batch.Begin(
                            SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                            DepthStencilState.None, ScissorEnabled, null, transform
                        );
                        batch.DrawString(MathFont, ",", new Vector2(position.X + funcSize.X + brackets.X + 3 + width, position.Y + maxY / 2 - funcSize.Y / 2 + 2), color, 0, Vector2.Zero, scale, SpriteEffects.None, 0f);
                        batch.End();
                        width += commaSize.X;
                    }

                    // Arguments are centred on rc.Y, the height returned by Measure, which for
                    // function calls is MeasureExpression's maxY.
                    arg.Draw(batch, new Vector2(position.X + funcSize.X + brackets.X + 3 + width, position.Y + rc.Y / 2 - argSize.Y / 2), transform);
                    width += argSize.X;
                    first = false;
                }
            }

            // With no arguments, or only zero-width ones, the inner width becomes 7 so the two
            // brackets do not touch.
            width = System.Math.Max(width, 7);

            // The slots are BRACKET_WIDTH wide, while the bracket box is MeasureBracket(maxY) and
            // starts at the slot's left edge. Example: for maxY 42 the box is 13 wide inside a
            // 20-pixel slot.
            DrawOpenBracket(batch, position + new Vector2(funcSize.X + 3, 0), maxY, color, transform);
            // The closing bracket starts after the name, 3 pixels, the opening slot and the total
            // argument width.
            DrawCloseBracket(batch, new Vector2(position.X + funcSize.X + width + brackets.X + 3, position.Y), maxY,
                color, transform);

            // Draw a function's name...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
            );
            batch.DrawString(
                MathFont, name,
                new Vector2(position.X, position.Y + maxY / 2 - funcSize.Y / 2 + 2),
                color, 0, Vector2.Zero, scale, SpriteEffects.None, 0f);
            batch.End();
        }
        /// <summary>
        /// Dispatches unary nodes that have special layouts. All others are drawn as name(argument)
        /// with brackets sized to the argument's height, which MeasureUnary matches with name width
        /// + two bracket widths + 5 + argument width.
        /// </summary>
        private static void DrawUnary(this UnaryExpression exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            if (exp is Sqrt)
            {
                ((Sqrt)exp).DrawSqrt(batch, position, transform);
            }
            else if (exp is UnaryMinus)
            {
                ((UnaryMinus)exp).DrawUnaryMinus(batch, position, transform);
            }
            else if (exp is Abs)
            {
                ((Abs)exp).DrawAbs(batch, position, transform);
            }
            else if (exp is Floor)
            {
                ((Floor)exp).DrawFloor(batch, position, transform);
            }
            else if (exp is Ceil)
            {
                ((Ceil)exp).DrawCeil(batch, position, transform);
            }
            else if (exp is RoundUnary)
            {
                ((RoundUnary)exp).DrawRound(batch, position, transform);
            }
            else
            {
                float scale = exp.GetScale();
                Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

                string name = exp.GetFunctionName();
                // A type whose lowercased name is phase is shown as arg.
                if (name == "phase")
                    name = "arg";

                var argSize = exp.Argument.Measure();

                var brackets = MeasureBracket(argSize.Y);

                var funcSize = MathFont.MeasureString(name) * scale;

                DrawOpenBracket(batch, position + new Vector2(funcSize.X + 3, 0), argSize.Y, color, transform);

                // Draw an argument...
                exp.Argument.Draw(batch, new Vector2(position.X + funcSize.X + brackets.X + 3, position.Y + 1), transform);

                // The closing bracket starts right after the argument. The drawn content therefore
                // ends 2 pixels short of MeasureUnary's width, because the gap here is 3 pixels
                // rather than 5.
                DrawCloseBracket(batch, new Vector2(position.X + funcSize.X + argSize.X + brackets.X + 3, position.Y),
                    argSize.Y, color, transform);

                // Draw a function's name...
                batch.Begin(
                    SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp, DepthStencilState.None,
                    ScissorEnabled, null, transform
                    );
                // The name is vertically centred on the argument's height, with a 2-pixel drop.
                batch.DrawString(MathFont, name,
                    new Vector2(position.X, position.Y + argSize.Y / 2 - funcSize.Y / 2 + 2), color, 0,
                    Vector2.Zero, scale, SpriteEffects.None, 0f);
                batch.End();
            }
        }
        /// <summary>
        /// Draws a character from Fonts.ModernMath so that its visible glyph, rather than its
        /// padded cell, starts at position. It shifts left by half the difference between the
        /// glyph's cropping width and advance width, and up by the cropping's vertical offset, both
        /// scaled. Example: cropping width 40, advance 30 and cropping Y 10 at scale 0.8 give an
        /// offset of (−4, −8).
        /// </summary>
        public static void DrawGlyph(char c, SpriteBatch batch, Vector2 position, Color color, float scale, Matrix transform)
        {
            // Draw a full glyph of char, which says that this char uses padding...
            SpriteFont.Glyph glyph = Fonts.Glyphs[c];

            // Measure a size of glyph char...
            var size = MeasureGlyph(c, scale);

            float x = -(glyph.Cropping.Width - glyph.Width) * scale / 2;
            float y = 0 - glyph.Cropping.Y * scale;
            Vector2 offset = new Vector2(x, y);

            // Draw the char...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(Fonts.ModernMath, c.ToString(), position + offset, color,
                0, Vector2.Zero, scale, SpriteEffects.None, 0f);

            batch.End();
        }

        /// <summary>
        /// Draws one character with font after the same substitutions as ReplaceCharacter: *
        /// becomes ×, - becomes MINUS_OPERATOR, and ≡ becomes =. Relation and logic symbols shrink
        /// to 0.7, and +, ×, / and − shrink to 0.65. Each is centred on the height of a digit 9 at
        /// the original scale, then lowered by 2 pixels for +, / and −, or by 4 for every other
        /// character including ×.
        /// </summary>
        private static void DrawCharacter(char c, SpriteFont font, SpriteBatch batch, Vector2 position, Color color, float scale, Matrix transform)
        {
            if (c == '≡') c = '=';
            bool isStar = c == '*';
            if (isStar) c = '×';
            bool isMinus = c == '-';
            if (isMinus) c = '−';

            int y = 2;
            // Measured before any shrinking, so smaller symbols are centred against the full digit
            // height. Example: if "9" and "+" both measure 60 tall, "+" shrinks to 39 and the
            // offset is 10.5, plus 2 for y.
            Vector2 normalSize = font.MeasureString("9") * scale;
            Vector2 size = font.MeasureString(c.ToString()) * scale;

            // Если символ находится не вверху строки. 
            if ((c == '∠') || (c == '<') || (c == '>') || (c == '=') || (c == '≡') || (c == '≤') || (c == '≥') || (c == '≠') || (c == '&') || (c == '|') || (c == '⊻') || (c == '⊼') || (c == '⊽') || (c == '⊕') || (c == '~'))
            {
                // These factors must match MeasureCharacter's width factors, which shrink only the
                // width, so a shrunken symbol's advance equals its drawn width.
                scale *= 0.7f;
                size *= 0.7f;
            }
            // Если символ доллжен быть меньше.
            if ((c == '+') || isStar || (c == '/') || (c == '-') || isMinus)
            {
                size *= 0.65f;
                scale *= 0.65f;
            }
            else
            {
                y = 4;
            }

            // × is lowered by 4 like ordinary characters, not by 2 like the other minor operators.
            if (isStar)
                y = 4;

            var offset = new Vector2(0, normalSize.Y / 2 - size.Y / 2);

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(font, c.ToString(), position + offset + new Vector2(0, y), color,
                0, Vector2.Zero, scale, SpriteEffects.None, 0f);

            batch.End();
        }

        /// <summary>
        /// Colours a math-font character before drawing it: OrangeRed for characters InputHelper
        /// treats as variables, White otherwise. The whole colour is then scaled by alpha.
        /// </summary>
        private static void DrawCharacter(char c, SpriteBatch batch, Vector2 position, float alpha, float scale, Matrix transform)
        {
            Color color = Color.White;

            if (InputHelper.IsVariable(c))
            {
                color = VARIABLE_COLOR;
            }
            else if (InputHelper.IsConst(c))
            {
                color = CONSTANT_COLOR;
            }

            DrawCharacter(c, MathFont, batch, position, color * alpha, scale, transform);
        }

        /// <summary>
        /// Convenience overload that draws in white.
        /// </summary>
        private static void DrawString(string text, SpriteBatch batch, Vector2 position, float alpha, float scale, Matrix transform)
        {
            Color color = Color.White;
            DrawString(text, batch, position, alpha, scale, transform, color);
        }

        /// <summary>
        /// Draws the text unchanged in Fonts.ModernMath, with the colour scaled by alpha.
        /// </summary>
        private static void DrawString(string text, SpriteBatch batch, Vector2 position, float alpha, float scale, Matrix transform, Color color)
        {
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(Fonts.ModernMath, text, position, color * alpha, 0, Vector2.Zero, scale,
                SpriteEffects.None, 0f);

            batch.End();
        }

        /// <summary>
        /// Fills rect with the colour by stretching the Background texture over it.
        /// </summary>
        private static void FillRect(SpriteBatch batch, Microsoft.Xna.Framework.Rectangle rect, Color color, Matrix transform)
        {
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.Draw(Textures.Background, rect, color);

            batch.End();
        }
        /// <summary>
        /// Draw calls this for every root; it is also public, so callers can empty the table
        /// without drawing.
        /// </summary>
        public static void ClearExpressionRegions()
        {
            bounds.Clear();
        }
        public static void ClearCharacterRegions()
        {
            characterBounds.Clear();
        }
        /// <summary>
        /// Replaces any earlier rectangle for the same expression, so only its last drawn position
        /// is kept.
        /// </summary>
        public static void AddExpressionBounds(this IExpression exp, RectangleF rc)
        {
            bounds[exp] = rc;
        }
        /// <summary>
        /// Appends rather than replaces. A text expression drawn twice between clears therefore
        /// gets two sets of rectangles, and FindCursorIndex scans both in order.
        /// </summary>
        public static void AddCharacterBounds(this TextExpression exp, RectangleF rc)
        {
            if (!characterBounds.ContainsKey(exp))
            {
                characterBounds[exp] = new List<RectangleF>();
            }
            characterBounds[exp].Add(rc);
        }
        /// <summary>
        /// Returns the recorded expression whose rectangle contains (x, y) and has the shortest
        /// diagonal, which picks the smallest of several nested boxes, and outputs that rectangle
        /// in frame. With no containing rectangle, both the result and frame are null.
        /// RectangleF.Contains includes the left and top edges but not the right and bottom ones.
        /// </summary>
        public static IExpression Hit(float x, float y, out RectangleF? frame)
        {
            IExpression hitExpression = null;
            double shortestDiagonal = Double.MaxValue;
            frame = null;

            foreach (var expFrame in bounds)
            {
                if (expFrame.Value.Contains(x, y))
                {
                    var diagonal = Math.Sqrt(expFrame.Value.Width * expFrame.Value.Width +
                                           expFrame.Value.Height * expFrame.Value.Height);
                    // The comparison is strict, so on equal diagonals the first rectangle
                    // enumerated is kept. Example: if an outer 200 × 100 box (diagonal ≈ 223.6)
                    // and an inner 30 × 40 box (diagonal 50) both contain the point, the inner one
                    // is returned.
                    if (diagonal < shortestDiagonal)
                    {
                        shortestDiagonal = diagonal;
                        hitExpression = expFrame.Key;
                        frame = expFrame.Value;
                    }
                }
            }

            return hitExpression;
        }
        /// <summary>
        /// Outlines exp's measured box at position, 2 pixels thick.
        /// </summary>
        private static void DrawBorder(this IExpression exp, SpriteBatch batch, Vector2 position, Color color, Matrix transform)
        {
            var rc = exp.Measure();
            DrawBorder(batch, new Rectangle((int)position.X, (int)position.Y, (int)rc.X, (int)rc.Y), 2, color, transform);
        }
        /// <summary>
        /// Fills exp's measured box at position.
        /// </summary>
        private static void FillRect(this IExpression exp, SpriteBatch batch, Vector2 position, Color color, Matrix transform)
        {
            var rc = exp.Measure();
            FillRect(batch, new Rectangle((int)position.X, (int)position.Y, (int)rc.X, (int)rc.Y), color, transform);
        }

        /// <summary>
        /// Draws a border inside rect. The top and bottom bars are inset by borderSize at both ends
        /// so the corners are not painted twice, and the left and right bars take the full height.
        /// A borderSize of 0 or less draws nothing.
        /// </summary>
        private static void DrawBorder(SpriteBatch batch, Rectangle rect, int borderSize, Color color, Matrix transform)
        {
            if (borderSize > 0)
            {
                var x = rect.Left;
                var y = rect.Top;

                batch.Begin(
                    SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                    DepthStencilState.None, ScissorEnabled, null, transform);

                // The colour is scaled again by its own alpha over 256, which roughly squares the
                // opacity: FOCUSED_BORDER_COLOR, with alpha about 64, ends up at about a quarter
                // of its already faint value.
                batch.Draw(Textures.Background, new Microsoft.Xna.Framework.Rectangle(x + borderSize, y, rect.Width - borderSize - borderSize, borderSize), color * (color.A / 256f));
                batch.Draw(Textures.Background, new Microsoft.Xna.Framework.Rectangle(x + borderSize, y + rect.Height - borderSize, rect.Width - borderSize - borderSize, borderSize), color * (color.A / 256f));
                batch.Draw(Textures.Background, new Microsoft.Xna.Framework.Rectangle(x, y, borderSize, rect.Height), color * (color.A / 256f));

                batch.Draw(Textures.Background, new Microsoft.Xna.Framework.Rectangle(x + rect.Width - borderSize, y, borderSize, rect.Height), color * (color.A / 256f));

                batch.End();
            }
        }

        /// <summary>
        /// Fills exp's measured box; used behind empty text slots.
        /// </summary>
        private static void DrawBackground(this IExpression exp, SpriteBatch batch, Vector2 position, Color color, Matrix transform)
        {
            var rc = exp.Measure();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.Draw(Textures.Background, new Microsoft.Xna.Framework.Rectangle((int)position.X, (int)position.Y, (int)rc.X, (int)rc.Y), color);

            batch.End();
        }
        /// <summary>
        /// Returns a node's drawing scale. It starts from a factor for the node's place in its
        /// parent: exponents, root indices, log bases, limits of sums, products and integrals,
        /// matrix and vector cells, and parts of derivatives. The result is then the smaller of
        /// that factor and the parent's own scale. Scales therefore never grow with depth, but they
        /// do not multiply either: a sum limit (0.5) inside a matrix cell (0.8) gets 0.5, not 0.4.
        /// </summary>
        private static float GetScale(this IExpression exp)
        {
            float scale = 1f;

            if (exp.Parent is Pow && exp.IsRightNode())
            {
                int powCount = GetCountOfPows(exp);

                // An exponent gets 0.6, or 0.5 once two or more right-of-Pow links lie on its path
                // to the root, as for an exponent nested inside another exponent.
                scale = powCount > 1 ? 0.5f : 0.6f;
            }
            else if (exp.Parent is Root && exp.IsRightNode())
            {
                scale = 0.6f;
            }
            else if (exp.Parent is Expressions.Matrices.Matrix)
            {
                scale = 0.8f;
            }
            else if (exp.Parent is Vector)
            {
                scale = 0.8f;
            }
            else if (exp.Parent is Log && exp == ((Log)exp.Parent).Left)
            {
                // Log's Left, which DrawLog draws as the small base, is shrunk to 0.6.
                scale = 0.6f;
            }
            else if (exp.Parent is Sum && ((Sum)exp.Parent).Body != exp)
            {
                // Every child of a Sum except Body, meaning its limits and variable, gets 0.5.
                scale = 0.5f;
            }
            else if (exp.Parent is Product && ((Product)exp.Parent).Body != exp)
            {
                scale = 0.5f;
            }
            else if (exp.Parent is Derivative && exp is Variable)
            {
                scale = 0.8f;

                // A derivative variable inside a root's Right subtree gets 0.8 × 0.6 = 0.48
                // directly, since the Math.Min below would otherwise keep only the smaller of the
                // two factors.
                var root = exp.Parent.FindAncestor<Root>();
                if (root != null && exp.IsChildOf(root.Right))
                {
                    scale = 0.8f * 0.6f;
                }
            }
            else if (exp.Parent is NDerivative && exp is Variable)
            {
                scale = 0.9f;
            }
            else if (exp.Parent is NDerivative && exp == ((NDerivative)exp.Parent).Number)
            {
                // An NDerivative's order number gets 0.55.
                scale = 0.55f;
            }
            else if (exp.Parent is DefiniteIntegral && ((DefiniteIntegral)exp.Parent).Body != exp && ((DefiniteIntegral)exp.Parent).Variable != exp)
            {
                // Integral children other than Body and Variable, meaning the limits, get 0.5.
                scale = 0.5f;
            }

            // Recursion ends at the root, whose scale is its own factor.
            if (exp.Parent == null)
                return scale;

            return Math.Min(scale, exp.Parent.GetScale());
        }
        /// <summary>
        /// Counts the links from exp up to the root where a node is the right operand of a Pow,
        /// including exp's own link. Example: a node that is a Pow's right operand, inside a
        /// subtree that is itself another Pow's right operand, counts 2.
        /// </summary>
        private static int GetCountOfPows(IExpression exp)
        {
            int count = 0;

            IExpression item = exp;
            while (item.Parent != null)
            {
                if (item.Parent is Pow && item.IsRightNode())
                {
                    count++;
                }
                item = item.Parent;
            }
            return count;
        }
        // Измерение текста, которое содержится в этом выражении...
        private static Vector2 MeasureText(this TextExpression exp)
        {
            bool isExponent = exp.IsChildOfExponent();
            float scale = GetScale(exp);

            // Measured once and reused by every later text measurement.
            if (MinSize == Vector2.Zero)
                MinSize = MathFont.MeasureString("x");

            // Если это пустое выражение и содержит хинт, то необходимо измерить его.
            if (exp.IsEmpty())
            {
                // An empty slot with a hint is sized the way DrawText draws the hint: character
                // widths summed and the tallest height, at 80 percent of the node scale, with the
                // resulting width and height each raised to at least MinSize. An empty slot
                // without a hint falls through to the MinSize branch at the bottom.
                string hint = exp.GetHint();
                if (!string.IsNullOrEmpty(hint))
                {
                    hint = "[" + hint + "]";

                    // В длину будет складываться так, что если хинт сам настолько короткий, что не влезет в режим ниже, то установится минимальный размер выражения.
                    // Если будет высчитывать максимальное значение, то размер пустого выражения будет зависеть от максимального хинта в строке.
                    float width = 0;
                    float height = 0;
                    foreach (var ch in hint)
                    {
                        Vector2 chSize = MeasureCharacter(ch, Fonts.Hint) * scale * 0.8f;
                        width += chSize.X;
                        if (chSize.Y > height)
                            height = chSize.Y;
                    }

                    // The floor is the unscaled MinSize, so a short hint in an exponent is still
                    // as large as a full-size "x".
                    if (width < MinSize.X)
                        width = MinSize.X;
                    if (height < MinSize.Y)
                        height = MinSize.Y;

                    return new Vector2(width, height);
                }
            }

            Vector2 size = Vector2.Zero;
            if (!string.IsNullOrEmpty(exp.Text))
            {
                // Two passes. The first finds the tallest character or inner expression; the
                // second uses that height for every round bracket, so brackets stretch around tall
                // content. Example: "($)" around a fraction 120 tall gives maxY 120, and each
                // bracket becomes MeasureBracket(120), 24 wide (14 × 120 / 84 + 6 = 26, capped at
                // 24).
                float maxY = 0;
                int innerIndex = 0;

                // Найдем самый большой по высоте символ (получить максимальную высоту).
                foreach (var ch in exp.Text)
                {
                    Vector2 chSize = Vector2.Zero;

                    if (ch == '$')
                    {
                        // As in DrawText, the inner expression is fetched by character position.
                        chSize = exp.GetExpression(innerIndex).Measure();
                    }
                    else if (isExponent && ((ch == '(') || (ch == ')')))
                    {
                        // In this pass, brackets use the default bracket size times scale; only
                        // their height matters here, for finding maxY.
                        var br = MeasureBracket() * scale;
                        chSize = new Vector2(br.X, br.Y);
                    }
                    else if ((ch == '(') || (ch == ')'))
                    {
                        chSize = MeasureBracket() * scale;
                    }
                    else
                    {
                        chSize = MeasureCharacter(ch) * scale;
                    }

                    maxY = Math.Max(maxY, chSize.Y);
                    innerIndex++;
                }

                innerIndex = 0;

                foreach (var ch in exp.Text)
                {
                    Vector2 chSize = Vector2.Zero;

                    if (ch == '$')
                    {
                        chSize = exp.GetExpression(innerIndex).Measure();
                    }
                    else if (isExponent && (ch == '(' || ch == ')'))
                    {
                        var br = MeasureBracket(maxY);
                        chSize = new Vector2(br.X, br.Y);
                    }
                    else if (ch == '(' || ch == ')')
                    {
                        chSize = MeasureBracket(maxY);
                    }
                    else
                    {
                        chSize = MeasureCharacter(ch) * scale;
                    }

                    // Width is the sum of character widths; height is the tallest entry, which
                    // equals maxY.
                    size.X += chSize.X;
                    size.Y = Math.Max(size.Y, chSize.Y);

                    innerIndex++;
                }
            }
            else
            {
                // A null or empty text without a hint gets the "x" box at the node's scale, for
                // example 0.6 × MinSize in an exponent.
                size = MinSize * scale;
            }

            return size;
        }

        /// <summary>
        /// Измерить размер одной скобки.
        /// </summary>
        /// <returns>Возвращает размер скобки</returns>
        private static Vector2 MeasureBracket()
        {
            // The default bracket is BRACKET_WIDTH wide and as tall as "(" in MathFont, unscaled.
            return new Vector2(BRACKET_WIDTH, MathFont.MeasureString("(").Y);
        }

        /// <summary>
        /// Измерить размер скобки с определенной высотой.
        /// </summary>
        /// <param name="height">Высота скобки</param>
        private static Vector2 MeasureBracket(float height)
        {
            // Width grows with height, 14 pixels per 84 of height plus 6, capped at 24. Height 42
            // gives 13, 84 gives 20, 108 or more gives 24, and height 0 gives 6. The height is
            // returned unchanged.
            float ratio = height / 84;
            float width = 14 * ratio;
            width += 6;

            // Max. size...
            if (width > 24)
                width = 24;

            return new Vector2(width, height);
        }

        /// <summary>
        /// Determines the size of glyph character.
        /// </summary>
        /// <param name="c">Character.</param>
        /// <param name="scale">Scale.</param>
        public static Vector2 MeasureGlyph(char c, float scale)
        {
            // Uses the glyph's advance width and its texture height plus 2, both scaled, rather
            // than MeasureString's padded line height.
            var glyph = Fonts.Glyphs[c];
            return new Vector2(glyph.Width, glyph.BoundsInTexture.Height + 2) * scale;
        }

        /// <summary>
        /// Measures a character based on math font.
        /// </summary>
        /// <param name="c">The character.</param>
        private static Vector2 MeasureCharacter(char c)
        {
            return MeasureCharacter(c, MathFont);
        }

        /// <summary>
        /// The Unicode minus sign drawn in place of an ASCII hyphen.
        /// </summary>
        internal const char MINUS_OPERATOR = '−';

        /// <summary>
        /// Maps ASCII and alternative operators to the glyphs actually drawn: * to ×, - to
        /// MINUS_OPERATOR and ≡ to =; everything else passes through unchanged.
        /// </summary>
        private static char ReplaceCharacter(char c)
        {
            switch (c)
            {
                case '*':
                    return '×';
                case '-':
                    return MINUS_OPERATOR;
                case '≡':
                    return '=';
                default:
                    return c;
            }
        }

        /// <summary>
        /// Measures one character using the same substitutions as drawing. With padding the font's
        /// MeasureString size is used; without it, the glyph's advance width and texture height
        /// plus 2. Round brackets get BRACKET_WIDTH. Width is then scaled by 0.65 for +, ×, / and
        /// −, or 0.7 for relation and logic symbols, matching DrawCharacter's shrink, while height
        /// stays full so a line keeps one common height.
        /// </summary>
        private static Vector2 MeasureCharacter(char c, SpriteFont font, bool padding = true)
        {
            bool isStar = c == '*';
            if (isStar) c = '×';
            bool isMinus = c == '-';
            if (isMinus) c = MINUS_OPERATOR;
            if (c == '≡') c = '=';

            // Размер с использованием полного символа, который содержит пустоту.
            var glyph = padding ? SpriteFont.Glyph.Empty : Fonts.Glyphs[c];
            var size = padding ? font.MeasureString(c.ToString()) : new Vector2(glyph.Width, glyph.BoundsInTexture.Height + 2);

            if (c == '(' || c == ')')
                size.X = BRACKET_WIDTH;

            bool isMinor = ((c == '+') || isStar || (c == '/') || (c == '-') || isMinus);
            float widthFactor = isMinor ? 0.65f : 1;

            if ((c == '∠') || (c == '<') || (c == '>') || (c == '=') || (c == '≡') ||
                (c == '≤') || (c == '≥') || (c == '≠') || (c == '&') || (c == '|') || (c == '⊻') ||
                (c == '⊽') || (c == '⊼') || (c == '⊕') || (c == '~'))
            {
                widthFactor = 0.7f;
            }
            // Example: a + measured 40 wide comes out 26 wide, and its height is untouched.
            size.X *= widthFactor;
            return size;
        }

        /// <summary>
        /// Width of the first index characters of exp.Text, paired with the full text height; Draw
        /// uses the width as the caret's x offset. Brackets are sized with the full height, as in
        /// MeasureText's second pass, and an index at or past the end yields the whole width.
        /// </summary>
        private static Vector2 MeasureText(this TextExpression exp, int index)
        {
            bool isExponent = exp.IsChildOfExponent();
            float scale = GetScale(exp);
            Vector2 size = new Vector2(0, exp.Measure().Y);

            int innerIndex = 0;

            foreach (var ch in exp.Text)
            {
                if (innerIndex >= index)
                    break;

                Vector2 chSize = Vector2.Zero;

                if (ch == '$')
                {
                    chSize = exp.GetExpression(innerIndex).Measure();
                }
                else if (isExponent && ((ch == '(') || (ch == ')')))
                {
                    var br = MeasureBracket(size.Y);
                    chSize = new Vector2(br.X, br.Y);
                }
                else if ((ch == '(') || (ch == ')'))
                {
                    chSize = MeasureBracket(size.Y);
                }
                else
                {
                    chSize = MeasureCharacter(ch) * scale;
                }

                size.X += chSize.X;

                innerIndex++;
            }

            return size;
        }
        /// <summary>
        /// Returns the largest argument, or negative infinity when none is given.
        /// </summary>
        private static float Max(params float[] values)
        {
            float max = float.NegativeInfinity;
            foreach (var value in values)
                if (value > max)
                    max = value;
            return max;
        }
        /// <summary>
        /// Size of a unary node. Sqrt and UnaryMinus have their own measures, and Abs, Floor, Ceil
        /// and RoundUnary replace the name with a fixed 16 pixels for their bars. Every other
        /// function adds two brackets sized to the argument, plus 5 pixels, to its name width.
        /// Height is the taller of the name and the argument, plus 2.
        /// </summary>
        private static Vector2 MeasureUnary(this UnaryExpression unary)
        {
            // Determines the distance between a function's name and argument...
            const float padding = 5;

            if (unary is Sqrt)
            {
                return ((Sqrt)unary).MeasureSqrt();
            }
            else if (unary is UnaryMinus)
            {
                return ((UnaryMinus)unary).MeasureUnaryMinus();
            }

            // If it's just function, like as sin(...).
            float scale = GetScale(unary);
            var nameSize = MathFont.MeasureString(unary.GetFunctionName()) * scale;
            var argSize = unary.Argument.Measure();

            if (unary is Abs || unary is Floor || unary is Ceil || unary is RoundUnary)
            {
                // The 16 pixels hold DrawAbs-style bars: the argument starts at x + 8, and the
                // right bar sits at x + argument + 11 and is 2 wide, so the drawing ends 13 pixels
                // past the argument's width.
                nameSize.X = 16;
            }
            else
            {
                // If it's not a function...
                nameSize.X += (MeasureBracket(argSize.Y).X * 2 + padding);
            }

            // Example: a name 60 wide and an argument 40 × 50 give a bracket width of 14 × 50 / 84
            // + 6 ≈ 14.3, so width ≈ 60 + 28.7 + 5 + 40 = 133.7, and height max(name height, 50) +
            // 2.
            return new Vector2(nameSize.X + argSize.X, System.Math.Max(nameSize.Y, argSize.Y) + 2);
        }
        /// <summary>
        /// Size of a binary node. Pow, Div, Root and Log use dedicated measures, and Mod, nCr and
        /// nPr use the function-call measure. All others are laid out as the left operand, one
        /// unscaled symbol and the right operand side by side, with the taller operand's height.
        /// </summary>
        private static Vector2 MeasureBinary(this BinaryExpression binary)
        {
            if (binary is Pow)
            {
                return ((Pow)binary).MeasurePow();
            }
            else if (binary is Div)
            {
                return ((Div)binary).MeasureDiv();
            }
            else if (binary is Root)
            {
                return ((Root)binary).MeasureRoot();
            }
            else if (binary is Log)
            {
                return ((Log)binary).MeasureLog();
            }
            else if (binary is Mod || binary is nCr || binary is nPr)
            {
                return binary.MeasureExpression(binary.Left, binary.Right);
            }

            // Шаблон для текстовой части бинарного выражения.
            string text = string.Empty;

            if (binary is Add)
            {
                text = "+";
            }
            else if (binary is Sub)
            {
                text = "-";
            }
            else if (binary is Mul)
            {
                text = "x";
            }
            else if (binary is LessThan)
            {
                text = "<";
            }
            else if (binary is LessOrEqual)
            {
                text = "≤";
            }
            else if (binary is GreaterThan)
            {
                text = ">";
            }
            else if (binary is GreaterOrEqual)
            {
                text = "≥";
            }
            else if (binary is Equal)
            {
                text = "=";
            }
            else if (binary is NotEqual)
            {
                text = "≠";
            }
            else if (binary is XOr)
            {
                text = "⊕";
            }
            else if (binary is NAnd)
            {
                text = "⊼";
            }
            else if (binary is NOr)
            {
                text = "⊽";
            }
            else if (binary is Expressions.LogicalAndBitwise.Or || binary is Expressions.Programming.Or)
            {
                text = "|";
            }
            else if (binary is Expressions.LogicalAndBitwise.And || binary is Expressions.Programming.And)
            {
                text = "&";
            }
            else
            {
                // Any other binary type throws here, so measuring or drawing a tree that contains
                // one fails.
                throw new NotImplementedException();
            }

            var leftArgument = binary.Left.Measure();
            var rightArgument = binary.Right.Measure();
            var textSize = MathFont.MeasureString(text);
            return new Vector2(leftArgument.X + rightArgument.X + textSize.X, System.Math.Max(leftArgument.Y, rightArgument.Y));
        }
        private static Vector2 MeasureCondition(this Condition condition)
        {
            // DrawCondition centres both parts vertically on the taller of the two heights.
            var expSize = condition.Expression.Measure();
            var logicSize = condition.ConditionLogic.Measure();
            // The 76 px plus bracket width reserves room for the ", if" label, which DrawCondition
            // places 96 px after the expression.
            return new Vector2(expSize.X + logicSize.X + BRACKET_WIDTH + 76, System.Math.Max(expSize.Y, logicSize.Y));
        }
        /// <summary>
        /// Size of name(arg1, …) as DrawExpression lays it out: name width + two BRACKET_WIDTH
        /// slots + arguments and commas (at least 7) + 3. Height is the taller of the name and the
        /// tallest argument. Example: a name 70 wide, arguments 30 and 40 wide and a comma 10 wide
        /// give 70 + 40 + 80 + 3 = 193.
        /// </summary>
        private static Vector2 MeasureExpression(this IExpression exp, params IExpression[] arguments)
        {
            float scale = exp.GetScale();

            string name = exp.GetFunctionName();
            Vector2 brackets = MeasureBracket();

            var funcSize = MathFont.MeasureString(name) * scale;
            var commaSize = MathFont.MeasureString(",") * scale;

            // Для центрирования скобок по высоте аргументов...
            float maxY = funcSize.Y;
            // Ширина всех аргументов...
            float width = 0;
            bool first = true;

            if (arguments != null)
            {
                foreach (var arg in arguments)
                {
                    var argSize = arg.Measure();
                    if (argSize.Y > maxY)
                        maxY = argSize.Y;

                    if (!first)
                    {
                        width += commaSize.X;
                    }

                    width += argSize.X;
                    first = false;
                }
            }

            // The same 7-pixel floor as in DrawExpression, so an empty argument list keeps its
            // bracket spacing.
            width = System.Math.Max(width, 7);

            return new Vector2((funcSize.X + brackets.X * 2 + width + 3), maxY);
        }
        /// <summary>
        /// Determines a size of the expression.
        /// </summary>
        public static Vector2 Measure(this IExpression exp)
        {
            // A null node measures Vector2.Zero.
            Vector2 size = Vector2.Zero;

            if (exp != null)
            {
                // The first matching branch wins; Transpose and Inverse are tested before
                // UnaryExpression. The type tests placed below the parent-based checks are reached
                // only when those checks fail.
                if (exp is TextExpression)
                {
                    return ((TextExpression)exp).MeasureText();
                }
                if (exp is Number)
                {
                    return ((Number)exp).MeasureNumber();
                }
                else if (exp is Variable)
                {
                    return ((Variable)exp).MeasureVariable();
                }
                else if (exp is Transpose)
                {
                    return ((Transpose)exp).MeasureTranspose();
                }
                else if (exp is Inverse)
                {
                    return ((Inverse)exp).MeasureInverse();
                }
                else if (exp is UnaryExpression)
                {
                    return ((UnaryExpression)exp).MeasureUnary();
                }
                else if (exp is BinaryExpression)
                {
                    return ((BinaryExpression)exp).MeasureBinary();
                }
                else if (exp is Expressions.Matrices.Matrix)
                {
                    return ((Expressions.Matrices.Matrix)exp).MeasureMatrix();
                }
                else if (exp is Vector)
                {
                    return ((Vector)exp).MeasureVector();
                }
                else if (exp is Sum)
                {
                    return ((Sum)exp).MeasureSum();
                }
                else if (exp is Product)
                {
                    return ((Product)exp).MeasureProduct();
                }
                else if (exp is DefiniteIntegral)
                {
                    return ((DefiniteIntegral)exp).MeasureIntegral();
                }
                else if (exp is Derivative)
                {
                    return ((Derivative)exp).MeasureDerivative();
                }
                else if (exp is NDerivative)
                {
                    return ((NDerivative)exp).MeasureNDerivative();
                }
                else if (exp.IsBodyOfIntegral())
                {
                    // size is still Zero here, so these parent-based branches return a zero-height
                    // box only as wide as the given minimum: 24 for an integral body, and
                    // BRACKET_WIDTH inside a matrix, vector or fraction.
                    size.X = System.Math.Max(24, size.X);
                    return size;
                }
                else if (exp.Parent is Expressions.Matrices.Matrix || exp.Parent is Vector)
                {
                    size.X = System.Math.Max(BRACKET_WIDTH, size.X);
                    return size;
                }
                else if (exp.Parent is Div)
                {
                    size.X = System.Math.Max(BRACKET_WIDTH, size.X);
                    return size;
                }
                else if (exp is Condition)
                {
                    return ((Condition)exp).MeasureCondition();
                }
                else if (exp is MultiCondition)
                {
                    return ((MultiCondition)exp).MeasureMultiCondition();
                }
                else if (exp is Solve)
                {
                    return ((Solve)exp).MeasureSolve();
                }
                else if (exp is DifferentParametersExpression)
                {
                    var diff = (DifferentParametersExpression)exp;
                    // Function calls with any number of arguments share MeasureExpression with
                    // Mod, nPr and nCr.
                    return diff.MeasureExpression(diff.Arguments);
                }
            }

            // A type that matches no branch measures as zero and takes no space.
            return size;
        }
        /// <summary>
        /// Returns a spelled-out English description for a few function types and null for all
        /// others.
        /// </summary>
        private static string GetDescription(this IExpression exp)
        {
            if (exp is GCD)
                return "greatest common divisor";
            else if (exp is LCM)
                return "least common multiple";
            else if (exp is Mod)
                return "modulo";
            else if (exp is Sin)
                return "sine";
            else if (exp is Cos)
                return "cosine";
            else if (exp is Tan)
                return "tangent";
            else if (exp is UserFunction && (((UserFunction)exp).Function == "ans"))
                return "last anwser";
            else if (exp is nPr)
                return "number of permutations";
            else if (exp is nCr)
                return "number of combinations";
            else if (exp is Rand)
                return "random";
            else
                return null;
        }
        /// <summary>
        /// Returns the label shown in an empty slot. Mod gives dividend and divisor; GCD and LCM
        /// label their first two arguments m and n, and only when they have at least two; nPr and
        /// nCr label Left n and Right r. Any other placement returns null, and no hint is drawn.
        /// </summary>
        private static string GetHint(this IExpression exp)
        {
            if (exp.Parent is Mod)
            {
                if (exp == ((Mod)exp.Parent).Left)
                    return "dividend";
                if (exp == ((Mod)exp.Parent).Right)
                    return "divisor";
            }
            else if (exp.Parent is GCD)
            {
                if (((GCD)exp.Parent).Arguments.Length > 1)
                {
                    if (exp == ((GCD)exp.Parent).Arguments[0])
                        return "m";
                    if (exp == ((GCD)exp.Parent).Arguments[1])
                        return "n";
                }
            }
            else if (exp.Parent is LCM)
            {
                if (((LCM)exp.Parent).Arguments.Length > 1)
                {
                    if (exp == ((LCM)exp.Parent).Arguments[0])
                        return "m";
                    if (exp == ((LCM)exp.Parent).Arguments[1])
                        return "n";
                }
            }
            else if (exp.Parent is nPr)
            {
                if (exp.IsLeftNode())
                    return "n";
                if (exp.IsRightNode())
                    return "r";
            }
            else if (exp.Parent is nCr)
            {
                if (exp.IsLeftNode())
                    return "n";
                if (exp.IsRightNode())
                    return "r";
            }
            return null;
        }
        /// <summary>
        /// Returns the text drawn as a function's name: a user function's own name, fixed names for
        /// a few types, and otherwise the lowercased runtime type name with arc prefixes shortened.
        /// Example: a type named Arcsin gives "arcsin" and then "asin"; Sin gives "sin".
        /// </summary>
        private static string GetFunctionName(this IExpression exp)
        {
            if (exp is UserFunction) return ((UserFunction)exp).Function;
            if (exp is Determinant) return "det";
            if (exp is Inverse) return "inverse";
            if (exp is Transpose) return "transpose";
            if (exp is Phase) return "arg";
            if (exp is nPr) return "nPr";
            if (exp is nCr) return "nCr";
            var type = exp.GetType();
            var name = type.Name.ToLower();
            name = name.Replace("arcsin", "asin");
            name = name.Replace("arccos", "acos");
            name = name.Replace("arccot", "acot");
            name = name.Replace("arctan", "atan");
            return name;
        }
        /// <summary>
        /// Distance from a node's top to its visual middle line, which DrawText uses to line up an
        /// inner expression with the text's middle. A node that stands alone (IsSingleExpression)
        /// uses half its height. A nested fraction uses the row of its bar, numerator height + 2,
        /// matching DrawDiv. A nested power uses the middle of its base, which DrawPow places at
        /// exponent height − distance.
        /// </summary>
        public static float GetCenterY(this IExpression exp)
        {
            if (!exp.IsSingleExpression())
            {
                if (exp is Div)
                {
                    return ((Div)exp).Left.Measure().Y + 2;
                }

                if (exp is Pow)
                {
                    var pow = ((Pow)exp);

                    // A base that contains an inner expression uses a distance of 22 instead of
                    // 38, the same rule as in DrawPow and MeasurePow.
                    bool baseHasExpression = pow.Left.AsText().ContainsExpression();
                    int distance = baseHasExpression ? 22 : 38;

                    var left = pow.Left.Measure();

                    // Example: an exponent 36 tall over a plain base 60 tall gives 36 − 38 + 30 =
                    // 28.
                    return pow.Right.Measure().Y - distance + (left.Y / 2);
                }
            }

            return exp.Measure().Y / 2;
        }
        /// <summary>
        /// True for a root node (or null), and for a node that is the sole content of a text parent
        /// whose text is exactly "$". Div, Pow and GetCenterY skip their nested-layout adjustments
        /// for such nodes.
        /// </summary>
        public static bool IsSingleExpression(this IExpression exp)
        {
            if (exp?.Parent == null)
                return true;

            if (exp.Parent is TextExpression && ((TextExpression)exp.Parent).Text == "$")
                return true;

            return false;
        }
        /// <summary>
        /// Draws an n-th root. The Right operand, measured as maxSize, sits at the top left. The
        /// sign is assembled from four slices of Textures.RootExpression scaled to the Left
        /// operand's height, and the Left operand (minSize) is drawn under it. The slices' x
        /// positions must match MeasureRoot's width arithmetic.
        /// </summary>
        private static void DrawRoot(this Root exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var size = exp.Measure();
            var maxSize = exp.Right.Measure();
            var minSize = exp.Left.Measure();
            var color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White * 0.9f;

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // The 0.48 ratio sets how far the sign drops below a tall Right operand; MeasureRoot
            // uses the same constant.
            const float ratio = 0.48f;

            // Underline size ratio
            float ulRatioY = minSize.Y / Textures.RootExpression.Height;
            // Slices are drawn minSize.Y tall. ulRatioY is that height divided by the texture's
            // height, and the fixed-width slices have their source widths scaled by it.
            float ulRatioX = 340 * ulRatioY;
            float ulWidth = 30 * ulRatioY;
            // The sign moves down by however much the Right operand's height exceeds 48 percent of
            // (Left height + 6). Example: Right 40 tall and Left 60 tall give 40 − 66 × 0.48 =
            // 8.32.
            float minOffsetY = Math.Max(0, (maxSize.Y) - (minSize.Y + 6) * ratio);

            batch.Draw(
                Textures.RootExpression,
                new Rectangle((int)position.X, (int)(position.Y + minOffsetY), (int)ulWidth, (int)minSize.Y),
                new Rectangle(0, 0, 30, 512),
                color
                );

            // This slice is stretched under the Right operand (its width minus 5), so a wide index
            // widens the sign.
            batch.Draw(
                Textures.RootExpression,
                new Rectangle((int)(position.X + ulWidth - 1), (int)(position.Y + minOffsetY), (int)(Math.Max(0, maxSize.X - 5)), (int)minSize.Y),
                new Rectangle(50, 0, 60, 512),
                color
                );

            batch.Draw(
                Textures.RootExpression,
                new Rectangle((int)(position.X + maxSize.X - 6), (int)(position.Y + minOffsetY), (int)(ulRatioX), (int)minSize.Y),
                new Rectangle(90, 0, 340, 512),
                color
                );

            // The last slice spans the Left operand's width plus 4 pixels and starts where the
            // Left operand is drawn below it.
            batch.Draw(
                Textures.RootExpression,
                new Rectangle((int)(position.X + maxSize.X + ulRatioX - 7), (int)(position.Y + minOffsetY), (int)minSize.X + 4, (int)minSize.Y),
                new Rectangle(440, 0, 460, 512),
                color
                );
            batch.End();

            // The Right operand drops only if 48 percent of the whole box's height exceeds its own
            // height. Continuing the example: the box is 60 + 6 + 8.32 = 74.32 tall, 48 percent of
            // that is 35.7, which is less than 40, so the offset is 0.
            float maxOffsetY = Math.Max(0, (size.Y * ratio) - maxSize.Y);

            exp.Right.Draw(batch, new Vector2(position.X, position.Y + maxOffsetY), transform);
            exp.Left.Draw(batch, new Vector2(position.X + maxSize.X + ulRatioX - 7, position.Y + 6 + minOffsetY), transform);
        }
        /// <summary>
        /// Width is Right width + 340 × ulRatioY − 7 + Left width + 5, matching where DrawRoot puts
        /// the Left operand, plus a margin. Height is Left height + 6 + the sign's drop.
        /// </summary>
        private static Vector2 MeasureRoot(this Root exp)
        {
            var maxSize = exp.Right.Measure();
            var minSize = exp.Left.Measure();
            const float ratio = 0.48f;
            float minOffsetY = Math.Max(0, maxSize.Y - (minSize.Y + 6) * ratio);
            float ulRatioY = minSize.Y / Textures.RootExpression.Height;
            float ulRatioX = 340 * ulRatioY;

            // Overall width is max width + root expression width...
            float width = maxSize.X + ulRatioX - 7 + minSize.X + 5;
            // Overall height is height of left exp. + 6 + min offset between max expression and left expression...
            float height = minSize.Y + 6 + minOffsetY;

            return new Vector2(width, height);
        }
        /// <summary>
        /// Draws √ from two slices of Textures.SqrtExpression scaled to the argument's height: a
        /// fixed slice 340 × ulRatioY wide, and a second slice stretched over the argument's width
        /// + 7. The argument is drawn right after the first slice, 6 pixels down, which is why
        /// MeasureSqrt adds 7 to the width and 6 to the height.
        /// </summary>
        private static void DrawSqrt(this Sqrt exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var argSize = exp.Argument.Measure();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Color...
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White * 0.9f;

            // Underline size ratio
            float ulRatioY = argSize.Y / Textures.SqrtExpression.Height;
            float ulRatioX = 340 * ulRatioY;

            batch.Draw(
                Textures.SqrtExpression,
                new Rectangle((int)position.X, (int)position.Y, (int)ulRatioX, (int)argSize.Y),
                new Rectangle(0, 0, 340, 512),
                color
                );

            batch.Draw(
                Textures.SqrtExpression,
                new Rectangle((int)position.X + (int)ulRatioX, (int)position.Y, (int)argSize.X + 7, (int)argSize.Y),
                new Rectangle(370, 0, 380, 512),
                color
                );


            batch.End();

            exp.Argument.Draw(batch, new Vector2(position.X + ulRatioX, position.Y + 6), transform);
        }
        /// <summary>
        /// Uses the same arithmetic as DrawSqrt, so the two must change together.
        /// </summary>
        private static Vector2 MeasureSqrt(this Sqrt exp)
        {
            var argSize = exp.Argument.Measure();

            float ulRatioY = argSize.Y / Textures.SqrtExpression.Height;
            float ulRatioX = 340 * ulRatioY;

            // Overall width is width of argument + underline width + some magic x_x...
            float width = argSize.X + ulRatioX + 7;
            // Overall height is height of argument + some magic that you do not need to know...
            float height = argSize.Y + 6;

            return new Vector2(width, height);
        }
        /// <summary>
        /// Draws a column vector between square brackets: the open bracket 3 pixels in, the close
        /// bracket ending 1 pixel before the right edge (size.X − 13 plus its 12 pixels). Elements
        /// are stacked from y = 5, each inside a 1-pixel cell border colWidth + 3 wide and height +
        /// 2 tall, with 4 pixels between them. The focused element's border is FOCUS_COLOR.
        /// </summary>
        private static void DrawVector(this Vector vector, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            bool focused = vector.IsChildFocused();
            Color color = focused ? FOCUS_COLOR : Color.White;

            var size = vector.Measure();

            DrawOpenSquareBracket(batch, new Vector2(position.X + 3, position.Y), size.Y,
                color, transform, 3);
            DrawCloseSquareBracket(batch, new Vector2(position.X + size.X - 13, position.Y), size.Y,
                color, transform, 3);

            int x = 10;
            float y = 5;

            var colWidth = vector.GetColumnWidth();

            for (int i = 0; i < vector.Arguments.Length; i++)
            {
                var cellSize = new Vector2(colWidth, vector.GetRowHeight(i));
                Color c = vector[i].IsFocused()
                    ? FOCUS_COLOR * 0.8f
                    : Color.White * 0.5f;
                DrawBorder(batch, new Rectangle((int)(position.X + x), (int)(position.Y + y),
                    (int)Math.Ceiling(cellSize.X + 3), (int)Math.Ceiling(cellSize.Y + 2)), 1, c, transform);
                vector[i].Draw(batch, position + new Vector2(x + 1, y + 2), transform);
                y += cellSize.Y + 4;
            }
        }
        /// <summary>
        /// Width is 15 + the widest element + 6; height is 9 + the sum of each element's height +
        /// 4. Example: elements 40 and 50 tall with the widest 30 give 51 × 107.
        /// </summary>
        private static Vector2 MeasureVector(this Vector vector)
        {
            Vector2 size = new Vector2();
            size.X = 15;
            size.Y += 9;

            for (int i = 0; i < vector.Arguments.Length; i++)
            {
                var inner = vector[i].Measure();
                size.Y += inner.Y + 4;
            }

            // X size...
            size.X += vector.GetColumnWidth() + 6;
            return size;
        }
        /// <summary>
        /// Same scheme as DrawVector across several columns. Columns are filled left to right from
        /// x = 10 with 6 pixels between them, rows are 4 pixels apart, and each cell is vertically
        /// centred in its row's height.
        /// </summary>
        private static void DrawMatrix(this Expressions.Matrices.Matrix matrix, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            bool focused = matrix.IsChildFocused();
            Color color = focused ? FOCUS_COLOR : Color.White;

            var size = matrix.Measure();

            DrawOpenSquareBracket(batch, new Vector2(position.X + 3, position.Y), size.Y,
                color, transform, 3);
            DrawCloseSquareBracket(batch, new Vector2(position.X + size.X - 13, position.Y), size.Y,
                color, transform, 3);

            float x = 10;

            for (int c = 0; c < matrix.GetColumnSize(); c++)
            {
                float y = 5;

                var colWidth = matrix.GetColumnWidth(c);

                for (int r = 0; r < matrix.GetRowSize(); r++)
                {
                    // GetCell takes the column first, then the row.
                    var cell = matrix.GetCell(c, r);
                    var cellSize = new Vector2(colWidth, matrix.GetRowHeight(r));

                    var cellMeasure = cell.Measure();

                    Color clr = cell.IsFocused() ? FOCUS_COLOR * 0.8f : Color.White * 0.5f;
                    DrawBorder(batch, new Rectangle((int)(position.X + x), (int)(position.Y + y),
                        (int)Math.Ceiling(cellSize.X + 3), (int)Math.Ceiling(cellSize.Y + 2)), 1, clr, transform);
                    cell.Draw(batch, position + new Vector2(x + 1, y + 2 + cellSize.Y / 2 - cellMeasure.Y / 2), transform);

                    y += matrix.GetRowHeight(r) + 4;
                }

                x += colWidth + 6;
            }
        }
        /// <summary>
        /// Returns the widest cell in the column, or 0 when the matrix has no rows.
        /// </summary>
        private static float GetColumnWidth(this Expressions.Matrices.Matrix matrix, int column)
        {
            float width = 0;
            for (int i = 0; i < matrix.GetRowSize(); i++)
            {
                var size = matrix.GetCell(column, i).Measure();
                if (size.X > width)
                    width = size.X;
            }

            return width;
        }
        private static float GetColumnWidth(this Vector vector)
        {
            float width = 0;
            for (int i = 0; i < vector.Arguments.Length; i++)
            {
                width = MathHelper.Max(width, vector[i].Measure().X);
            }

            return width;
        }
        /// <summary>
        /// Returns the tallest cell in the row; every cell in a row is drawn to this height, so
        /// their borders line up.
        /// </summary>
        private static float GetRowHeight(this Expressions.Matrices.Matrix matrix, int row)
        {
            float height = 0;
            for (int i = 0; i < matrix.GetColumnSize(); i++)
            {
                var size = matrix.GetCell(i, row).Measure();
                if (size.Y > height)
                    height = size.Y;
            }

            return height;
        }
        private static float GetRowHeight(this Vector vector, int row)
        {
            return vector[row].Measure().Y;
        }
        /// <summary>
        /// Takes the row before the column, the reverse of GetCell.
        /// </summary>
        internal static Vector2 MeasureMatrixCell(this Expressions.Matrices.Matrix matrix, int row, int column)
        {
            return new Vector2(matrix.GetColumnWidth(column), matrix.GetRowHeight(row));
        }
        /// <summary>
        /// Width is 15 + the sum of (column width + 6); height is 9 + the sum of (row height + 4).
        /// Example: a 2 × 2 matrix with columns 30 and 40 wide and rows 40 and 50 tall gives 97 ×
        /// 107.
        /// </summary>
        private static Vector2 MeasureMatrix(this Expressions.Matrices.Matrix matrix)
        {
            Vector2 size = new Vector2();
            size.X = 15;
            size.Y += 9;

            for (int i = 0; i < matrix.GetColumnSize(); i++)
            {
                size.X += matrix.GetColumnWidth(i) + 6;
            }

            // Y size...
            for (int i = 0; i < matrix.GetRowSize(); i++)
            {
                size.Y += matrix.GetRowHeight(i) + 4;
            }

            return size;
        }

        /// <summary>
        /// Draws log with the base (Left) small at the bottom and the argument (Right) at the top.
        /// "log" is drawn at scale 1, centred vertically; the base starts 4 pixels after it and
        /// ends 1 pixel above the box bottom; the argument starts 7 pixels after the base.
        /// </summary>
        private static void DrawLog(this Log exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var size = exp.Measure();
            var nameSize = MathFont.MeasureString("log");
            var left = exp.Left.Measure();
            var right = exp.Right.Measure();
            var color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );
            batch.DrawString(MathFont, "log",
                new Vector2(position.X + 0, position.Y + exp.Measure().Y / 2 - nameSize.Y / 2 + 1), color);
            batch.End();

            exp.Left.Draw(batch,
                new Vector2(position.X + nameSize.X + 4, position.Y + size.Y - left.Y - 1), transform);
            exp.Right.Draw(batch, new Vector2(position.X + nameSize.X + left.X + 7, position.Y + 1), transform);
        }
        /// <summary>
        /// Height is at least 60; otherwise it is argument + base − BRACKET_WIDTH, which lets the
        /// two overlap vertically. Example: an argument 60 tall and a base 20 tall give max(60, 60)
        /// = 60, and the base is drawn from y 39.
        /// </summary>
        private static Vector2 MeasureLog(this Log exp)
        {
            Vector2 size = new Vector2();
            var nameSize = MathFont.MeasureString("log");
            var maxSize = exp.Right.Measure();
            var minSize = exp.Left.Measure();

            size.X = nameSize.X + maxSize.X + minSize.X + 7;
            size.Y = System.Math.Max(60, maxSize.Y + minSize.Y - BRACKET_WIDTH);

            return size;
        }
        /// <summary>
        /// Draws the argument 10 pixels down and a half-size "T" at the top, 8 pixels after the
        /// argument; MeasureTranspose reserves 35 extra pixels of width and 10 of height for this.
        /// </summary>
        private static void DrawTranspose(this Transpose exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var argSize = exp.Argument.Measure();

            // Draw an argument...
            exp.Argument.Draw(batch, new Vector2(position.X, position.Y + 10), transform);

            // Draw transpose...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp, DepthStencilState.None,
                ScissorEnabled, null, transform
                );

            batch.DrawString(
                MathFont,
                "T", position + new Vector2(argSize.X + 8, 0),
                Color.White, 0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0
                );

            batch.End();
        }
        private static Vector2 MeasureTranspose(this Transpose exp)
        {
            return exp.Argument.Measure() + new Vector2(35, 10);
        }
        /// <summary>
        /// Same layout as DrawTranspose with "-1" as the superscript; MeasureInverse reserves 40
        /// extra pixels of width.
        /// </summary>
        private static void DrawInverse(this Inverse exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var argSize = exp.Argument.Measure();

            // Draw an argument...
            exp.Argument.Draw(batch, new Vector2(position.X, position.Y + 10), transform);

            // Draw "-1"...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp, DepthStencilState.None,
                ScissorEnabled, null, transform
                );

            batch.DrawString(
                MathFont,
                "-1", position + new Vector2(argSize.X + 8, 0),
                Color.White, 0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0
                );

            batch.End();
        }
        private static Vector2 MeasureInverse(this Inverse exp)
        {
            return exp.Argument.Measure() + new Vector2(40, 10);
        }

        /// <summary>
        /// Draws a fraction. Numerator and denominator are centred over the wider of the two, with
        /// 3 pixels on each side. A 2-pixel bar maxWidth + 6 wide sits at numerator height + 1, and
        /// the denominator starts at numerator height + 4. GetCenterY returns the bar's row for a
        /// nested fraction.
        /// </summary>
        private static void DrawDiv(this Div exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var leftSize = exp.Left.Measure();
            var rightSize = exp.Right.Measure();
            float maxWidth = System.Math.Max(leftSize.X, rightSize.X);

            // Draw left arg...
            exp.Left.Draw(batch, new Vector2(position.X + maxWidth / 2 - leftSize.X / 2 + 3, position.Y), transform);

            // Draw a fraction bar...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X, (int)(position.Y + leftSize.Y) + 1, (int)System.Math.Ceiling(maxWidth + 6), 2),
                Color.White
                );
            batch.End();

            // Draw right arg...
            exp.Right.Draw(batch, new Vector2(position.X + maxWidth / 2 - rightSize.X / 2 + 3, position.Y + leftSize.Y + 4), transform);
        }
        private static Vector2 MeasureDiv(this Div div)
        {
            var leftSize = div.Left.Measure();
            var rightSize = div.Right.Measure();

            // Nested fractions reserve twice the taller part's height so GetCenterY's bar position
            // lines up with a symmetric box.
            bool nested = !div.IsSingleExpression();
            if (nested)
            {
                // Example: a numerator 50 wide × 40 tall and a denominator 30 wide × 60 tall give
                // 56 × 124 when nested, against 56 × 104 when the fraction stands alone.
                return new Vector2(System.Math.Max(leftSize.X, rightSize.X) + 6, System.Math.Max(leftSize.Y, rightSize.Y) * 2 + 4);
            }
            else
            {
                return new Vector2(System.Math.Max(leftSize.X, rightSize.X) + 6, leftSize.Y + rightSize.Y + 4);
            }
        }
        /// <summary>
        /// Draws left − right with the operands vertically centred on the taller one and the
        /// Unicode minus between them at scale 1; the right operand starts after the minus sign's
        /// width.
        /// </summary>
        private static void DrawSub(this Sub exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var leftSize = exp.Left.Measure();
            var rightSize = exp.Right.Measure();
            var minusSize = MathFont.MeasureString("−");
            var maxSize = System.Math.Max(leftSize.Y, rightSize.Y);

            // Draw a left arg...
            exp.Left.Draw(batch, new Vector2(position.X, position.Y + maxSize / 2 - leftSize.Y / 2), transform);

            // Draw a minus...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(MathFont, "−", new Vector2(position.X + leftSize.X, (int)Math.Ceiling(position.Y + maxSize / 2 - minusSize.Y / 2)), Color.White);

            batch.End();

            // Draw a right arg...
            exp.Right.Draw(batch, new Vector2(position.X + leftSize.X + minusSize.X, position.Y + maxSize / 2 - rightSize.Y / 2), transform);
        }
        /// <summary>
        /// The multiplication sign is drawn as the letter x at 0.8 scale, and the right operand is
        /// advanced by 0.75 of x's full width.
        /// </summary>
        private static void DrawMul(this Mul exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var leftSize = exp.Left.Measure();
            var rightSize = exp.Right.Measure();
            var mulSize = MathFont.MeasureString("x") * 0.75f;
            var maxSize = System.Math.Max(leftSize.Y, rightSize.Y);

            // Draw a left arg...
            exp.Left.Draw(batch, new Vector2(position.X, position.Y + maxSize / 2 - leftSize.Y / 2), transform);

            // Draw a mul...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(
                MathFont, "x", new Vector2(position.X + leftSize.X, (int)Math.Ceiling(position.Y + maxSize / 2 - mulSize.Y / 2)), Color.White, 0f,
                Vector2.Zero, 0.8f, SpriteEffects.None, 0
                );

            batch.End();

            // Then right arg...
            exp.Right.Draw(batch, new Vector2(position.X + leftSize.X + mulSize.X, position.Y + maxSize / 2 - rightSize.Y / 2), transform);

        }
        /// <summary>
        /// Draws a power. The base is lowered to y = exponent height − distance, so the exponent,
        /// drawn at the top after the base, rises above it. HasBrackets decides whether round
        /// brackets surround the base; they are grey unless either operand has focus. Example: an
        /// exponent 36 tall over a plain base gives 36 − 38 = −2, so the base starts 2 pixels above
        /// position.
        /// </summary>
        private static void DrawPow(this Pow exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            bool focused = exp.Left.IsFocused() || exp.Right.IsFocused();

            // Выделение за счет побалдения цвета...
            Color color = focused ? FOCUS_COLOR : new Color(100, 100, 100, 255);

            var leftSize = exp.Left.Measure();
            var rightSize = exp.Right.Measure();
            bool baseHasExpression = exp.Left.AsText().ContainsExpression();

            bool hasBrackets = exp.HasBrackets();
            int distance = baseHasExpression ? 22 : 38;
            var brackets = hasBrackets ? MeasureBracket(leftSize.Y) : Vector2.Zero;
            if (hasBrackets)
                DrawOpenBracket(batch, position + new Vector2(0, rightSize.Y - distance), leftSize.Y, color, transform);

            // Left exp...
            exp.Left.Draw(batch, new Vector2(position.X + brackets.X, position.Y + rightSize.Y - distance), transform);

            if (hasBrackets)
                DrawCloseBracket(batch, position + new Vector2(leftSize.X + brackets.X, rightSize.Y - distance), leftSize.Y, color, transform);

            // Right exp...
            exp.Right.Draw(batch, new Vector2(position.X + leftSize.X + brackets.X * 2, position.Y), transform);
        }
        /// <summary>
        /// The raw height is base height + exponent height − distance. Outside export mode, or when
        /// the power is nested, padding is added so the height becomes exactly twice the base's
        /// middle line (exponent height − distance + base height / 2), which centres the base in
        /// the box. Example: base 60, exponent 50 and distance 38 give a raw height of 72, a middle
        /// line at 42 and a final height of 84.
        /// </summary>
        private static Vector2 MeasurePow(this Pow exp)
        {
            Vector2 size = new Vector2();
            var leftSize = exp.Left.Measure();
            var rightSize = exp.Right.Measure();
            bool baseHasExpression = exp.Left.AsText().ContainsExpression();

            bool hasBrackets = exp.HasBrackets();
            var brackets = hasBrackets ? MeasureBracket(leftSize.Y) : Vector2.Zero;
            int distance = baseHasExpression ? 22 : 38;

            size.X = leftSize.X + rightSize.X + brackets.X * 2;
            size.Y = leftSize.Y + (rightSize.Y - distance);

            bool singleExp = exp.IsSingleExpression();

            // A top-level power in export mode keeps the tight height.
            if (IsExportMode() && singleExp)
                return size;

            var end = rightSize.Y - distance + leftSize.Y / 2;
            var top = end - size.Y / 2f;

            size.Y += top * 2;

            return size;
        }
        /// <summary>
        /// Brackets are used when either operand contains focus, when the base's text is null,
        /// empty or holds an inner expression, and when it is two or more characters that are not
        /// all digits and dots. Examples: "12.5" and "x" get none, while "ab" gets brackets.
        /// </summary>
        private static bool HasBrackets(this Pow pow)
        {
            if (pow == null)
                throw new ArgumentNullException(nameof(pow));
            if (pow.Left.IsAnyChildFocused() || pow.Right.IsAnyChildFocused())
                return true;
            var text = pow.Left.AsText()?.Text;
            if (string.IsNullOrEmpty(text) || text.Contains("$")) return true;
            if (text.All(c => c >= '0' && c <= '9' || c == '.') || text.Length == 1) return false;
            return true;
        }

        /// <summary>
        /// Draws solve(argument, variable): the name, an opening bracket, the argument centred in
        /// the measured height, a comma, the variable and a closing bracket, with both brackets as
        /// tall as the whole box. The name is centred on the argument's height rather than the
        /// box's.
        /// </summary>
        private static void DrawSolve(this Solve exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            float scale = exp.GetScale();
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            var rc = exp.MeasureSolve();
            var bracketSize = MeasureBracket();

            var solveSize = MathFont.MeasureString("solve") * scale;

            var measureArg = exp.Argument.Measure();
            var measureVariable = exp.Variable.Measure();

            DrawOpenBracket(batch, position + new Vector2(solveSize.X + 3, 0), rc.Y, color, transform);
            // Args...
            exp.Argument.Draw(batch,
                new Vector2(position.X + solveSize.X + bracketSize.X + 3, position.Y + 1 + rc.Y / 2 - measureArg.Y / 2), transform);

            // Comma
            Vector2 commaSize = MeasureCharacter(',') * scale;
            DrawCharacter(',', batch, position + new Vector2(measureArg.X + bracketSize.X + solveSize.X + 5, rc.Y / 2 - commaSize.Y / 2), 1, scale, transform);

            exp.Variable.Draw(batch, position + new Vector2(solveSize.X + bracketSize.X + measureArg.X + commaSize.X + 10, rc.Y / 2 - measureVariable.Y / 2), transform);
            DrawCloseBracket(batch, new Vector2(position.X + solveSize.X + commaSize.X + measureArg.X + bracketSize.X + 10 + measureVariable.X, position.Y), rc.Y, color, transform);

            // Solve...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(MathFont, "solve", new Vector2(position.X, position.Y + measureArg.Y / 2 - solveSize.Y / 2 + 2), color, 0, Vector2.Zero, scale, SpriteEffects.None, 0f);

            batch.End();
        }
        /// <summary>
        /// The name's width is padded by 45 pixels to cover both bracket slots and the gaps
        /// DrawSolve leaves. Total width adds the argument, comma, variable and 6; height is the
        /// tallest part plus 2.
        /// </summary>
        private static Vector2 MeasureSolve(this Solve solve)
        {
            float scale = solve.GetScale();
            Vector2 nameSize = MathFont.MeasureString("solve") * scale;
            nameSize.X += 45;
            var expSize = solve.Argument.Measure();
            var commaSize = MeasureCharacter(',') * scale;
            var variableSize = solve.Variable.Measure();

            return new Vector2(nameSize.X + expSize.X + commaSize.X + variableSize.X + 6,
                System.Math.Max(System.Math.Max(nameSize.Y, expSize.Y), variableSize.Y) + 2);
        }
        /// <summary>
        /// Draws a minus at 1.3 times the node scale, centred on the argument's height and raised 1
        /// pixel, followed by the argument. When HasBrackets holds, round brackets surround the
        /// argument, coloured by focus anywhere inside.
        /// </summary>
        private static void DrawUnaryMinus(this UnaryMinus exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            const float multiply = 1.3f;


            bool parentIsExponent = exp.IsChildOfExponent();
            float scale = exp.GetScale();
            bool hasBrackets = exp.HasBrackets();

            var argSize = exp.Argument.Measure();
            var brackets = MeasureBracket(argSize.Y);
            var minusSize = MeasureCharacter('-') * scale * multiply;

            // If need...
            if (hasBrackets)
            {
                Color color = exp.IsAnyChildFocused() ? FOCUS_COLOR : Color.White;

                DrawOpenBracket(batch, new Vector2(position.X + minusSize.X + 2, position.Y), argSize.Y, color, transform);
                DrawCloseBracket(batch, new Vector2(position.X + minusSize.X + brackets.X + argSize.X + 4, position.Y), argSize.Y, color, transform);
            }

            DrawCharacter('-', batch, position + new Vector2(0, argSize.Y / 2 - minusSize.Y / 2 - 1), 1, scale * multiply, transform);
            exp.Argument.Draw(batch, position + new Vector2(minusSize.X + 2 + (hasBrackets ? brackets.X : 0), 0), transform);
        }
        /// <summary>
        /// Width is the argument, plus two bracket widths when bracketed, plus minus width × scale
        /// × 1.3 + 5. Height is the argument's, since the brackets match it.
        /// </summary>
        private static Vector2 MeasureUnaryMinus(this UnaryMinus unaryMinus)
        {
            float scale = unaryMinus.GetScale();
            var hasBrackets = unaryMinus.HasBrackets();
            var argSize = unaryMinus.Argument.Measure();
            var minusSize = MeasureCharacter('-');

            float width = argSize.X;
            float height = argSize.Y;

            if (hasBrackets)
            {
                width += MeasureBracket(argSize.Y).X * 2;
            }

            width += minusSize.X * scale * 1.3f + 5;

            return new Vector2(width, height);
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so brackets appear when anything inside has focus, or
        /// when the argument is neither a Div nor a Variable, either directly or as the single
        /// inner expression of a one-character text.
        /// </summary>
        private static bool HasBrackets(this UnaryMinus unaryMinus)
        {
            return unaryMinus.IsAnyChildFocused() || !IsOfType<Div>(unaryMinus.Argument) &&
                   !IsOfType<Variable>(unaryMinus.Argument);
        }
        /// <summary>
        /// True when exp is T, or when exp is a one-character text with exactly one inner
        /// expression and that expression is T.
        /// </summary>
        private static bool IsOfType<T>(IExpression exp)
        {
            if (exp is T) return true;
            if (exp is TextExpression text)
            {
                if (text.Text?.Length == 1 && text.InnerExpressions.Count == 1)
                {
                    return text.GetExpression(0) is T;
                }
            }
            return false;
        }
        /// <summary>
        /// Draws |argument| as two 2-pixel bars of the argument's height at x + 3 and x + argument
        /// width + 11, with the argument at x + 8, 1 pixel down; MeasureUnary gives this layout 16
        /// pixels plus the argument's width.
        /// </summary>
        private static void DrawAbs(this Abs exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var lineSize = new Vector2(7, 2);
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;
            var argSize = exp.Argument.Measure();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Draw left line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw right line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + lineSize.X + argSize.X + 4), (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            batch.End();

            exp.Argument.Draw(batch,
                new Vector2(position.X + lineSize.X + 1, position.Y + 1), transform);
        }
        /// <summary>
        /// The same bars as DrawAbs plus two 8-pixel horizontal ticks, one at the bottom of the
        /// left bar and one at the top next to the right bar.
        /// </summary>
        private static void DrawRound(this RoundUnary exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var lineSize = new Vector2(7, 2);
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;
            var argSize = exp.Argument.Measure();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Draw left line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw right line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + lineSize.X + argSize.X + 4), (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw lower line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)(position.Y + argSize.Y) - 1, 8, 2),
                color);

            // Draw upper line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + 3 + argSize.X + 2), (int)position.Y, 8, 2),
                color);

            batch.End();

            exp.Argument.Draw(batch,
                new Vector2(position.X + lineSize.X + 1, position.Y + 1), transform);
        }

        /// <summary>
        /// The same bars as DrawAbs, with 8-pixel ticks along the bottom on both sides.
        /// </summary>
        private static void DrawFloor(this Floor exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var lineSize = new Vector2(7, 2);
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;
            var argSize = exp.Argument.Measure();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Draw left line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw right line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + lineSize.X + argSize.X + 4), (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw lower line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)(position.Y + argSize.Y) - 1, 8, 2),
                color);

            // Draw lower right line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + 3 + argSize.X + 2), (int)(position.Y + argSize.Y) - 1, 8, 2),
                color);

            batch.End();

            exp.Argument.Draw(batch,
                new Vector2(position.X + lineSize.X + 1, position.Y + 1), transform);
        }

        /// <summary>
        /// The same bars as DrawAbs, with 8-pixel ticks starting 1 pixel above the top on both
        /// sides.
        /// </summary>
        private static void DrawCeil(this Ceil exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var lineSize = new Vector2(7, 2);
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;
            var argSize = exp.Argument.Measure();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Draw left line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw right line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + lineSize.X + argSize.X + 4), (int)position.Y, (int)lineSize.Y, (int)argSize.Y),
                color);

            // Draw upper left line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)position.X + 3, (int)position.Y - 1, 8, 2),
                color);

            // Draw upper line...
            batch.Draw(
                Textures.Background,
                new Rectangle((int)(position.X + 3 + argSize.X + 2), (int)position.Y - 1, 8, 2),
                color);

            batch.End();

            exp.Argument.Draw(batch,
                new Vector2(position.X + lineSize.X + 1, position.Y + 1), transform);
        }

        /// <summary>
        /// Keeps the largest width and the largest height seen among added rectangles, each tracked
        /// separately; Size reports them.
        /// </summary>
        private class PathHelper
        {
            private float maxX = 0, maxY = 0;
            public Vector2 Size => new Vector2(maxX, maxY);
            public void AddRect(Rectangle rect)
            {
                if (rect.Size.X > maxX)
                    maxX = rect.Size.X;
                if (rect.Size.Y > maxY)
                    maxY = rect.Size.Y;
            }
        }

        /// <summary>
        /// Draws a product. The upper limit (To) sits at the top with the Π texture below it. Under
        /// that, one row holds the index variable, a small "=" and the lower limit (From). The body
        /// sits to the right, centred on the whole height. When the body is taller than the limit
        /// stack (From + 78 + To), centerDiff moves the stack down by half the difference so both
        /// are centred.
        /// </summary>
        private static void DrawProduct(this Product exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var fromSize = exp.From.Measure();
            var funcSize = new Vector2(78, 78);
            var toSize = exp.To.Measure();
            var expressionSize = exp.Body.Measure();
            var xSize = exp.Variable.Measure();
            var size = exp.Measure();

            // overall height from | to upper dx. | + | lower dx. + from + some magic | + | to + some magic | + | total |
            var overheight = fromSize.Y + funcSize.Y + toSize.Y;
            var expressionHeight = expressionSize.Y;
            // Example: From and To 30 tall and a body 200 tall give a stack of 138 and a
            // difference of 62, so the stack moves down 31.
            var diff = expressionHeight > overheight ? expressionHeight - overheight : 0;
            var centerDiff = diff / 2;

            var color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            // To argument
            exp.To.Draw(batch, new Vector2(position.X + BRACKET_WIDTH, position.Y + 1 + centerDiff), transform);

            // Lower x argument...
            exp.Variable.Draw(batch,
                new Vector2(position.X + 4, position.Y + toSize.Y + funcSize.Y + fromSize.Y / 2 - xSize.Y / 2 + centerDiff), transform);

            // From argument
            exp.From.Draw(batch,
                new Vector2(position.X + xSize.X + 28, position.Y + toSize.Y + funcSize.Y - 1 + centerDiff), transform);

            // Expression...
            exp.Body.Draw(batch,
                new Vector2(position.X + Max(BRACKET_WIDTH + toSize.X + 5, 28 + xSize.X + fromSize.X + 5, funcSize.X) - 5, position.Y + size.Y / 2 - expressionSize.Y / 2), transform);

            // The "=" between the variable and the lower limit is drawn at scale 0.35.
            DrawCharacter('=', batch,
                new Vector2(position.X + xSize.X + 6, position.Y + toSize.Y + funcSize.Y + fromSize.Y / 2 - 18 + centerDiff), 1f, 0.35f, transform);

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );
            // The Π texture is drawn 86 × 73, starting 5 pixels left of position, just below the
            // upper limit.
            batch.Draw(
                Textures.CapitalPI,
                new Rectangle((int)position.X - 5, (int)(position.Y + toSize.Y + centerDiff) + 2, 86, 73),
                color
                );
            batch.End();
        }
        /// <summary>
        /// Width is the widest of the upper-limit row (BRACKET_WIDTH + To + 5), the lower row (28 +
        /// variable + From + 5) and the 78-pixel symbol, plus the body's width; DrawProduct starts
        /// the body 5 pixels before the end of that column. Height is the larger of the limit stack
        /// and the body.
        /// </summary>
        private static Vector2 MeasureProduct(this Product exp)
        {
            var fromSize = exp.From.Measure();
            var toSize = exp.To.Measure();
            var expressionSize = exp.Body.Measure();
            var funcSize = new Vector2(78, 78);
            var xSize = exp.Variable.Measure();

            // overall height from | to upper dx. | + | lower dx. + from + some magic | + | to + some magic | + | total |
            var overheight = fromSize.Y + funcSize.Y + toSize.Y;
            var expressionHeight = expressionSize.Y;

            return new Vector2(Max(BRACKET_WIDTH + toSize.X + 5, 28 + xSize.X + fromSize.X + 5, funcSize.X) + expressionSize.X,
                Max(overheight, expressionHeight));
        }

        /// <summary>
        /// Same layout as DrawProduct, except that the Σ texture is drawn 58 × 58, 7 pixels in and
        /// 10 below the upper limit, in place of Π.
        /// </summary>
        private static void DrawSum(this Sum exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var scale = exp.GetScale();
            var fromSize = exp.From.Measure();
            Vector2 funcSize = new Vector2(78, 78);
            var toSize = exp.To.Measure();
            var expressionSize = exp.Body.Measure();
            var xSize = exp.Variable.Measure();

            // overall height from | to - upper dx. | + | lower dx. - from - some magic | + | to - some magic | + | total |
            var overheight = fromSize.Y + funcSize.Y + toSize.Y;
            var expressionHeight = expressionSize.Y;
            var diff = expressionHeight > overheight ? expressionHeight - overheight : 0;
            var centerDiff = diff / 2;
            var size = exp.Measure();

            var color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            // To argument
            exp.To.Draw(batch, new Vector2(position.X + BRACKET_WIDTH, position.Y + 1 + centerDiff), transform);

            // Lower x argument...
            exp.Variable.Draw(batch,
                new Vector2(position.X + 4, position.Y + toSize.Y + funcSize.Y + fromSize.Y / 2 - xSize.Y / 2 + centerDiff), transform);

            // From argument
            exp.From.Draw(batch,
                new Vector2(position.X + xSize.X + 28, position.Y + toSize.Y + funcSize.Y - 1 + centerDiff), transform);

            // Expression...
            exp.Body.Draw(batch,
                new Vector2(position.X + Max(BRACKET_WIDTH + toSize.X + 5, 28 + xSize.X + fromSize.X + 5, funcSize.X) - 5, position.Y + size.Y / 2 - expressionSize.Y / 2), transform);
            DrawCharacter('=', batch,
                new Vector2(position.X + xSize.X + 6, position.Y + toSize.Y + funcSize.Y + fromSize.Y / 2 - 18 + centerDiff), 1f, 0.35f, transform);

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );
            batch.Draw(
                Textures.Sigma,
                new Rectangle((int)position.X + 7, (int)(position.Y + 9 + toSize.Y + 1 + centerDiff), 58, 58),
                color
                );
            batch.End();
        }

        /// <summary>
        /// Same arithmetic as MeasureProduct, so the two pairs must change together.
        /// </summary>
        private static Vector2 MeasureSum(this Sum exp)
        {
            var fromSize = exp.From.Measure();
            var toSize = exp.To.Measure();
            var expressionSize = exp.Body.Measure();
            var funcSize = new Vector2(78, 78);
            var xSize = exp.Variable.Measure();

            // overall height from | to upper dx. | + | lower dx. + from + some magic | + | to + some magic | + | total |
            var overheight = fromSize.Y + funcSize.Y + toSize.Y;
            var expressionHeight = expressionSize.Y;

            return new Vector2(Max(BRACKET_WIDTH + toSize.X + 5, 28 + xSize.X + fromSize.X + 5, funcSize.X) + expressionSize.X,
                Max(overheight, expressionHeight));
        }

        /// <summary>
        /// Draws a definite integral. The upper limit (Right) sits on top at x + 72, the body at x
        /// + 67 below it, and the lower limit (Left) at x + 38 under the body. After the body come
        /// ∂ at 0.8 scale and the variable, and a ∫ at 1.6 scale is drawn at the left; all of these
        /// are placed vertically relative to the body's middle.
        /// </summary>
        private static void DrawIntegral(this DefiniteIntegral exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var toSize = exp.Right.Measure();
            var expSize = exp.Body.Measure();
            var diffColor = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            // Upper expression...
            exp.Right.Draw(batch, new Vector2(position.X + 72, position.Y), transform);

            // Variable...
            exp.Variable.Draw(batch, new Vector2(position.X + expSize.X + 110, position.Y + toSize.Y + 4 + expSize.Y / 2 - 38),
                transform);
            // Nether expression...
            exp.Left.Draw(batch, new Vector2(position.X + 38, position.Y + toSize.Y + expSize.Y + 8), transform);

            exp.Body.Draw(batch, new Vector2(position.X + 67, (int)(position.Y + toSize.Y + 4)), transform);

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );
            batch.DrawString(Fonts.ModernMath, "∂", new Vector2((int)(position.X + expSize.X + 77), (int)(position.Y + toSize.Y + 4 + expSize.Y / 2 - 27)), diffColor, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);

            batch.DrawString(Fonts.ModernMath, "∫", new Vector2((int)position.X, (int)(position.Y + toSize.Y + 4 + expSize.Y / 2 - 65)), diffColor, 0, Vector2.Zero, 1.6f, SpriteEffects.None, 0f);

            batch.End();
        }
        /// <summary>
        /// Width is the largest of body + 148, lower limit + 43 and upper limit + 76; height stacks
        /// the upper limit, body and lower limit plus 8 pixels of gaps. Example: a body 100 × 80
        /// and limits 30 × 20 each give 248 × 128.
        /// </summary>
        private static Vector2 MeasureIntegral(this DefiniteIntegral exp)
        {
            var fromSize = exp.Left.Measure();
            var bodySize = exp.Body.Measure();
            var toSize = exp.Right.Measure();

            // Overall width from 67 + 81 (letter size - 81)
            return new Vector2(Max(bodySize.X + 67 + 81, 43 + fromSize.X, 76 + toSize.X),
                bodySize.Y + toSize.Y + fromSize.Y + 8);
        }

        /// <summary>
        /// The prime form f(…)' is used only in export mode with partial mode off. The expression
        /// sits between brackets sized to its height, and the prime is drawn with DrawGlyph right
        /// after the closing bracket.
        /// </summary>
        private static void DrawDerivative(this Derivative exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            // Outside export mode, or if differentiation mode is partial derivative, draw a partial derivative.
            if (!IsExportMode() || IsPartialDerivative())
            {
                DrawPartialDerivative(exp, batch, position, transform);
                return;
            }

            var argSize = exp.Expression.Measure();
            var bracketSize = MeasureBracket(argSize.Y);
            float scale = exp.GetScale();

            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            char c = '\'';
            var glyphSize = MeasureGlyph(c, scale);

            // Draw opened bracket...
            DrawOpenBracket(batch, position, argSize.Y, color, transform);

            // Draw closed bracket...
            DrawCloseBracket(batch, position + new Vector2(bracketSize.X + argSize.X, 0), argSize.Y, color, transform);

            // Draw derivative character...
            DrawGlyph(c, batch, position + new Vector2((bracketSize.X * 2) + argSize.X, 0), Color.White, scale, transform);

            // Draw an argument...
            exp.Expression.Draw(batch, new Vector2(position.X + bracketSize.X, position.Y), transform);
        }
        /// <summary>
        /// Must make the same choice of form as DrawDerivative. The prime's width comes from
        /// MeasureCharacter at the node scale and is added to two brackets and the expression.
        /// </summary>
        private static Vector2 MeasureDerivative(this Derivative exp)
        {
            if (!IsExportMode() || IsPartialDerivative())
                return MeasurePartialDerivative(exp);

            float scale = exp.GetScale();
            char c = '\'';
            var glyphSize = MeasureCharacter(c) * scale;
            var argSize = exp.Expression.Measure();
            return new Vector2(MeasureBracket(argSize.Y).X * 2 + argSize.X + glyphSize.X, argSize.Y);
        }

        /// <summary>
        /// Draws ∂/∂x [expression], centred on the box's middle. An upper ∂ is centred over a bar
        /// of width maxWidth (lower ∂ + variable + 2), and the lower ∂ and the variable sit below
        /// the bar. The expression follows between 2-pixel square brackets, starting 8 pixels after
        /// the fraction.
        /// </summary>
        private static void DrawPartialDerivative(this Derivative exp, SpriteBatch batch, Vector2 position,
            Matrix transform)
        {
            var rc = exp.Measure();
            var argSize = exp.Expression.Measure();

            float scale = exp.GetScale();
            Color color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            char c = '∂';
            float partialDerivativeScale = 0.8f;

            var glyphSize = MeasureGlyph(c, partialDerivativeScale * scale);
            var varSize = exp.Variable.Measure();
            float yCenter = rc.Y / 2;
            float upperSymbol = glyphSize.X;
            float lowerSymbol = glyphSize.X + varSize.X;
            float maxWidth = lowerSymbol + 2;

            // Draw an upper ∂...
            DrawGlyph(c, batch, position + new Vector2(maxWidth / 2 - glyphSize.X / 2, yCenter - glyphSize.Y - 5), Color.White, partialDerivativeScale * scale, transform);
            // Draw a lower ∂ with with variable...
            DrawGlyph(c, batch, position + new Vector2(2, yCenter + 7), Color.White, partialDerivativeScale * scale, transform);
            // Draw fraction's bar...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.Draw(Textures.Background, new Rectangle((int)(position.X + 1), (int)(position.Y + (rc.Y / 2) - 1), (int)maxWidth, 2), Color.White);
            batch.End();
            exp.Variable.Draw(batch, position + new Vector2(glyphSize.X + 2, yCenter + 3), transform);
            DrawOpenSquareBracket(batch, new Vector2(position.X + maxWidth + 8, position.Y + yCenter - (argSize.Y + 2) / 2),
                argSize.Y + 2, color, transform, 2);
            DrawCloseSquareBracket(batch, new Vector2(position.X + maxWidth + 8 + 12 + argSize.X,
                position.Y + yCenter - (argSize.Y + 2) / 2),
                argSize.Y + 2, color, transform, 2);
            exp.Expression.Draw(batch,
                new Vector2(position.X + maxWidth + 8 + 12, position.Y + rc.Y / 2 - argSize.Y / 2),
                transform);
        }

        /// <summary>
        /// Width is the expression + maxWidth + 34: 8 before the brackets, 12 for each bracket and
        /// 2 spare. Height is at least three ∂ glyph heights. Example: a ∂ glyph 30 × 40 and a
        /// variable 20 wide give maxWidth 52, width expression + 86 and a height of at least 120.
        /// </summary>
        private static Vector2 MeasurePartialDerivative(this Derivative exp)
        {
            float scale = exp.GetScale();
            char c = '∂';
            float partialDerivativeScale = 0.8f;
            var glyphSize = MeasureGlyph(c, partialDerivativeScale * scale);
            var varSize = exp.Variable.Measure();
            float upperSymbol = glyphSize.X;
            float lowerSymbol = glyphSize.X + varSize.X;
            float maxWidth = lowerSymbol + 2;
            var expSize = exp.Expression.Measure();
            expSize.X += maxWidth + 8 + 12 + 12 + 2;
            expSize.Y = System.Math.Max(expSize.Y, glyphSize.Y * 3);
            return expSize;
        }

        /// <summary>
        /// Draws an n-th derivative in a fixed layout around the middle line: ∂ above and below a
        /// 3-pixel bar 58 + order width long, the Textures.F image, the order number at (32, middle
        /// − 62), the variable at (38, middle − 2) and the expression at 61 + order width. A null
        /// Number takes no space and is not drawn.
        /// </summary>
        private static void DrawNDerivative(this NDerivative exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var rc = exp.Measure();
            var expSize = exp.Expression.Measure();
            var varNumSize = exp.Number?.Measure() ?? Vector2.Zero;
            var varXSize = exp.Variable.Measure();

            var color = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );
            batch.DrawString(Fonts.ModernMath, "∂", new Vector2(position.X + 1, position.Y + rc.Y / 2 - 52), color, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
            batch.Draw(Textures.Background, new Rectangle((int)position.X, (int)(position.Y + rc.Y / 2 - 1), (int)(58 + varNumSize.X), 3), color);
            batch.DrawString(Fonts.ModernMath, "∂", new Vector2(position.X + 1, position.Y + rc.Y / 2 + 2), color, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
            batch.Draw(Textures.F, new Rectangle((int)(position.X + varNumSize.X - 10), (int)(position.Y + rc.Y / 2 - 82), 107, 107), color);
            batch.End();

            exp.Number?.Draw(batch, new Vector2(position.X + 32, position.Y + rc.Y / 2 - 62), transform);
            exp.Variable.Draw(batch, new Vector2(position.X + 38, position.Y + rc.Y / 2 - 2), transform);
            exp.Expression.Draw(batch, new Vector2(position.X + 61 + varNumSize.X, position.Y + rc.Y / 2 - expSize.Y / 2), transform);
        }
        /// <summary>
        /// Width is the expression + 64 + the order's width; height is at least 125, so the fixed
        /// offsets around the middle fit inside the box.
        /// </summary>
        private static Vector2 MeasureNDerivative(this NDerivative exp)
        {
            var expSize = exp.Expression.Measure();
            var varNumSize = exp.Number?.Measure() ?? Vector2.Zero;
            expSize.X += 64 + varNumSize.X;
            expSize.Y = System.Math.Max(expSize.Y, 125);
            return expSize;
        }

        /// <summary>
        /// Draws the name at the node scale, in YellowGreen for the name e and OrangeRed for every
        /// other name.
        /// </summary>
        private static void DrawVariable(this Variable exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            // Scale
            float scale = exp.GetScale();

            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            // Variable name...
            var variableName = exp.Name;

            batch.DrawString(
                MathFont, variableName, position, exp.Name == "e" ? Color.YellowGreen : Color.OrangeRed, 0f, Vector2.Zero,
                scale, SpriteEffects.None, 0f
                );

            batch.End();
        }
        /// <summary>
        /// An empty or null name is measured as "a", so an unnamed variable still gets a box.
        /// </summary>
        private static Vector2 MeasureVariable(this Variable variable)
        {
            float scale = variable.GetScale();
            var variableName = variable.Name;
            if (string.IsNullOrEmpty(variableName))
                variableName = "a";

            return MathFont.MeasureString(variableName) * scale;
        }

        /// <summary>
        /// Draws the number's string form in white at the node scale; MeasureNumber measures the
        /// same string.
        /// </summary>
        private static void DrawNumber(this Number exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(
                Fonts.ModernMath, exp.ToString(), position, Color.White, 0f, Vector2.Zero, exp.GetScale(),
                SpriteEffects.None, 0f
                );

            batch.End();
        }
        private static Vector2 MeasureNumber(this Number number)
        {
            return MathFont.MeasureString(number.ToString()) * number.GetScale();
        }
        /// <summary>
        /// Width of the first index characters of the string, used for the caret; index must lie
        /// between 0 and the string's length, as Substring requires.
        /// </summary>
        private static Vector2 MeasureNumber(this Number number, int index)
        {
            return MathFont.MeasureString(number.ToString().Substring(0, index)) * number.GetScale();
        }
        /// <summary>
        /// Draws a brace 2 pixels in from the left spanning the box, with the conditions starting
        /// 45 pixels in. Two or more conditions are stacked from the top with 5 pixels above and
        /// below each, while a single condition is centred vertically. At least one argument is
        /// required. The brace turns FOCUS_COLOR when any non-null condition has a focused child.
        /// </summary>
        private static void DrawMultiCondition(this MultiCondition exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            Vector2 size = exp.Measure();

            bool childFocused = false;
            foreach (var condition in exp.Arguments)
            {
                if ((condition != null) && condition.IsChildFocused())
                {
                    childFocused = true;
                    break;
                }
            }

            Color color = childFocused ? FOCUS_COLOR : Color.White;

            DrawCurlyBracketLeft(batch, position + new Vector2(2, 0), size.Y, color, transform);

            Vector2 offset = Vector2.Zero;
            offset.X += 45;

            // We need to draw two or more conditions...
            if (exp.Arguments.Length > 1)
            {
                const int offs = 5;
                foreach (var condition in exp.Arguments)
                {
                    offset.Y += offs;
                    var condSize = condition.Measure();
                    condition.Draw(batch, position + offset, transform);
                    offset.Y += condSize.Y;
                    offset.Y += offs;
                }
            }
            else
            {
                var condSize = exp.Arguments[0].Measure();
                exp.Arguments[0].Draw(batch, position + new Vector2(45, size.Y / 2 - condSize.Y / 2), transform);
            }
        }
        /// <summary>
        /// Width is the widest condition + 55; height is the sum of (each condition's height + 10),
        /// but at least 150. Example: conditions 40 and 60 tall sum to 120, so the box is 150 tall
        /// and the stacked pair fills its top 120 pixels.
        /// </summary>
        private static Vector2 MeasureMultiCondition(this MultiCondition multiCondition)
        {
            float maxWidth = 0;
            float height = 0;
            const int offs = 5;
            // Calculate height and width of multiple condition.
            foreach (var condition in multiCondition.Arguments)
            {
                var condSize = condition.Measure();
                height += offs + condSize.Y + offs;
                if (condSize.X > maxWidth)
                    maxWidth = condSize.X;
            }

            return new Vector2(maxWidth + 55, Math.Max(150, height));
        }
        /// <summary>
        /// Draws the expression, ", if" and the condition side by side, centred on the box's
        /// middle: the comma right after the expression, "if" 32 pixels later, and the condition at
        /// 96, the offset MeasureCondition reserves. The comma and "if" are positioned by the
        /// height of 'f', with a 4-pixel drop.
        /// </summary>
        private static void DrawCondition(this Condition exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var rc = exp.Measure();
            var argSize = exp.Expression.Measure();
            var logicSize = exp.ConditionLogic.Measure();
            Color clr = exp.IsChildFocused() ? FOCUS_COLOR : Color.White;

            // Draw... expression
            exp.Expression.Draw(batch, position + new Vector2(0, rc.Y / 2 - argSize.Y / 2), transform);
            DrawString(",", batch, position + new Vector2(argSize.X, rc.Y / 2 - MeasureCharacter('f').Y / 2 + 4), 1f, 1f, transform, clr);
            DrawString("if", batch, position + new Vector2(argSize.X + 32, rc.Y / 2 - MeasureCharacter('f').Y / 2 + 4), 1f, 1f, transform, clr);
            exp.ConditionLogic.Draw(batch, position + new Vector2(argSize.X + 96, rc.Y / 2 - logicSize.Y / 2), transform);
        }
        /// <summary>
        /// Draws left + right with both operands centred on the taller one and "+" between them at
        /// 0.8 scale; the right operand starts after 0.8 of the plus sign's full width.
        /// </summary>
        private static void DrawAdd(this Add exp, SpriteBatch batch, Vector2 position, Matrix transform)
        {
            var leftSize = exp.Left.Measure();
            var rightSize = exp.Right.Measure();
            var plusSize = MathFont.MeasureString("+") * 0.8f;
            var maxSize = System.Math.Max(leftSize.Y, rightSize.Y);

            // Draw a left arg...
            exp.Left.Draw(batch, new Vector2(position.X, position.Y + maxSize / 2 - leftSize.Y / 2), transform);

            // Draw a plus...
            batch.Begin(
                SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.AnisotropicClamp,
                DepthStencilState.None, ScissorEnabled, null, transform
                );

            batch.DrawString(MathFont, "+", new Vector2(position.X + leftSize.X, (int)Math.Ceiling(position.Y + maxSize / 2 - plusSize.Y / 2)), Color.White, 0f, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);

            batch.End();

            // Draw a right arg...
            exp.Right.Draw(batch, new Vector2(position.X + leftSize.X + plusSize.X, position.Y + maxSize / 2 - rightSize.Y / 2), transform);
        }
    }
}
