// Replaces the MonoGame UI library's System.Windows.Shapes.Rectangle: a filled and stroked
// rectangle laid out in its parent by its alignments, margin and size.
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace System.Windows.Shapes
{
    public class Rectangle : UIElement
    {
        public Brush Fill { get; set; }

        public Brush Stroke { get; set; }

        public float StrokeThickness { get; set; }

        /// <summary>
        /// Corner radii; the corners are drawn square.
        /// </summary>
        public float RadiusX { get; set; }

        public float RadiusY { get; set; }

        public override void Draw(GameTime gameTime, SpriteBatch batch, float alpha, Matrix transform)
        {
            if (Fill != null)
            {
                FillRect(batch, Bounds, Fill.Color * alpha);
            }

            if (Stroke != null && StrokeThickness > 0)
            {
                DrawFrame(batch, Bounds, new Thickness(StrokeThickness), Stroke.Color * alpha);
            }
        }
    }
}
