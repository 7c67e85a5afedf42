using System;
using System.Linq;
using Graph3D.Components;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using xFunc.Maths;
using xFunc.Maths.Extensions;
using Xunit;
using RectangleF = System.Drawing.RectangleF;

namespace Graph3D.Tests
{
    /// <summary>
    /// The formula the calculator draws in the game window: the game's own container, worked on
    /// the game thread, in a frame like the one the calculator gives it.
    /// </summary>
    [Collection("App")]
    public class ExpressionContainerTests
    {
        private static readonly System.Drawing.Rectangle Frame = new System.Drawing.Rectangle(12, 100, 516, 250);
        private static readonly string LongFormula = string.Concat(Enumerable.Repeat("12+34-", 12));
        private readonly AppFixture app;

        public ExpressionContainerTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Types text into a new focused formula of the container, runs the test and puts the app's
        /// formula, focus and frame back.
        /// </summary>
        private void WithFormula(string text, Action<ExpressionContainer, TextExpression, SpriteBatch> test)
        {
            var game = app.Game;
            game.GameThreadContext.Send(_ =>
            {
                var container = game.ExpressionContainer;
                var old = container.Expression;
                var focused = InputExtensions.GetFocusedExpression();
                int index = focused?.GetCursorIndex() ?? 0;
                var frame = game.ExpressionFrame;
                int horizontal = container.HorizontalOffset, vertical = container.VerticalOffset;
                try
                {
                    game.ExpressionFrame = Frame;
                    var expression = new TextExpression();
                    container.Expression = expression;
                    expression.Focus();
                    foreach (char c in text)
                    {
                        expression.Insert(c);
                    }
                    using (var batch = new SpriteBatch(game.GraphicsDevice))
                    {
                        test(container, expression, batch);
                    }
                }
                finally
                {
                    game.ExpressionFrame = frame;
                    container.Expression = old;
                    focused?.Focus();
                    focused?.SetCursorIndex(index);
                    container.HorizontalOffset = horizontal;
                    container.VerticalOffset = vertical;
                }
            }, null);
        }

        /// <summary>
        /// Draws the container as the game does, into a target of the window's size, and returns
        /// its pixels (black where nothing was drawn).
        /// </summary>
        private static Color[,] Draw(ExpressionContainer container, SpriteBatch batch)
        {
            var device = container.GraphicsDevice;
            var viewport = device.Viewport;
            using (var target = new RenderTarget2D(device, viewport.Width, viewport.Height))
            {
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                device.DepthStencilState = DepthStencilState.None;
                container.Draw(new GameTime(), batch, 1f, Matrix.Identity);
                device.SetRenderTarget(null);
                var data = new Color[viewport.Width * viewport.Height];
                target.GetData(data);
                var pixels = new Color[viewport.Width, viewport.Height];
                for (int i = 0; i < data.Length; i++)
                {
                    pixels[i % viewport.Width, i / viewport.Width] = data[i];
                }
                return pixels;
            }
        }

        /// <summary>
        /// Where a point of the formula (as the drawing records it) is on the screen.
        /// </summary>
        private static Vector2 OnScreen(ExpressionContainer container, float x, float y)
        {
            return new Vector2(x + container.HorizontalOffset, y + container.VerticalOffset) * container.Scale;
        }

        private static bool IsLit(Color[,] pixels, int x, int y) => pixels[x, y].R > 128;

        [Fact]
        public void DrawsTheTypedFormula()
        {
            WithFormula("12+3", (container, expression, batch) =>
            {
                var pixels = Draw(container, batch);

                // The "1" is drawn in the place the drawing recorded for it.
                RectangleF one = expression.GetCharacterRegions()[0];
                var from = OnScreen(container, one.Left, one.Top);
                var to = OnScreen(container, one.Right, one.Bottom);
                Assert.True(Frame.Contains((int)from.X, (int)from.Y), from.ToString());
                int lit = 0;
                for (int x = (int)from.X; x < (int)to.X; x++)
                {
                    for (int y = (int)from.Y; y < (int)to.Y; y++)
                    {
                        lit += IsLit(pixels, x, y) ? 1 : 0;
                    }
                }
                Assert.True(lit > 0, "nothing drawn for the 1");
            });
        }

        [Fact]
        public void ScrollOffsetFollowsTheCursor()
        {
            WithFormula(LongFormula, (container, expression, batch) =>
            {
                // The first drawing places the cursor (at the end, right of the frame), the next
                // one draws the formula scrolled to it.
                Draw(container, batch);
                var pixels = Draw(container, batch);

                int cursor = InputExtensions.GetCursorPosX();
                Assert.True(cursor > Frame.Right, cursor.ToString());
                Assert.True(container.HorizontalOffset < 0);
                Assert.InRange(OnScreen(container, cursor, 0).X, Frame.Left, Frame.Right);

                // The formula runs on both sides of the frame but is drawn only inside it.
                for (int y = Frame.Top; y < Frame.Bottom; y++)
                {
                    for (int x = 0; x < pixels.GetLength(0); x++)
                    {
                        Assert.False(!Frame.Contains(x, y) && IsLit(pixels, x, y), "drawn outside the frame at " + x + "," + y);
                    }
                }

                expression.SetCursorIndex(0);
                Draw(container, batch);

                Assert.Equal(0, container.HorizontalOffset);
            });
        }

        [Fact]
        public void TapMovesTheCursor()
        {
            WithFormula(LongFormula, (container, expression, batch) =>
            {
                Draw(container, batch);
                Draw(container, batch);
                Assert.True(container.HorizontalOffset < 0);

                // A tap on the right half of a character of the scrolled formula, forwarded as
                // FunctionFragment does, puts the cursor after it.
                int k = LongFormula.Length - 5;
                RectangleF rc = expression.GetCharacterRegions()[k];
                var position = OnScreen(container, rc.Left + rc.Width * 0.75f, rc.Top + rc.Height / 2);
                Assert.True(Frame.Contains((int)position.X, (int)position.Y), position.ToString());
                container.OnTouchDown(new TouchLocation(1, TouchLocationState.Pressed, position));
                container.OnTouchUp(new TouchLocation(1, TouchLocationState.Released, position));

                Assert.Same(expression, InputExtensions.GetFocusedExpression());
                Assert.Equal(k + 1, expression.GetCursorIndex());

                // A drag from another character that scrolls the formula back by 100 px is no tap:
                // the cursor stays.
                int offset = container.HorizontalOffset;
                rc = expression.GetCharacterRegions()[k - 10];
                var from = OnScreen(container, rc.Left + rc.Width / 2, rc.Top + rc.Height / 2);
                from = new Vector2((int)from.X, (int)from.Y);
                Assert.True(Frame.Contains((int)from.X, (int)from.Y), from.ToString());
                container.OnTouchDown(new TouchLocation(1, TouchLocationState.Pressed, from));
                container.OnTouchMove(new TouchLocation(1, TouchLocationState.Moved, from + new Vector2(100, 0)));
                container.OnTouchUp(new TouchLocation(1, TouchLocationState.Released, from + new Vector2(100, 0)));
                Assert.Equal(offset + 100, container.HorizontalOffset);
                Assert.Equal(k + 1, expression.GetCursorIndex());

                // A tap on the panel before a formula is given to it does nothing.
                container.Expression = null;
                var start = new Vector2(Frame.Left + 20, Frame.Top + 20);
                container.OnTouchDown(new TouchLocation(1, TouchLocationState.Pressed, start));
                container.OnTouchUp(new TouchLocation(1, TouchLocationState.Released, start));
            });
        }
    }
}
