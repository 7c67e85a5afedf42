/*
 * Shows one TextExpression inside a padded panel that clips it to the padded area, lets the user
 * drag it when it is larger than the panel, and moves the text cursor on a tap. The horizontal and
 * vertical offsets are shared state: ScrollToCursor and OnTouchMove write them, Draw applies them
 * as a translation, and OnTouchUp subtracts them to map a tap back into expression space. Draw and
 * GetRootExpressionFrame refresh `measure`, and Update and OnTouchMove read it, so the scroll bars
 * and drag limits follow the size from the most recent layout. Initialize must run before Update,
 * because Update dereferences the scroll-bar rectangles it creates.
 */
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xna.Framework;
using System.Windows.Shapes;
using Microsoft.Xna.Framework.Graphics;
using System.Windows;
using xFunc.Maths.Extensions;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using Rectangle = System.Windows.Shapes.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace Graph3D.Components
{
    public class ExpressionContainer : Panel
    {
        /// <summary>
        /// Draw applies this as a scale matrix in front of the parent transform, and OnTouchUp
        /// divides tap positions by it.
        /// </summary>
        private float scale;

        /// <summary>
        /// This class only ever writes zero or negative values here, so content scrolls up or left
        /// and a value of 0 means not scrolled.
        /// </summary>
        private int verticalOffset;
        private int horizontalOffset;

        /// <summary>
        /// Touch position minus the current offset, taken when a drag starts, so that in
        /// OnTouchMove the expression position minus this start gives the new offset and the drag
        /// continues from the existing scroll.
        /// </summary>
        private int startPosX;
        private int startPosY;
        /// <summary>
        /// Where the last touch went down, used by OnTouchUp to tell a tap from a drag.
        /// </summary>
        private Vector2 downPosition;
        /// <summary>
        /// True while a drag is scrolling, which stops OnTouchDown from resetting the drag start;
        /// it is cleared on touch up and in Update once no touch is down.
        /// </summary>
        private bool scrolling;

        private TextExpression expression;

        private Rectangle rcBackground;
        private Rectangle rcVScroll;
        private Rectangle rcHScroll;

        /// <summary>
        /// Expression size plus 16 in each direction, rewritten by Draw and GetRootExpressionFrame.
        /// </summary>
        private Vector2 measure;

        /// <summary>
        /// Enables the scissor test so that drawing is clipped to the ScissorRectangle that Draw
        /// sets before drawing the expression.
        /// </summary>
        private static readonly RasterizerState SCISSOR_ENABLED = new RasterizerState
        {
            CullMode = CullMode.None,
            ScissorTestEnable = true
        };

        public ExpressionContainer()
        {
            ScissorTest = true;

            BorderThickness = new Thickness(2);
            Scale = 1;
            HorizontalContentAlignment = System.Windows.Controls.HorizontalAlignment.Left;
            this.Padding = new Thickness(10);

            // The event is static, so every container instance subscribes and the handler captures
            // this instance.
            InputExtensions.CursorIndexChanged += (sender, e) =>
            {
                ScrollToCursor();
            };
        }

        public HorizontalAlignment HorizontalContentAlignment { get; set; }

        public float Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        public TextExpression Expression
        {
            get { return this.expression; }
            set
            {
                // Assigning the same instance again does not re-run ScrollToCursor.
                if (this.expression != value)
                {
                    this.expression = value;
                    this.ScrollToCursor();
                }
            }
        }

        public int VerticalOffset
        {
            get { return verticalOffset; }
            set { verticalOffset = value; }
        }

        public int HorizontalOffset
        {
            get { return horizontalOffset; }
            set { horizontalOffset = value; }
        }

        public void ResetScrollOffset()
        {
            VerticalOffset = 0;
            HorizontalOffset = 0;
        }

        /// <summary>
        /// Width and height subtract only the right and bottom padding. For example, with
        /// ActualWidth 400 and padding 10, w is 390; a cursor at cX 370 is past 340, so
        /// HorizontalOffset becomes (390 - 370) - 50 = -30, while a cursor at cX 100 resets it to
        /// 0.
        /// </summary>
        public void ScrollToCursor()
        {
            // Does nothing before Initialize has run or while no expression is set.
            if (Expression != null && IsInitialized)
            {
                float x = this.GetAbsoluteLeft() + this.Padding.Left;
                float y = this.GetAbsoluteTop() + this.Padding.Top;
                float w = this.ActualWidth - this.Padding.Right;
                float h = this.ActualHeight - this.Padding.Bottom;

                int cursorX = InputExtensions.GetCursorPosX();
                int cursorY = InputExtensions.GetCursorPosY();

                float cX = cursorX - x;
                float cY = cursorY - y;


                if (cX > w - 50)
                {
                    HorizontalOffset = (int)(w - cX) - 50;
                }
                else
                {
                    HorizontalOffset = 0;
                }

                if (cY > h - 50)
                {
                    VerticalOffset = (int)(h - cY) - 50;
                }
                else
                {
                    VerticalOffset = 0;
                }

                this.Invalidate();
            }
        }

        /// <summary>
        /// Only the two scroll bars become children; rcBackground is kept as a field and
        /// invalidated in Invalidate.
        /// </summary>
        public override void Initialize()
        {
            rcBackground = new Rectangle();
            rcBackground.Fill = Brushes.Red;
            rcBackground.Margin = new Thickness(-1, 0, -1, 0);
            rcBackground.Stroke = BorderBrush;
            rcBackground.StrokeThickness = BorderThickness.Left;
            rcBackground.RadiusX = 0;
            rcBackground.RadiusY = 0;

            rcVScroll = new Rectangle();
            rcVScroll.VerticalAlignment = System.Windows.Controls.VerticalAlignment.Top;
            rcVScroll.HorizontalAlignment = System.Windows.Controls.HorizontalAlignment.Right;
            rcVScroll.Margin = new Thickness(0, 0, 2, 0);
            rcVScroll.Width = 2;
            rcVScroll.Fill = Brushes.White;
            Children.Add(rcVScroll);

            rcHScroll = new Rectangle();
            rcHScroll.VerticalAlignment = System.Windows.Controls.VerticalAlignment.Bottom;
            rcHScroll.HorizontalAlignment = System.Windows.Controls.HorizontalAlignment.Stretch;
            rcHScroll.Margin = new Thickness(0, 0, 0, 2);
            rcHScroll.Height = 2;
            rcHScroll.Fill = Brushes.White;
            Children.Add(rcHScroll);

            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Thumb sizes are recomputed from the latest measure before positions are set. With
            // ActualHeight 200, measure.Y 400 and VerticalOffset -100, the thumb Top is -(-100 *
            // 200 / 400) = 50.
            this.RefreshVScroll();
            this.RefreshHScroll();

            if (this.ActualHeight < measure.Y)
            {
                rcVScroll.Top = (int)(-(VerticalOffset * ActualHeight / measure.Y));
            }

            if (this.ActualWidth < measure.X)
            {
                rcHScroll.Left = (int)(-(HorizontalOffset * ActualWidth / measure.X));
            }

            if (Expression != null)
            {
                Expression.Update(gameTime);
            }

            // Clears the drag state even when the touch ends without OnTouchUp reaching this
            // control.
            if (!Graph3DGame.Current.IsTouchDown)
            {
                scrolling = false;
            }
        }

        /// <summary>
        /// Thumb length is the viewport height scaled by the visible fraction, ActualHeight² /
        /// measure.Y. For example, 200² / 400 gives 100. The bar is hidden when the content fits.
        /// </summary>
        private void RefreshVScroll()
        {
            if (measure.Y > ActualHeight)
            {
                rcVScroll.Height = (int)(Math.Pow(ActualHeight, 2) / measure.Y);
                rcVScroll.Visible = true;
            }
            else { rcVScroll.Visible = false; }
        }

        private void RefreshHScroll()
        {
            if (measure.X > ActualWidth)
            {
                rcHScroll.Width = (int)(Math.Pow(ActualWidth, 2) / measure.X);
                rcHScroll.Visible = true;
            }
            else { rcHScroll.Visible = false; }
        }
        #region touch events

        /// <summary>
        /// A touch-down during an active drag keeps the original start point, so the offset does
        /// not jump.
        /// </summary>
        public override void OnTouchDown(TouchLocation state)
        {
            if (!scrolling)
            {
                startPosX = (int)(state.Position.X - HorizontalOffset);
                startPosY = (int)(state.Position.Y - VerticalOffset);
            }
            downPosition = state.Position;
            base.OnTouchDown(state);
        }

        /// <summary>
        /// Indices are reset first. A hit sub-expression takes focus, and a text hit also places
        /// the cursor at the point. With no hit, x below 50 jumps to index 0 and x beyond the root
        /// frame's right edge jumps to the end of the text; anything in between leaves the index as
        /// it is, but the root still takes focus.
        /// </summary>
        private void MoveCursorTo(float x, float y)
        {
            InputExtensions.ResetIndices();

            RectangleF? frame;
            IExpression hit = MathExtensions.Hit(x, y, out frame);

            if (hit != null)
            {
                hit.Focus(true, false);

                if (hit is TextExpression text)
                {
                    text.MoveCursorTo(x, y);
                }
            }
            else if (Expression != null)
            {
                RectangleF rootFrame = this.GetRootExpressionFrame();
                if (x < 50)
                {
                    Expression.SetCursorIndex(0);
                }
                else if (x > rootFrame.Right)
                {
                    Expression.SetCursorIndex(Expression.Text.Length);
                }

                Expression.Focus(true, false);
            }
        }

        /// <summary>
        /// Repeats the layout in Draw and must stay in step with it. Right alignment moves x2 to x
        /// + Padding.Left + w - measure.X - Padding.Right. Short content is centred vertically:
        /// with ActualHeight 200 and padding 10, h is 180, and a measure.Y of 60 (below 170) gives
        /// y2 = y + 10 + 90 - 30 = y + 70. Calling this also updates `measure`.
        /// </summary>
        private RectangleF GetRootExpressionFrame()
        {
            float x = this.GetAbsoluteLeft();
            float y = this.GetAbsoluteTop();
            float w = this.ActualWidth - this.Padding.Left - this.Padding.Right;
            float h = this.ActualHeight - this.Padding.Top - this.Padding.Bottom;

            Vector2 size = Expression.Measure();
            this.measure = size + new Vector2(16, 16);

            float x2 = x + this.Padding.Left;
            float y2 = y + this.Padding.Top;

            if (HorizontalContentAlignment == System.Windows.Controls.HorizontalAlignment.Right)
            {
                x2 = x2 + w - measure.X - this.Padding.Right;
            }

            if (measure.Y < (h - this.Padding.Bottom))
            {
                y2 = y + this.Padding.Top + (h / 2) - (measure.Y / 2);
            }

            return new RectangleF(x2, y2, size.X, size.Y);
        }

        /// <summary>
        /// The tap point is divided by Scale and then has the offset subtracted, undoing Draw's
        /// translation. For example, a position of 120 at Scale 2 with offset -30 maps to 60 + 30 =
        /// 90.
        /// </summary>
        public override void OnTouchUp(TouchLocation state)
        {
            scrolling = false;
            base.OnTouchUp(state);

            // Distance from where the finger went down. Under 20 px counts as a tap, not a drag.
            float distance = Vector2.Distance(state.Position, downPosition);
            int delta = 20;

            if (distance < delta)
            {
                MoveCursorTo(state.Position.X / Scale - HorizontalOffset, state.Position.Y / Scale - VerticalOffset);
            }
        }

        /// <summary>
        /// Each axis scrolls only when the content is larger than the panel. Math.Min stops
        /// positive offsets, and the lower bound is the overflow plus the padding. With measure.Y
        /// 400, ActualHeight 200 and Padding.Bottom 10, a drag to -250 is clamped to -210.
        /// </summary>
        public override void OnTouchMove(TouchLocation state)
        {
            if (this.ActualHeight < measure.Y)
            {
                scrolling = true;
                float oy = Math.Min(0f, state.Position.Y - startPosY);
                if (-oy > (measure.Y - this.ActualHeight) + this.Padding.Bottom)
                {
                    oy = -(measure.Y - this.ActualHeight + this.Padding.Bottom);
                }
                VerticalOffset = (int)oy;
            }

            if (this.ActualWidth < measure.X)
            {
                scrolling = true;
                float ox = Math.Min(0f, state.Position.X - startPosX);
                if (-ox > (measure.X - this.ActualWidth) + this.Padding.Right)
                {
                    ox = -(measure.X - this.ActualWidth + this.Padding.Right);
                }
                HorizontalOffset = (int)ox;
            }

            base.OnTouchMove(state);
        }

        #endregion

        public override void Invalidate()
        {
            base.Invalidate();

            // rcBackground exists only after Initialize, hence the guard.
            if (IsInitialized)
                rcBackground.Invalidate();
        }

        /// <summary>
        /// The panel itself is drawn with the scaled transform. The expression is then laid out the
        /// same way as in GetRootExpressionFrame, clipped, and translated by the scroll offsets
        /// before scaling.
        /// </summary>
        public override void Draw(GameTime gameTime, SpriteBatch batch, float alpha, Matrix transform)
        {
            if (IsVisible && alpha * Alpha > 0)
            {
                var scaledTransform = Matrix.CreateScale(Scale) * transform;
                base.Draw(gameTime, batch, alpha * Alpha, scaledTransform);

                if (Expression != null)
                {
                    float x = this.GetAbsoluteLeft();
                    float y = this.GetAbsoluteTop();
                    float w = this.ActualWidth - this.Padding.Left - this.Padding.Right;
                    float h = this.ActualHeight - this.Padding.Top - this.Padding.Bottom;

                    Vector2 size = Expression.Measure();
                    this.measure = size + new Vector2(16, 16);

                    float x2 = x + this.Padding.Left;
                    float y2 = y + this.Padding.Top;

                    if (HorizontalContentAlignment == System.Windows.Controls.HorizontalAlignment.Right)
                    {
                        x2 = x2 + w - measure.X - this.Padding.Right;
                    }

                    if (measure.Y < (h - this.Padding.Bottom))
                    {
                        y2 = y + this.Padding.Top + (h / 2) - (measure.Y / 2);
                    }


                    // The clip is the padded area converted to scaled pixels, shrunk by a further
                    // 5 in width and height.
                    GraphicsDevice.ScissorRectangle = new Microsoft.Xna.Framework.Rectangle(
                        (int)((x + Padding.Left) * Scale),
                        (int)((y + Padding.Top) * Scale),
                        (int)((ActualWidth - Padding.Left - Padding.Right) * Scale) - 5,
                        (int)((ActualHeight - Padding.Top - Padding.Bottom) * Scale) - 5);
                    GraphicsDevice.RasterizerState = SCISSOR_ENABLED;

                    Expression.Draw(batch, new Vector2(x2, y2), Matrix.CreateTranslation(HorizontalOffset, VerticalOffset, 0) * scaledTransform);

                    // Switches back to a state without the scissor test so later drawing is not
                    // clipped to this panel.
                    GraphicsDevice.RasterizerState = RasterizerState.CullNone;
                }
            }
        }
    }
}
