using Microsoft.Xna.Framework;

namespace Graph3D
{
    /// <summary>
    /// Something drawn in the 3D scene with the camera matrices and an opacity.
    /// </summary>
    public interface IDrawable3D
    {
        void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha);
    }
}
