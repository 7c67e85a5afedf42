// Replaces the MonoGame UI library's System.Windows.Controls.Panel: an element with a border, a
// padding and children, which are laid out in its padded area, updated and drawn with it, and
// clipped to that area when ScissorTest is set.
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RectangleF = System.Drawing.RectangleF;

namespace System.Windows.Controls
{
    public class Panel : UIElement
    {
        private static readonly RasterizerState Scissor = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };

        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        public Thickness Padding { get; set; }

        public Thickness BorderThickness { get; set; }

        public Brush BorderBrush { get; set; }

        public bool ScissorTest { get; set; }

        internal override RectangleF ContentArea
        {
            get
            {
                RectangleF b = Bounds;
                return new RectangleF(b.X + Padding.Left, b.Y + Padding.Top,
                    Math.Max(0, b.Width - Padding.Left - Padding.Right), Math.Max(0, b.Height - Padding.Top - Padding.Bottom));
            }
        }

        public override void Initialize()
        {
            foreach (UIElement child in Children)
            {
                child.Initialize();
            }
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            foreach (UIElement child in Children)
            {
                child.Update(gameTime);
            }
        }

        public override void Invalidate()
        {
            foreach (UIElement child in Children)
            {
                child.Invalidate();
            }
        }

        /// <summary>
        /// Begins and ends the batch itself: the border first, then the children (clipped to the
        /// padded area when ScissorTest is set). The alpha already holds this panel's Alpha.
        /// </summary>
        public override void Draw(GameTime gameTime, SpriteBatch batch, float alpha, Matrix transform)
        {
            if (!IsVisible)
            {
                return;
            }

            if (BorderBrush != null)
            {
                batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, RasterizerState.CullNone, null, transform);
                DrawFrame(batch, Bounds, BorderThickness, BorderBrush.Color * alpha);
                batch.End();
            }

            if (ScissorTest)
            {
                // The scissor rectangle is in device pixels, so the area goes through the transform.
                RectangleF area = ContentArea;
                Vector2 topLeft = Vector2.Transform(new Vector2(area.Left, area.Top), transform);
                Vector2 bottomRight = Vector2.Transform(new Vector2(area.Right, area.Bottom), transform);
                GraphicsDevice.ScissorRectangle = new Microsoft.Xna.Framework.Rectangle((int)topLeft.X, (int)topLeft.Y,
                    Math.Max(0, (int)(bottomRight.X - topLeft.X)), Math.Max(0, (int)(bottomRight.Y - topLeft.Y)));
            }

            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, ScissorTest ? Scissor : RasterizerState.CullNone, null, transform);
            foreach (UIElement child in Children)
            {
                if (child.Visible)
                {
                    child.Draw(gameTime, batch, alpha * child.Alpha, transform);
                }
            }
            batch.End();
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }
}
