// Replaces the MonoGame UI library's System.Windows.Controls.UIElement: an element with a place and
// size in its parent, updated, drawn through a SpriteBatch and touched. Elements are built without
// arguments, so they all take their GraphicsDevice from DefaultGraphicsDevice, which the game sets
// once its device exists.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using RectangleF = System.Drawing.RectangleF;

namespace System.Windows.Controls
{
    public class UIElement : IDrawable
    {
        private static Texture2D pixel;

        /// <summary>
        /// The device every element draws with; the game sets it before initializing any element.
        /// </summary>
        public static GraphicsDevice DefaultGraphicsDevice { get; set; }

        internal UIElement Parent { get; set; }

        public GraphicsDevice GraphicsDevice => DefaultGraphicsDevice;

        public bool IsInitialized { get; private set; }

        public bool Visible { get; set; } = true;

        /// <summary>
        /// Visible, and so is every parent.
        /// </summary>
        public bool IsVisible => Visible && (Parent == null || Parent.IsVisible);

        public float Alpha { get; set; } = 1;

        /// <summary>
        /// Offsets from the place the alignments and margin give.
        /// </summary>
        public float Left { get; set; }

        public float Top { get; set; }

        /// <summary>
        /// NaN: as wide (high) as the parent's area when stretched, else zero.
        /// </summary>
        public float Width { get; set; } = float.NaN;

        public float Height { get; set; } = float.NaN;

        public Thickness Margin { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;

        public float ActualWidth => Bounds.Width;

        public float ActualHeight => Bounds.Height;

        public float GetAbsoluteLeft() => Bounds.X;

        public float GetAbsoluteTop() => Bounds.Y;

        /// <summary>
        /// Screen bounds, laid out from the current properties in the parent's content area (the
        /// viewport for an element without a parent).
        /// </summary>
        internal RectangleF Bounds
        {
            get
            {
                RectangleF area = Parent != null ? Parent.ContentArea
                    : GraphicsDevice != null ? new RectangleF(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height)
                    : RectangleF.Empty;
                float w = !float.IsNaN(Width) ? Width
                    : HorizontalAlignment == HorizontalAlignment.Stretch ? area.Width - Margin.Left - Margin.Right : 0;
                float h = !float.IsNaN(Height) ? Height
                    : VerticalAlignment == VerticalAlignment.Stretch ? area.Height - Margin.Top - Margin.Bottom : 0;
                float x = HorizontalAlignment == HorizontalAlignment.Right ? area.Right - Margin.Right - w : area.X + Margin.Left;
                float y = VerticalAlignment == VerticalAlignment.Bottom ? area.Bottom - Margin.Bottom - h : area.Y + Margin.Top;
                return new RectangleF(x + Left, y + Top, Math.Max(0, w), Math.Max(0, h));
            }
        }

        /// <summary>
        /// Where children are laid out.
        /// </summary>
        internal virtual RectangleF ContentArea => Bounds;

        public virtual void Initialize()
        {
            IsInitialized = true;
        }

        public virtual void Update(GameTime gameTime) { }

        /// <summary>
        /// Layout follows the properties whenever it is read, so there is nothing cached to drop;
        /// derived elements refresh what they derive from it.
        /// </summary>
        public virtual void Invalidate() { }

        /// <summary>
        /// Draws into a batch its parent has begun with the transform.
        /// </summary>
        public virtual void Draw(GameTime gameTime, SpriteBatch batch, float alpha, Matrix transform) { }

        public virtual void OnTouchDown(TouchLocation state) { }

        public virtual void OnTouchMove(TouchLocation state) { }

        public virtual void OnTouchUp(TouchLocation state) { }

        public virtual void Dispose() { }

        internal void FillRect(SpriteBatch batch, RectangleF r, Color color)
        {
            if (pixel == null || pixel.GraphicsDevice != GraphicsDevice)
            {
                pixel = new Texture2D(GraphicsDevice, 1, 1);
                pixel.SetData(new[] { Color.White });
            }
            batch.Draw(pixel, new Vector2(r.X, r.Y), null, color, 0, Vector2.Zero, new Vector2(r.Width, r.Height), SpriteEffects.None, 0);
        }

        /// <summary>
        /// Fills the edges of r, each as wide as its side of t.
        /// </summary>
        internal void DrawFrame(SpriteBatch batch, RectangleF r, Thickness t, Color color)
        {
            FillRect(batch, new RectangleF(r.X, r.Y, r.Width, t.Top), color);
            FillRect(batch, new RectangleF(r.X, r.Bottom - t.Bottom, r.Width, t.Bottom), color);
            FillRect(batch, new RectangleF(r.X, r.Y + t.Top, t.Left, r.Height - t.Top - t.Bottom), color);
            FillRect(batch, new RectangleF(r.Right - t.Right, r.Y + t.Top, t.Right, r.Height - t.Top - t.Bottom), color);
        }
    }
}
