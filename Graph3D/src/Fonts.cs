using JetBrains.Annotations;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D
{
    /// <summary>
    /// Represents a class loading font resources.
    /// </summary>
    [PublicAPI]
    public static class Fonts
    {
        /// <summary>
        /// Gets a font used by a navigation view.
        /// </summary>
        [NotNull]
        public static SpriteFont Large { get; private set; }

        /// <summary>
        /// Gets a font containing special character glyphs.
        /// </summary>
        [NotNull]
        public static SpriteFont Symbol { get; private set; }

        /// <summary>
        /// Gets a font containing math glyphs.
        /// </summary>
        [NotNull]
        public static SpriteFont Math { get; private set; }

        /// <summary>
        /// Loads font resources.
        /// </summary>
        /// <param name="content">The content manager.</param>
        public static void LoadContent([NotNull] ContentManager content)
        {
            // Asset names must match the compiled content names. The properties stay null until
            // this runs, so call it before anything draws text with these fonts.
            Large = content.Load<SpriteFont>("Large");
            Symbol = content.Load<SpriteFont>("Symbol");
            Math = content.Load<SpriteFont>("Math");
        }
    }
}
