// Replaces the MonoGame UI library's System.Windows.IDrawable: an element drawn through a SpriteBatch.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace System.Windows
{
    public interface IDrawable
    {
        void Draw(GameTime gameTime, SpriteBatch batch, float alpha, Matrix transform);
    }
}
