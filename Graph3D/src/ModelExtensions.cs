/*
 * Sets every mesh's BasicEffect to the camera matrices and one flat colour and opacity, then draws
 * each mesh in turn. The mesh's bone transform is put ahead of the caller's world matrix, so parts
 * keep their places inside the model.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Draws every mesh unlit in one colour and opacity; the caller sets the render states.
        /// </summary>
        public static void Draw(this Model model, Matrix world, Matrix view, Matrix projection, Vector3 color, float alpha)
        {
            // Each mesh hangs off a bone, and these absolute transforms place it in model space;
            // the array holds one entry per bone.
            var transforms = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(transforms);

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect item in mesh.Effects)
                {
                    // Effects that are not BasicEffect keep whatever parameters they already hold
                    // and are drawn with them.
                    if (item is BasicEffect effect)
                    {
                        // The bone transform comes first, so the caller's world matrix moves the
                        // assembled model as a whole.
                        effect.World = transforms[mesh.ParentBone.Index] * world;
                        effect.View = view;
                        effect.Projection = projection;
                        // With lighting off, DiffuseColor is the flat colour on every pixel.
                        effect.LightingEnabled = false;
                        effect.DiffuseColor = color;
                        effect.Alpha = alpha;
                    }
                }
                mesh.Draw();
            }
        }
    }
}
